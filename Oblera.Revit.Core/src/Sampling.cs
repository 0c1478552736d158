using System;
using System.Collections.Generic;

namespace Oblera.Revit.Core
{
    /// <summary>
    /// Linear sampling between points of any kind, given the kind's interpolation function.
    /// </summary>
    internal static class Sampling
    {
        /// <summary>
        /// Returns n points strictly between p0 and p1, evenly spaced: for n = 3 at t = 1/4, 2/4
        /// and 3/4; none for n below 1.
        /// </summary>
        internal static IEnumerable<T> InterpolateSamplesExclusive<T>(T p0, T p1, int n, Func<T, T, float, T> lerp)
        {
            for (var i = 1; i <= n; i++)
                yield return lerp(p0, p1, i / (float)(n + 1));
        }

        /// <summary>
        /// For each index i from start to start + count - 1, yields the column
        /// [rowStart[i], numSamples interpolated points, rowEnd[i]].
        /// </summary>
        internal static IEnumerable<IList<T>> InterpolateSampleSequenceInclusive<T>(
            int start, int count, IList<T> rowStart, IList<T> rowEnd, int numSamples, Func<T, T, float, T> lerp)
        {
            for (var i = start; i < start + count; i++)
            {
                var column = new List<T> { rowStart[i] };
                column.AddRange(InterpolateSamplesExclusive(rowStart[i], rowEnd[i], numSamples, lerp));
                column.Add(rowEnd[i]);
                yield return column;
            }
        }
    }
}
