using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Oblera.Math3d;

namespace Oblera.Revit.Core
{
    internal static partial class Tessellation
    {
        /// <summary>
        /// For lines, only the two endpoints are returned.
        /// Otherwise we just return the result of <see cref="Curve.Tessellate"/>.
        /// </summary>
        internal static IList<XYZ> TessellateCurve(Curve curve)
        {
            // A line always yields exactly its two endpoints.
            if (curve is Line)
            {
                return new List<XYZ>
                {
                    curve.GetEndPoint(0),
                    curve.GetEndPoint(1),
                };
            }
            
            return curve.Tessellate();
        }
        
        /// <summary>
        /// Enumerates all indices from startIndex to endIndex, inclusive, in "middle out" order.
        /// E.g. from an exclusive list of 5 items, the order is [2, 0, 4, 1, 3].
        /// From an exclusive list of 6 items, the order is [2, 3, 0, 5, 1, 4].
        /// If reverse is True, the indices on the end side are returned before those on the start side. </summary>
        internal static IEnumerable<int> EnumerateMiddleOutSegmentIndices(int startIndex, int endIndex, bool reverse = false)
        {
            // Precondition: startIndex <= endIndex. Every index in the range is yielded exactly
            // once.
            if (startIndex == endIndex)
            {
                yield return startIndex;
            }
            else if (startIndex + 1 == endIndex)
            {
                if (reverse)
                {
                    yield return endIndex;
                    yield return startIndex;
                }
                else
                {
                    yield return startIndex;
                    yield return endIndex;
                }
            }
            else
            {
                int leftStart;
                int leftEnd;
                int rightStart;
                int rightEnd;
                var numIndices = endIndex - startIndex;
            
                if ((numIndices + 1) % 2 == 1) // we have odd number of indices
                {
                    // For 0..4: middle 2, left half 0..1, right half 3..4.
                    var middleIndex = startIndex + numIndices / 2;
                    yield return middleIndex;
                
                    leftStart = startIndex;
                    leftEnd = middleIndex - 1;
                    rightStart = middleIndex + 1;
                    rightEnd = endIndex;
                }
                else // we have an even number of indices
                {
                    // For 0..5: middles 2 and 3, left half 0..1, right half 4..5.
                    var middleIndex = startIndex + numIndices / 2;
                    var middleIndex1 = middleIndex + 1;
                        
                    if (!reverse)
                    {
                        yield return middleIndex;
                        yield return middleIndex1;
                    }
                    else
                    {
                        yield return middleIndex1;
                        yield return middleIndex;
                    }
                
                    leftStart = startIndex;
                    leftEnd = middleIndex - 1;
                    rightStart = middleIndex1 + 1;
                    rightEnd = endIndex;
                }

                var left = EnumerateMiddleOutSegmentIndices(leftStart, leftEnd).ToArray();
                // The right half is always enumerated reversed, which mirrors it against the left
                // half. 3..4 gives [4, 3], and alternating with [0, 1] gives 0, 4, 1, 3.
                var right = EnumerateMiddleOutSegmentIndices(rightStart, rightEnd, true).ToArray();

                // combine left and right alternating values
                for (int i = 0; i < Math.Max(left.Length, right.Length); i++)
                {
                    if (reverse)
                    {
                        if (i >= 0 && i < right.Length)
                        {
                            yield return right[i];
                        }

                        if (i >= 0 && i < left.Length)
                        {
                            yield return left[i]; 
                        }
                    }
                    else
                    {
                        if (i >= 0 && i < left.Length)
                        {
                            yield return left[i]; 
                        }

                        if (i >= 0 && i < right.Length)
                        {
                            yield return right[i];
                        }
                    }
                }
            }
        }
        
