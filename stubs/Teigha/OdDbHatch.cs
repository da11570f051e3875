// Stand-in for the Teigha CAD SDK: a hatch, its boundary loops and the lines of its pattern,
// computed here as the SDK computes them: each pattern definition line (53 angle, 43/44 base
// point, 45/46 offset) repeated at its offset and clipped to the boundary paths by the even-odd
// rule. Dashes are drawn as whole lines, and arcs and ellipses as chords of at most 10 degrees. A
// solid fill has no lines. A loop's vertices are the start points of its edges as drawn here, so a
// bulge is left out, an arc gives its chords and a spline its control points.
using System;
using System.Collections.Generic;
using System.Linq;
using Teigha.Core;

namespace Teigha.TD
{
    public class OdDbHatch : OdDbEntity
    {
        private List<double[]> _hatchLines;
        private List<List<double[]>> _loops;
        private int _at;

        public int numHatchLines()
        {
            return HatchLines().Count;
        }

        public int numLoops()
        {
            return Loops().Count;
        }

        /// <summary>
        /// Adds the loop's vertices in order; no bulges are given.
        /// </summary>
        public void getLoopAt(int loopIndex, OdGePoint2dArray vertices, OdGeDoubleArray bulges)
        {
            foreach (var edge in Loops()[loopIndex])
            {
                vertices.Add(new OdGePoint2d { x = edge[0], y = edge[1] });
            }
        }

        /// <summary>
        /// The boundary paths, each as its edges, read once from the first group 91 on. Reading
        /// them leaves the cursor at the pattern data; with no group 91 it is at the end.
        /// </summary>
        private List<List<double[]>> Loops()
        {
            if (_loops != null)
            {
                return _loops;
            }
            _loops = new List<List<double[]>>();
            int first = Groups.FindIndex(group => group.Code == 91);
            _at = first < 0 ? Groups.Count : first;
            int paths = (int)Take(91);
            for (int path = 0; path < paths; path++)
            {
                var loop = new List<double[]>();
                ReadBoundaryPath(loop);
                _loops.Add(loop);
            }
            return _loops;
        }

        private List<double[]> HatchLines()
        {
            if (_hatchLines != null)
            {
                return _hatchLines;
            }
            _hatchLines = new List<double[]>();
            var edges = Loops().SelectMany(loop => loop).ToList();
            int definitionLines = (int)Take(78);
            for (int i = 0; i < definitionLines; i++)
            {
                double angle = Take(53) * Math.PI / 180;
                double baseX = Take(43), baseY = Take(44), offsetX = Take(45), offsetY = Take(46);
                ClipPatternLines(edges, Math.Cos(angle), Math.Sin(angle), baseX, baseY, offsetX, offsetY);
            }
            return _hatchLines;
        }

        /// <summary>
        /// The next group with this code, from where the last one was taken; 0 when none is left.
        /// </summary>
        private double Take(int code)
        {
            while (_at < Groups.Count && Groups[_at].Code != code)
            {
                _at++;
            }
            return _at < Groups.Count ? ToDouble(Groups[_at++].Value) : 0;
        }

        /// <summary>
        /// Adds the path's edges as segments {x1, y1, x2, y2}. A polyline path (flag 2) is closed;
        /// its bulges are drawn as chords.
        /// </summary>
        private void ReadBoundaryPath(List<double[]> edges)
        {
            bool polyline = ((int)Take(92) & 2) != 0;
            if (polyline)
            {
                Take(72);
                Take(73);
                int count = (int)Take(93);
                var points = new List<double[]>();
                for (int i = 0; i < count; i++)
                {
                    points.Add(new[] { Take(10), Take(20) });
                }
                for (int i = 0; i < count; i++)
                {
                    double[] from = points[i], to = points[(i + 1) % count];
                    edges.Add(new[] { from[0], from[1], to[0], to[1] });
                }
                return;
            }
            int edgeCount = (int)Take(93);
            for (int i = 0; i < edgeCount; i++)
            {
                switch ((int)Take(72))
                {
                    case 1:
                        edges.Add(new[] { Take(10), Take(20), Take(11), Take(21) });
                        break;
                    case 2:
                        double centerX = Take(10), centerY = Take(20), radius = Take(40);
                        AddArc(edges, centerX, centerY, radius, 0, 0, radius, Take(50), Take(51), Take(73) != 0);
                        break;
                    case 3:
                        double x = Take(10), y = Take(20), majorX = Take(11), majorY = Take(21), ratio = Take(40);
                        AddArc(edges, x, y, majorX, majorY, -majorY * ratio, majorX * ratio, Take(50), Take(51), Take(73) != 0);
                        break;
                    case 4:
                        Take(94);
                        Take(73);
                        Take(74);
                        Take(95);
                        int controlPoints = (int)Take(96);
                        double lastX = 0, lastY = 0;
                        for (int j = 0; j < controlPoints; j++)
                        {
                            double pointX = Take(10), pointY = Take(20);
                            if (j > 0)
                            {
                                edges.Add(new[] { lastX, lastY, pointX, pointY });
                            }
                            lastX = pointX;
                            lastY = pointY;
                        }
                        break;
                }
            }
        }

