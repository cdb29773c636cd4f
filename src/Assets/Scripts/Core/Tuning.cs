namespace WeTank
{
    /// <summary>
    /// The match options the lobby offers; the defaults (first to 5, 3 bounces) are among them.
    /// </summary>
    public static class Tuning
    {
        public static readonly int[] ScoreLimitOptions = { 3, 5, 10, 15 };
        public static readonly int[] BounceOptions = { 0, 1, 3, 5 };
    }
}
