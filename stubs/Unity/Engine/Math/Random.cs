// Stand-in for UnityEngine.Random (Unity engine): one shared System.Random behind Unity's static API.
namespace UnityEngine
{
    public static class Random
    {
        static System.Random s_Rng = new System.Random();

        /// <summary>Reseeds the generator (tests use it for repeatable runs).</summary>
        public static void InitState(int seed) => s_Rng = new System.Random(seed);

        /// <summary>Float in [min, max] (inclusive, as in Unity).</summary>
        public static float Range(float minInclusive, float maxInclusive) =>
            minInclusive + (maxInclusive - minInclusive) * (float)s_Rng.NextDouble();

        /// <summary>Int in [min, max); min when max does not exceed it (Unity swaps a reversed range: (max, min]).</summary>
        public static int Range(int minInclusive, int maxExclusive)
        {
            if (minInclusive == maxExclusive) return minInclusive;
            if (maxExclusive > minInclusive) return s_Rng.Next(minInclusive, maxExclusive);
            return maxExclusive + 1 + s_Rng.Next(0, minInclusive - maxExclusive);
        }
    }
}