        /// <summary>
        /// An elliptical arc center + u cos(a) + v sin(a), from start to end degrees, counterclockwise
        /// or else with the angles mirrored, as DXF stores a clockwise edge.
        /// </summary>
        private static void AddArc(List<double[]> edges, double centerX, double centerY, double uX, double uY, double vX, double vY, double start, double end, bool counterClockwise)
        {
            double sweep = end - start;
            if (sweep <= 0)
            {
                sweep += 360;
            }
            int steps = (int)Math.Ceiling(sweep / 10);
            double sign = counterClockwise ? 1 : -1, lastX = 0, lastY = 0;
            for (int i = 0; i <= steps; i++)
            {
                double angle = sign * (start + sweep * i / steps) * Math.PI / 180;
                double x = centerX + uX * Math.Cos(angle) + vX * Math.Sin(angle);
                double y = centerY + uY * Math.Cos(angle) + vY * Math.Sin(angle);
                if (i > 0)
                {
                    edges.Add(new[] { lastX, lastY, x, y });
                }
                lastX = x;
                lastY = y;
            }
        }

        /// <summary>
        /// The lines through base + k * offset in direction (dirX, dirY), for every k whose line
        /// meets the boundary, cut where they cross it and kept between odd and even crossings.
        /// </summary>
        private void ClipPatternLines(List<double[]> edges, double dirX, double dirY, double baseX, double baseY, double offsetX, double offsetY)
        {
            double normalX = -dirY, normalY = dirX;
            double spacing = offsetX * normalX + offsetY * normalY;
            if (Math.Abs(spacing) < 1e-12 || edges.Count == 0)
            {
                return;
            }
            double low = double.MaxValue, high = double.MinValue;
            foreach (var edge in edges)
            {
                for (int i = 0; i < 4; i += 2)
                {
                    double distance = ((edge[i] - baseX) * normalX + (edge[i + 1] - baseY) * normalY) / spacing;
                    low = Math.Min(low, distance);
                    high = Math.Max(high, distance);
                }
            }
            for (double k = Math.Ceiling(low); k <= high; k++)
            {
                double pointX = baseX + k * offsetX, pointY = baseY + k * offsetY;
                var crossings = new List<double>();
                foreach (var edge in edges)
                {
                    double side1 = (edge[0] - pointX) * normalX + (edge[1] - pointY) * normalY;
                    double side2 = (edge[2] - pointX) * normalX + (edge[3] - pointY) * normalY;
                    if ((side1 > 0) != (side2 > 0))
                    {
                        double f = side1 / (side1 - side2);
                        crossings.Add((edge[0] + (edge[2] - edge[0]) * f - pointX) * dirX + (edge[1] + (edge[3] - edge[1]) * f - pointY) * dirY);
                    }
                }
                crossings.Sort();
                for (int i = 0; i + 1 < crossings.Count; i += 2)
                {
                    if (crossings[i + 1] - crossings[i] < 1e-9)
                    {
                        continue; // a line that only touches the boundary
                    }
                    _hatchLines.Add(new[]
                    {
                        pointX + crossings[i] * dirX, pointY + crossings[i] * dirY,
                        pointX + crossings[i + 1] * dirX, pointY + crossings[i + 1] * dirY
                    });
                }
            }
        }
    }
}
