// Stand-in for Unity's Random (the engine is not available here).
namespace UnityEngine
{
    public static class Random
    {
        private static readonly System.Random generator = new System.Random();

        // 0..1, both ends included.
        public static float value => (float)(generator.Next(0, 16777217) / 16777216.0);

        public static float Range(float minInclusive, float maxInclusive) => minInclusive + (maxInclusive - minInclusive) * value;

        public static int Range(int minInclusive, int maxExclusive) => minInclusive < maxExclusive ? generator.Next(minInclusive, maxExclusive) : minInclusive;
    }
}