        /// <summary>
        /// Returns a data structure that specifies which segments in a list of points (sampled along a curve)
        /// in-between which to insert new linearly interpolated points.
        /// The indices cycle in alternating fashion "from the middle to the ends",
        /// to make sure that traversing the samples parameterized by the indices is well distributed across the length of the curve.
        /// </summary>
        internal static Dictionary<int, int> GetNumPointsToAddPerSegmentIndex(int numSegments, int numToAdd)
        {
            var output = new Dictionary<int, int>();
            // A negative numToAdd also ends up empty, because Take and the loop both yield
            // nothing.
            if (numSegments == 0 || numToAdd == 0) return output;
            
            // Only min(numSegments, numToAdd) distinct segments receive points. With fewer points
            // than segments, those nearest the middle are used.
            var segmentIndices = EnumerateMiddleOutSegmentIndices(0, numSegments - 1)
                .Take(Math.Min(numSegments, numToAdd))
                .ToArray();
            // Points are dealt round-robin over those segments. E.g. 5 segments and 7 points:
            // order [2, 0, 4, 1, 3] gives segments 2 and 0 two points each and the rest one each.
            for (int i = 0; i < numToAdd; i++)
            {
                var index = segmentIndices[i % segmentIndices.Length];
                if (output.ContainsKey(index))
                {
                    output[index] = output[index] + 1;
                }
                else
                {
                    output.Add(index, 1);
                }
            }
            
            return output;
        }
        
        /// <summary>
        /// Given a list of points, such as tessellated points from a face, this method creates a new list where we added in-between points
        /// by interpolating sampled positions.
        /// The new points are not necessarily real surface points, they are new synthetic points added for the purpose of data upsampling.
        /// </summary>
        internal static IList<T> InsertBalancedPoints<T>(IList<T> points, int numPointsToAdd, Func<T, T, float, T> lerpFunc)
        {
            if (points.Count < 2)
            {
                throw new ArgumentException("Number of points must be greater than or equal to 2.");
            }

            if (numPointsToAdd == 0)
            {
                // Returns the same list instance, not a copy.
                return points;
            }
            
            // n points have n - 1 segments. E.g. 3 points plus 3 to add puts 2 in segment 0 and 1
            // in segment 1.
            var segmentGrowth = GetNumPointsToAddPerSegmentIndex(points.Count - 1, numPointsToAdd);
            var result = new List<T>();
            for (int i = 0, n = points.Count - 1; i < n; i++)
            {
                var p0 = points[i];
                result.Add(p0);

                var p1 = points[i + 1];
                if (segmentGrowth.TryGetValue(i, out var numSamplesToAdd) && numSamplesToAdd > 0)
                {
                    result.AddRange(Sampling.InterpolateSamplesExclusive(p0, p1, numSamplesToAdd, lerpFunc));
                }
                
                // A segment's end point is added only as the next segment's start, except after
                // the last segment, so no point is repeated.
                if (i == n - 1)
                {
                    result.Add(p1);
                }
            }

            return result;
        }

        /// <summary>
        /// When a face is warped, it can have rows with different numbers of vertices.
        /// This method inserts points to the "shortest" of the 2 rows to match the lengths.
        /// </summary>
        internal static IList<IList<T>> ResampleRows<T>(IList<IList<T>> rows, Func<T, T, float, T> lerpFunc)
        {
            // To work near column curves must have the same number of points in each row.
            // Right now I think this can only happen if there are warped faces, in that case we can insert
            // extra points to equalize the number of points.
            if (rows.Count != 2 || rows[0].Count == rows[1].Count)
            {
                // Only exactly two rows of unequal length are resampled. Any other input is
                // returned as the same instance.
                return rows;
            }

            // The outer list is copied so the caller's list is left unchanged. The longer row is
            // shared, not copied.
            var newRows = new List<IList<T>>(rows);
            bool firstIsShortest = newRows[0].Count < newRows[1].Count;
            var shortestIndex = firstIsShortest ? 0 : 1;
            var longestIndex = firstIsShortest ? 1 : 0;
            var numToAdd = newRows[longestIndex].Count - newRows[shortestIndex].Count;
            // The shorter row needs at least 2 points, or InsertBalancedPoints throws.
            newRows[shortestIndex] = InsertBalancedPoints(newRows[shortestIndex], numToAdd, lerpFunc);
            return newRows;
        }

