using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;

namespace Oblera.Revit.Core
{
    internal sealed class CurveInfo
    {
        internal readonly int CurveLoopIndex;
        internal readonly Curve Curve;

        internal CurveInfo(int curveLoopIndex, Curve curve)
        {
            this.CurveLoopIndex = curveLoopIndex;
            this.Curve = curve;
        }
    }

    internal static class CurveInfoExtensions
    {
        /// <summary>
        /// Split a list of curves from a CurveLoop into end curves and other curves based on their type of curve.
        /// </summary>
        /// <param name="curveInfos">A list of Curves sorted by their CurveLoopIndex.</param>
        /// <param name="endCurveType"></param>
        /// <param name="matchByLength"></param>
        /// <param name="endCurves">A list of Curves that are considered to be end curves. This value is only populated if this function returns true.</param>
        /// <param name="otherCurves">A list of Curves that are considered to be other curves. This value is only populated if this function returns true.</param>
        /// <returns>True if able to split the curve loop into end curves and other curves. False otherwise.</returns>
        internal static bool TryGetEndCurvesOfType(this IReadOnlyList<CurveInfo> curveInfos, Type endCurveType, bool matchByLength, out List<CurveInfo> endCurves, out List<CurveInfo> otherCurves)
        {
            endCurves = null;
            otherCurves = null;

            // Ensure we are operating on four curves.
            if (curveInfos.Count != 4)
                return false;

            // Make sure all curves are bound.
            if (curveInfos.Any(ci => !ci.Curve.IsBound))
                return false;

            // Divide into end curves of proper end curve type and all other curves.
            var validEndCurveCandidates = curveInfos.Where(ci => ci.Curve.GetType() == endCurveType).ToList();
            endCurves = new List<CurveInfo>();
            otherCurves = new List<CurveInfo>();
            
            if (validEndCurveCandidates.Count == 2)
            {
                endCurves.AddRange(validEndCurveCandidates);
                otherCurves.AddRange(curveInfos.Where(ci => ci.Curve.GetType() != endCurveType).ToList());
            }
            else if (matchByLength && validEndCurveCandidates.Count > 2)
            {
                var commonLengthCurveGroups = validEndCurveCandidates
                    .GroupBy(ci => Math.Round(ci.Curve.Length, 6)) // fine-ish tolerance for floating point
                    .Where(g => g.Count() >= 2)                    // only keep groups with matches
                    .SelectMany(g => g)
                    .ToList();

                // Clone the set of original Curve's. As we find Curves that have a common length we remove
                //   from this list. The remains will be the CurveInfo's that we use for the
                //   other curves.
                var remainderCurves = new List<CurveInfo>(validEndCurveCandidates);

                foreach (var candidate in commonLengthCurveGroups)
                {
                    // A pair only counts if the two curves sit opposite each other in the loop,
                    // two indices apart.
                    var spanner = commonLengthCurveGroups.FirstOrDefault(ci => candidate.CurveLoopIndex + 2 == ci.CurveLoopIndex);

                    if (spanner != null)
                    {
                        endCurves.Add(candidate);
                        endCurves.Add(spanner);

                        // Remove the identified Curve's from the list that will be used as the other curves.
                        remainderCurves.Remove(candidate);
                        remainderCurves.Remove(spanner);
                    }
                }

                // Only curves of the end curve type were candidates, so curves of other types
                // never reach otherCurves here and the final check returns false for a mixed loop.
                otherCurves.AddRange(remainderCurves);
            }
            else
            {
                return false;
            }

            // Success needs exactly two opposite end curves and two opposite other curves; finding
            // more than one pair leaves endCurves with four entries and fails.
            return endCurves.Count == 2 && otherCurves.Count == 2 && endCurves[0].CurveLoopIndex + 2 == endCurves[1].CurveLoopIndex && otherCurves[0].CurveLoopIndex + 2 == otherCurves[1].CurveLoopIndex;
        }

