/*
 * Turns an installer state, a percent progress, an optional message and an elapsed time into a
 * pixel named after the state. Progress and duration are coarsened into buckets, which
 * PixelService sends as query parameters. WithException builds a pixel whose parameters describe
 * an exception.
 */
using System;
using System.Collections.Generic;

namespace LorveDor.Installer.Pixels
{
    public record ProgressPixel : Pixel
    {
        private readonly string message;
        private readonly AppState state;
        private readonly uint percentProgress;

        /// <summary>
        /// The double is cast to uint, dropping the fraction: 42.9 becomes 42.
        /// </summary>
        public ProgressPixel(AppState state, double percentProgress, string message, long elapsedMilliseconds)
            : this(state, (uint)percentProgress, message, elapsedMilliseconds)
        {
        }

        /// <summary>
        /// -1 marks an unknown elapsed time; through integer division it gives 0 seconds and a
        /// MinutesBucket of 0.
        /// </summary>
        public ProgressPixel(AppState state, uint percentProgress, string message = null, long elapsedMilliseconds = -1, Dictionary<string, string> parameters = null)
            : base(state.ToString(), parameters)
        {
            this.state = state;
            this.percentProgress = percentProgress;
            ElapsedMilliseconds = elapsedMilliseconds;
            this.message = message ?? string.Empty;
        }

        private double Minutes => (double)Seconds / 60;
        /// <summary>
        /// Integer division truncates to whole seconds: 1999 ms gives 1 s.
        /// </summary>
        private double Seconds => ElapsedMilliseconds / 1000;

        public int ProgressBucket
        {
            get
            {
                // Rounds up to a bucket boundary: 0 stays 0, 1 to 5 give 5, 6 to 14 give 15, 42
                // gives 60, and 75 or more give 100.
                return PercentProgress switch
                {
                    0 => 0,
                    <= 5 => 5,
                    < 15 => 15,
                    < 30 => 30,
                    < 60 => 60,
                    < 75 => 75,
                    _ => 100
                };
            }
        }

        public int MinutesBucket
        {
            get
            {
                // Caps at 10 and otherwise rounds partial minutes up, so 90 s gives 2 and exactly
                // 600 s gives 10.
                if (Minutes > 10)
                {
                    return 10;
                }

                return (int)Math.Ceiling(Minutes);
            }
        }

        public string Message => message;
        public AppState State => state;
        public uint PercentProgress => percentProgress;
        public long ElapsedMilliseconds { get; init; }

        public override string ToString()
        {
            return $"{State} ({PercentProgress}%) '{Message}' {PixelService.DictionaryToQueryString(Parameters)}";
        }

        public static ProgressPixel WithException(Exception e, AppState state, uint percentProgress, IEnumerable<KeyValuePair<string, string>> extraParams = null)
        {
            var parameters = CreateParametersFromException(e);
            if (extraParams != null)
            {
                // Extra parameters are assigned through the indexer, so a key such as HResult
                // replaces the exception's value instead of throwing.
                foreach (var kvp in extraParams)
                    parameters[kvp.Key] = kvp.Value;
            }
            return new ProgressPixel(state, percentProgress, null, -1, parameters);
        }

        private static Dictionary<string, string> CreateParametersFromException(Exception e)
        {
            return new Dictionary<string, string>
            {
                { "ExceptionType", e.GetType().ToString() },
                { "TargetSite", e.TargetSite?.Name },
                { "HResult", e.HResult.ToString("X") }
            };
        }
    }
}