        internal static bool TryGetQuadStripNumRowsAndNumColumns<T>(IList<IList<T>> rows, out int numRows, out int numColumns)
        {
            // rows must be non-empty, or rows[0] throws. Both outputs are set even when false is
            // returned.
            numRows = rows.Count;
            numColumns = rows[0].Count;
            // Out parameters cannot be captured by a lambda, hence the local copy.
            int _numColumns = numColumns;
            return rows.All(t => t.Count == _numColumns);
        }

        internal sealed class CurveTessellation
        {
            /// <summary>
            /// The points in 3d inferred from the set of edge curves of the face.
            /// There are 2 rows, one for each of the pair of opposite polycurves in the edge loop.
            /// The 2 rows must have the same number of points.
            /// </summary>
            internal readonly IList<IList<XYZ>> PointRows;
            
            /// <summary>
            /// The bidirectional transformation between the UVs of the face and the 3d points was found to be unreliable.
            /// In cases where it works, having the uv's can insert additional points where the surface is congruent,
            /// even in the case where there is a very skewed, scaled, or pivoted coordinate system.
            /// </summary>
            internal readonly bool HasValidUvRows;
            
            /// <summary>
            /// Has 2 rows of UV points which were obtained by projecting our tessellated points back into UV's.
            /// </summary>
            internal readonly IList<IList<UV>> UvRows;

            internal CurveTessellation(
                IList<IList<XYZ>> pointRows,
                bool hasValidUvRows,
                IList<IList<UV>> uvRows)
            {
                PointRows = pointRows;
                HasValidUvRows = hasValidUvRows;
                UvRows = uvRows;
            }

            internal static bool HasAlignedRows<T>(IList<IList<T>> rows, int expectedNumRows)
            {
                if (rows == null ||
                    rows.Count != expectedNumRows)
                {
                    return false;
                }

                // When zero rows are expected, an empty list counts as aligned.
                if (expectedNumRows <= 0)
                {
                    return true;
                }
                
                var expectedCountPerRow = rows[0].Count;
                // Rows of zero length never count as aligned.
                return expectedCountPerRow > 0 && rows.All(r => r.Count == expectedCountPerRow);
            }
            
            internal bool HasAlignedPointRows(int expectedNumRows) => HasAlignedRows(PointRows, expectedNumRows);
            /// <summary>
            /// UV rows count only when every projection succeeded.
            /// </summary>
            internal bool HasAlignedUvRows(int expectedNumRows) => HasValidUvRows && HasAlignedRows(UvRows, expectedNumRows);
        }

        /// <summary>
        /// Resamples the 2 curves to generate 2 lists of points compatible with "stitching"
        /// into a quad strip (https://en.wikipedia.org/wiki/Quad_strip).
        /// </summary>
        internal static CurveTessellation TessellateCurves(Face face, Curve c0, Curve c1, bool reverseSecondRow, bool resampleToAlign)
        {
            var pointRows = new List<IList<XYZ>>
            {
                TessellateCurve(c0)
            };

            // Reversing the second curve makes both rows run the same way when c1 is traversed
            // opposite to c0.
            pointRows.Add(reverseSecondRow ? TessellateCurve(c1).Reverse().ToList() : TessellateCurve(c1));
            IList<IList<XYZ>> aligned = pointRows;
            if (resampleToAlign)
            {
                aligned = ResampleRows(pointRows, RevitUtil.Lerp);
            }

            // UVs are projected from the points before resampling and then resampled in UV space
            // on their own, so inserted UVs need not match the inserted 3d points. If projection
            // fails, uvRows keeps its nulls and is not resampled.
            var hasValidUvRows = TryProjectPointsToUvs(face, pointRows, out var uvRows);
            if (hasValidUvRows && resampleToAlign)
            {
                // Resampling depends only on row lengths, and these match the point rows, so
                // points are inserted at the same indices.
                uvRows = ResampleRows(uvRows, RevitUtil.Lerp);
            }
            
            return new CurveTessellation(aligned, hasValidUvRows, uvRows);
        }
        
