/*
 * Numeric helpers shared by the math types: tolerance comparison, clamping, a closed double range
 * and an order-dependent hash combiner that the vector and matrix structs use for GetHashCode.
 */
using System;
using System.Collections.Generic;

namespace Oblera.Math3d
{
    public static class MathOps
    {
        public const float DefaultTolerance = 1e-6f;

        /// <summary>
        /// Inclusive: a difference exactly equal to the tolerance still counts as equal.
        /// </summary>
        public static bool AlmostEquals(float a, float b, float tolerance = DefaultTolerance)
            => Math.Abs(a - b) <= tolerance;

        public static double Clamp(double value, double min, double max)
            => value < min ? min : value > max ? max : value;

        public static int Clamp(this int value, int min, int max)
            => value < min ? min : value > max ? max : value;
    }

    /// <summary>
    /// A closed range of doubles.
    /// </summary>
    public struct DInterval
    {
        public double Min;
        public double Max;

        /// <summary>
        /// Min is not checked against Max; when the two are equal, Normalize divides by zero.
        /// </summary>
        public DInterval(double min, double max)
        {
            Min = min;
            Max = max;
        }

        /// <summary>
        /// Maps Min to 0 and Max to 1 (values outside the range map outside 0..1).
        /// </summary>
        public double Normalize(double value) => (value - Min) / (Max - Min);
    }

    public static class Hash
    {
        public static int Combine(params int[] values) => Combine((IEnumerable<int>)values);

        /// <summary>
        /// Order-dependent combination of hash codes.
        /// </summary>
        public static int Combine(IEnumerable<int> values)
        {
            unchecked
            {
                // Seed 17, each step times 31, wrapping on overflow: Combine(1, 2) is
                // (17*31+1)*31+2 = 16370, and an empty sequence gives 17.
                var hash = 17;
                foreach (var v in values)
                    hash = hash * 31 + v;
                return hash;
            }
        }
    }
}
