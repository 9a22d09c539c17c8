/*
 * Holds timing and watch settings for a sync task; Default builds a new instance on every access,
 * so changing one copy never alters another.
 */
namespace JustRealSync
{
    public class SyncTaskOptions
    {
        public int WorkingFrequencyMS { get; set; }
        public int PassiveFrequencyMS { get; set; }
        public int CheckLevel2IntervalMS { get; set; }
        public bool EnableRealTimeWatch { get; set; }

        public static SyncTaskOptions Default =>
            new()
            {
                WorkingFrequencyMS = 0,
                PassiveFrequencyMS = 200,
                CheckLevel2IntervalMS = 5000,
                EnableRealTimeWatch = false
            };
    }
}