        private partial class Line2DAndBoundingBox
        {
            private readonly Line2D _line;
            private readonly AABox2D _boundingBox;

            public Line2DAndBoundingBox(Vector2 p0, Vector2 p1)
            {
                _line = new Line2D(p0, p1);
                _boundingBox = _line.BoundingBox();
            }

            public bool Intersects(IEnumerable<Line2DAndBoundingBox> others) => others.Any(Intersects);
        }
        
        /// <summary>
        /// Rung i joins uv0[i] to uv1[i]. Each rung is tested against all earlier ones, so the cost
        /// grows with the square of the count. Both rows need equal length of at least 2.
        /// </summary>
        private static bool TryGetNonIntersectingUvSegments(IList<UV> uv0, IList<UV> uv1, out Line2DAndBoundingBox[] segments)
        {
            segments = null;
            if (uv0.Count <= 1 ||
                uv1.Count <= 1 ||
                uv0.Count != uv1.Count)
            {
                return false;
            }
            
            segments = new Line2DAndBoundingBox[uv0.Count];
            for (int i = 0; i < segments.Length; i++)
            {
                var segment = segments[i] = new Line2DAndBoundingBox(uv0[i].ToVector2(), uv1[i].ToVector2());
                if (i > 0)
                {
                    // Take(i) covers only the slots already filled.
                    var previousSegments = segments.Take(i); // exclusive end indexing
                    if (segment.Intersects(previousSegments)) return false;
                }
            }

            return true;
        }
        
        /// <summary>
        /// Orders the candidates by their distance to the reference points in no particular order,
        /// in the interest of computing the total distance in aggregate only once before sorting.
        /// </summary>
        private static IEnumerable<IList<T>> OrderCandidatesByEndpointDistance<T>(
            T firstEndpoint,
            T lastEndpoint,
            IList<IList<T>> candidates,
            Func<T, T, double> distanceFunc) where T : class
        {
            var referenceEndpoints = new T[] { firstEndpoint, lastEndpoint };
            // Score: the closest endpoint-to-reference pair, plus the closest pair that uses the
            // other candidate endpoint and the other reference. E.g. a-first 1, a-last 4, b-first
            // 5, b-last 2 gives 1 + 2 = 3. Lower scores come first, and ties keep input order.
            return candidates.OrderBy(c =>
            {
                var endpointPairs = new[] { c[0], c[c.Count - 1] }
                    
                    // Get the distance of both endpoints for the curve to the 2 reference endpoints. There are 4.
                    .SelectMany(ce => referenceEndpoints.Select(re => (CandidateEndpoint: ce, ReferenceEndpoint: re, Distance: distanceFunc(re, ce))))
                    
                    // Find the 2 closest (there are 4 in all).
                    .OrderBy(p => p.Distance).ToList();
                
                // Find the difference between first and last points of this curve vs the points of this reference curve.
                var pFirst = endpointPairs[0];
                // Matching uses reference equality. If a candidate's first and last elements are
                // the same object, or both reference endpoints are the same object, nothing
                // matches and First throws. Candidates must not be empty.
                var pSecond = endpointPairs.First(p =>
                    !ReferenceEquals(p.CandidateEndpoint, pFirst.CandidateEndpoint) && // not the same candidate endpoint
                    !ReferenceEquals(p.ReferenceEndpoint, pFirst.ReferenceEndpoint)); // not the same reference endpoint
                
                return pFirst.Distance + pSecond.Distance; // return the sum of the two distances
            });
        }
        
