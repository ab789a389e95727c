namespace Agilent.ACE2.SharedNames
{
    /// <summary>
    /// The choices of the GPIB interfaces' settings. Parallel-poll time and timeout entries begin with their own
    /// index, which is what the stores keep; timing entries begin with their value in nanoseconds and run from
    /// the slowest to the fastest.
    /// </summary>
    public static class AgentKeys
    {
        public static readonly string[] Agilent488PPollTimeRange =
        {
            "0 - 2 us", "1 - 10 us", "2 - 25 us", "3 - 100 us", "4 - 1 ms"
        };

        public static readonly string[] Agilent488TMORange =
        {
            "0 - none", "1 - 10 us", "2 - 30 us", "3 - 100 us", "4 - 300 us", "5 - 1 ms", "6 - 3 ms", "7 - 10 ms",
            "8 - 30 ms", "9 - 100 ms", "10 - 300 ms", "11 - 1 s", "12 - 3 s", "13 - 12 s", "14 - 30 s", "15 - 100 s",
            "16 - 300 s", "17 - 1000 s"
        };

        public static readonly string[] Agilent488TimingRange =
        {
            "500 ns", "350 ns"
        };

        public static readonly string Agilent488PPollTime_default = Agilent488PPollTimeRange[(int)ParallelPollTimeKeys.PPollTimeDefaultIdx];

        public static readonly string Agilent488TMO_default = Agilent488TMORange[(int)TimeoutKeys.TIMEOUT_12_SECONDS];

        public static readonly string Agilent488Timing_default = Agilent488TimingRange[(int)TimingNanosecondsKeys.TIMING_NANOSECONDS_350];
    }

    /// <summary>Indexes into <see cref="AgentKeys.Agilent488PPollTimeRange"/>.</summary>
    public enum ParallelPollTimeKeys
    {
        PPollTimeDefaultIdx = 0
    }

    /// <summary>Indexes into <see cref="AgentKeys.Agilent488TMORange"/>.</summary>
    public enum TimeoutKeys
    {
        TIMEOUT_12_SECONDS = 13
    }

    /// <summary>Indexes into <see cref="AgentKeys.Agilent488TimingRange"/>.</summary>
    public enum TimingNanosecondsKeys
    {
        TIMING_NANOSECONDS_350 = 1
    }
}
