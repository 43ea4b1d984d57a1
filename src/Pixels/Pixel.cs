/*
 * Holds a pixel's name and its string parameters. A null parameter map is replaced by an empty
 * dictionary, so callers can enumerate it directly.
 */
using System.Collections.Generic;

namespace LorveDor.Installer.Pixels
{
    public record Pixel
    {
        public Pixel(string name, IReadOnlyDictionary<string, string> parameters)
        {
            Name = name;
            Parameters = parameters ?? new Dictionary<string, string>();
        }

        public string Name { get; }

        public IReadOnlyDictionary<string, string> Parameters { get; }
    }
}