        private static IList<T> AlignToReference<T>(
            T firstEndpoint,
            T lastEndpoint,
            IList<T> toAlign,
            Func<T, T, double> distanceFunc)
        {
            // Given 2 curves and 2 reference endpoints to align to, we must determine if we need find (optional) alignment of either
            // curve by reversing the order of its points.
            /*
           (the overall order of curve points is not important, it may be tempting to think of them as aligned but they are not aligned)
           looking at this example of quadrilateral points, what's the correct matching of points?
           
               a1    a2
                |    |  
               a0    a3
               b1    b2
                ╲   ╱
                 ╲ ╱
                 b0 b3
               d1    d2
               |      |
               d0    d3
               c1    c2
                ╲    ╱
                 ╲  ╱
                c0  c3
           the answer is [a0, a1, a2, a3], [b0, b1, b2, b3]
           and not            letter-wise, numerical-wise [a0, a1, a2, a3], [b3, b2, b1, b0]
           or                 [a0, a1, a2, a3], [c0, c1, c2, c3]
           or [a0, a1, a2, a3], [d0, d1, d2, d3]
               
           only a swap of [b0, b1, b2, b3] → [b3, b2, b1, b0] gives the visually correct order. Well so does [c0, c1, c2, c3] → [c3, c2, c1, c0].
           
           To find the correct order, we first reverse the overall order of points in both curves to correspond to a sensible match of endpoints.
           then we then reverse the overall order of sequential points in just one of the curves (if a reversal is needed).
           */
            var pStart = firstEndpoint;
            var pEnd = lastEndpoint;
            var a = toAlign[0];
            var b = toAlign[toAlign.Count - 1];
            var aNear = distanceFunc(a, pStart);
            var bNear = distanceFunc(b, pStart);
            var aFar = distanceFunc(a, pEnd);
            var bFar = distanceFunc(b, pEnd);

            // Unless the first endpoint is farther from the start reference and closer to the end reference, do not reverse.
            if (!(aNear > bNear && aFar < bFar))
            {
                // The same instance is returned; a flip returns a new list.
                return toAlign;
            }
            
            // Must flip the points.
            return toAlign.Reverse().ToList();
        }
        
        private static IList<IList<T>> GetOrderedColumns<T>(
            IList<T> rowStart,
            IList<T> rowEnd,
            IList<T> terminalColumn0,
            IList<T> terminalColumn1,
            Func<T, T, float, T> lerpFunc,
            Func<T, T, double> distanceFunc) where T : class
        {
            if (rowStart.Count == 0)
            {
                throw new ArgumentException(nameof(rowStart));
            }
            
            if (rowEnd.Count == 0)
            {
                throw new ArgumentException(nameof(rowEnd));
            }
            
            // Column curves include both row endpoints, so two fewer samples lie between the rows.
            // A column with fewer than 2 points makes this negative.
            var numSamples = terminalColumn0.Count - 2;
            // Only the interior row indices, 1 through Count - 2, are interpolated. The end
            // columns come from the column curves instead.
            var middleColumns = Sampling
                .InterpolateSampleSequenceInclusive(1, rowStart.Count - 2, rowStart, rowEnd, numSamples, lerpFunc)
                .ToList();
            var pStart00 = rowStart[0];
            var pStart01 = rowStart[rowStart.Count - 1];
            var pEnd00 = rowEnd[0];
            var pEnd01 = rowEnd[rowEnd.Count - 1];
            // The candidate nearer the rows' first endpoints becomes the first column, and the
            // other becomes the last.
            var combinedLeftRight = OrderCandidatesByEndpointDistance(pStart00, pEnd00, new[] { terminalColumn0, terminalColumn1 }, distanceFunc).ToList();
            var column0 = AlignToReference(pStart00, pEnd00, combinedLeftRight[0], distanceFunc);
            // Each end column is oriented to run from the start row to the end row.
            var column1 = AlignToReference(pStart01, pEnd01, combinedLeftRight[1], distanceFunc);
            // The result lists columns in row order: the first curve column, the interpolated
            // columns, then the last curve column.
            return middleColumns.Prepend(column0).Append(column1).ToList();
        }

