using System.Collections;
using Northwoods.Go.Models;
using Northwoods.Go.Tools;
using Northwoods.Go.PanelLayouts;
using Northwoods.Go.Layouts;

namespace Northwoods.Go;

internal static class Geo {
  internal const double KAPPA = 0.5522847498;
  internal static Dictionary<string, Geometry> CachedGeometries;
  internal static int CachedGeometryCount;
  internal static int CachedGeometryMax;
  internal static Dictionary<string, Func<Shape, double, double, Geometry>> GeometryGenerators;
  internal static void DefineFigureGeneratorSimple(string name, Func<Shape, double, double, Geometry> func) { throw new NotImplementedException(); }
  internal static bool IsApprox(double a, double b) { throw new NotImplementedException(); }
  internal static bool IsApproxEqual(double a, double b) { throw new NotImplementedException(); }
  internal static Point FindNearestInfiniteGridPoint(double px, double py, double ox, double oy, double cw, double ch) { throw new NotImplementedException(); }
  internal static bool LineContainsPoint(double ax, double ay, double bx, double by, double fuzz, double px, double py) { throw new NotImplementedException(); }
  internal static bool BezierContainsPoint(double sx, double sy, double c1x, double c1y, double c2x, double c2y, double ex, double ey, double epsilon, double px, double py, double fuzz) { throw new NotImplementedException(); }
  internal static bool QuadraticBezierContainsPoint(double sx, double sy, double cx, double cy, double ex, double ey, double epsilon, double px, double py, double fuzz) { throw new NotImplementedException(); }
  internal static bool IntersectingLineSegments(double a1x, double a1y, double a2x, double a2y, double b1x, double b1y, double b2x, double b2y) { throw new NotImplementedException(); }
  internal static bool NearestIntersectionOnLine(double a1x, double a1y, double a2x, double a2y, double b1x, double b1y, double b2x, double b2y, out Point result) { throw new NotImplementedException(); }
  internal static bool NearestPointOnLine(double a1x, double a1y, double a2x, double a2y, double px, double py, out Point result) { throw new NotImplementedException(); }
}
