/*
 * Maps the attributes of a MainBundle element. XmlSerializer reads only public members, so the
 * private version property stays unset; the version comes from AppInstaller instead.
 */
using System.Xml.Serialization;

namespace LorveDor.Installer.Xml
{
    public class MainBundle
    {
        [XmlAttribute("Name")]
        public string Name { get; set; }

        [XmlAttribute("Version")]
        [Obsolete("Use AppInstaller.Version.")]
        private string version { get; set; }

        [XmlAttribute("Publisher")]
        public string Publisher { get; set; }

        [XmlAttribute("Uri")]
        public string Uri { get; set; }
    }
}