        /// <summary>
        /// Returns true if the segments joining the 2 rows of UV's intersect neither each other nor the column UV segments,
        /// in which case the result holds the ordered quad strip.
        /// </summary>
        internal static bool TryGetPlanarQuadStripTessellation(CurveTessellation rowTessellation, CurveTessellation columnTessellation, out CurveTessellation result)
        {
            result = null;
            // Both tessellations need two UV rows without nulls. Rows and columns are read by
            // index 0 and 1 directly.
            if (!TryGetNonIntersectingUvSegments(rowTessellation.UvRows[0], rowTessellation.UvRows[1], out var segments))
            {
                return false;
            }
            
            // Said more-plainly - do the column UV positions zig-zag over the same UV space over which the row UV positions zig-zag?
            // If so, we cannot infer the 3d positions for this sample.
            var columnSegments = columnTessellation.UvRows.SelectMany(uvRow => Enumerable.Range(0, uvRow.Count - 1)
                .Select(i => new Line2DAndBoundingBox(uvRow[i].ToVector2(), uvRow[i + 1].ToVector2()))).ToArray();
            var tainted = false;
            foreach (var p in columnSegments)
            {
                // Only interior rungs are tested against the column segments; the first and last
                // rungs are not.
                for (var i = 1; i < segments.Length - 1; i++)
                {
                    var s = segments[i];
                    if (p.Intersects(s))
                    {
                        tainted = true;
                        break;
                    }
                }
            }
            
            if (tainted)
            {
                return false;
            }
            
            var rowStart = rowTessellation.UvRows[0];
            var rowEnd = rowTessellation.UvRows[1];
            var column0 = columnTessellation.UvRows[0];
            var column1 = columnTessellation.UvRows[1];
            var orderedUvRows = GetOrderedColumns(rowStart, rowEnd, column0, column1, RevitUtil.Lerp, RevitUtil.Distance);
            // The same ordering is applied to the 3d points, so interior 3d points are
            // interpolated between the rows, not evaluated on the face.
            var orderedPointRows = GetOrderedColumns(rowTessellation.PointRows[0],
                rowTessellation.PointRows[1], columnTessellation.PointRows[0], columnTessellation.PointRows[1], RevitUtil.Lerp, RevitUtil.Distance);
            // The result's rows are the columns, each running from the start row to the end row.
            result = new CurveTessellation(orderedPointRows, true, orderedUvRows);
            return true;
        }

        internal static bool TryProjectPointsToUvs(Face face, IList<IList<XYZ>> points, out IList<IList<UV>> uvs)
        {
            // Face.Project returns null for points it cannot project. Those nulls stay in uvs,
            // which is assigned even when false is returned.
            uvs = points.Select<IList<XYZ>, IList<UV>>(list => list.Select(p => face.Project(p)?.UVPoint).ToList()).ToList();
            return uvs.All(list => list.All(proj => proj != null));
        }
        
        /// <summary>
        /// Given a "start" and "end" row of UV's from which to interpolate, this method returns a full quad strip.
        /// </summary>
        internal static CurveTessellation GetQuadStripTessellationFromUvRows(Face face, IList<UV> rowStart, IList<UV> rowEnd, int numSamples)
        {
            var uvRows = Sampling.InterpolateSampleSequenceInclusive(
                    0,
                    rowStart.Count,
                    rowStart,
                    rowEnd,
                    numSamples,
                    RevitUtil.Lerp)
                .ToList();
            // Here every 3d point is evaluated on the face from its UV, so it lies on the surface.
            var pointRows = uvRows.Select<IList<UV>, IList<XYZ>>(r => r.Select(face.Evaluate).ToList()).ToList();
            return new CurveTessellation(pointRows, true, uvRows);
        }
    }
}
