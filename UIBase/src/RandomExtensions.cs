/*
 * Maps Random.NextDouble's [0, 1) value linearly onto a double range; 0.5 over 2 to 5 gives 3.5.
 */
namespace UIBase
{
    using System;

    public static class RandomExtensions
    {
        public static double Next(this Random random, double minValue, double maxValue)
        {
            return random.NextDouble() * (maxValue - minValue) + minValue;
        }
    }
}