        /// <summary>
        /// Sort a list of curves by their length.
        /// </summary>
        /// <param name="curveInfos">The list of curves to sort by length.</param>
        /// <param name="shortCurves">If this function returns true, the list of curves with the shortest length. False otherwise.</param>
        /// <param name="longCurves">If this function returns true, the list of curves with the longest length. False otherwise.</param>
        /// <returns>True if successful, false otherwise.</returns>
        internal static bool TryGetSortedCurvesByLength(this IReadOnlyList<CurveInfo> curveInfos, out List<CurveInfo> shortCurves, out List<CurveInfo> longCurves)
        {
            shortCurves = null;
            longCurves = null;

            // Ensure we are operating on four curves.
            if (curveInfos.Count != 4)
                return false;

            // Make sure all curves are bound.
            if (curveInfos.Any(ci => !ci.Curve.IsBound))
                return false;

            // Opposite sides are paired by loop position, so the sum of each pair's lengths
            // decides which pair is short and which is long.
            var lengths = new[]
            {
                // Tuple of {CurveInfo0, CurveInfo2}
                new List<CurveInfo> { curveInfos[0], curveInfos[2] },
                // Tuple of {CurveInfo1, CurveInfo3}
                new List<CurveInfo> { curveInfos[1], curveInfos[3] }
            }.OrderBy(arr => arr[0].Curve.Length + arr[1].Curve.Length).ToArray();

            shortCurves = lengths[0];
            longCurves = lengths[1];

            // The index check assumes curveInfos[i].CurveLoopIndex follows list order, as it does
            // when the list is sorted by CurveLoopIndex.
            return shortCurves.Count == 2 && longCurves.Count == 2 &&
                   shortCurves[0].CurveLoopIndex + 2 == shortCurves[1].CurveLoopIndex && longCurves[0].CurveLoopIndex + 2 == longCurves[1].CurveLoopIndex;
        }

        /// <summary>
        /// Sort a list of curves into row curves, column curves or diagonal curves.
        /// </summary>
        /// <param name="curveInfos">The list of curves to sort into row and column curves.</param>
        /// <param name="rowCurves">If this function returns true, the list of row curves. False otherwise.</param>
        /// <param name="columnCurves">If this function returns true, the list of column curves. False otherwise.</param>
        /// <returns>True if successful, false otherwise.</returns>
        internal static bool TryGetCurvesByRowsAndColumns(this IReadOnlyList<CurveInfo> curveInfos, out List<CurveInfo> rowCurves, out List<CurveInfo> columnCurves)
        {
            rowCurves = null;
            columnCurves = null;

            // Ensure we are operating on four curves.
            if (curveInfos.Count != 4)
                return false;

            // Make sure all curves are bound.
            if (curveInfos.Any(ci => !ci.Curve.IsBound))
                return false;

            // Sides 0 and 2 are the rows and sides 1 and 3 the columns; no geometric test is made.
            rowCurves = new List<CurveInfo>() { curveInfos[0], curveInfos[2] };
            columnCurves = new List<CurveInfo>() { curveInfos[1], curveInfos[3] };

            return rowCurves[0].CurveLoopIndex + 2 == rowCurves[1].CurveLoopIndex && columnCurves[0].CurveLoopIndex + 2 == columnCurves[1].CurveLoopIndex;
        }

        internal static bool TryGetNextCurve(this IEnumerable<Curve> curveSet, XYZ point, out Curve match,
            out Curve next)
        {
            match = null;
            next = null;

            foreach (var curve in curveSet)
            {
                var curveStart = curve.GetEndPoint(0);
                // The tolerance is 1/192 of a unit, one sixteenth of an inch when units are feet.
                if (point.DistanceTo(curveStart) < 1.0 / 12 / 16)
                {
                    match = curve;
                    next = curve;
                    return true;
                }

                var curveEnd = curve.GetEndPoint(1);
                if (point.DistanceTo(curveEnd) < 1.0 / 12 / 16)
                {
                    match = curve;
                    // A curve joined at its end is reversed so its start point meets the previous
                    // curve and the chain keeps one direction.
                    next = curve.CreateReversed();
                    return true;
                }
            }

            return false;
        }

        internal static List<Curve> GetOrderedCurves(this CurveLoop curveLoop)
        {
            var orderedCurves = new List<Curve>();

            var curves = curveLoop.Select(c => c).ToArray();
            if (curves.Length == 0) return orderedCurves;
            orderedCurves.Add(curves[0]);
            if (curves.Length == 1) return orderedCurves;
            var curveSet = new HashSet<Curve>(curves.Skip(1));

            var count = curveSet.Count;
            // Runs one pass per remaining curve; a curve that connects to nothing is skipped, so
            // the result can hold fewer curves than the loop.
            for (var i = 0; i < count; ++i)
            {
                // Each step continues from the end point of the last added curve, which may be a
                // reversed copy.
                var connectPoint = orderedCurves.Last().GetEndPoint(1);
                if (curveSet.TryGetNextCurve(connectPoint, out var match, out var next))
                {
                    curveSet.Remove(match);
                    orderedCurves.Add(next);
                }
            }

            return orderedCurves;
        }

        internal static IEnumerable<XYZ> TessellateClosedOrderedCurves(this List<Curve> orderedCurves)
        {
            // The index argument is unused; points come out in curve order, so shared endpoints
            // between neighbouring curves may repeat.
            return orderedCurves.SelectMany((c, i) => Tessellation.TessellateCurve(c));
        }
    }
}
