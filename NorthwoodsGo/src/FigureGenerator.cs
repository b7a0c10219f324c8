/*
 * Registers named figure generators with Geo, each a function from an optional shape and a width
 * and height to a Geometry that fills that box. Rectangle, Square, Ellipse, Circle and every
 * rounded-rectangle variant memoize results in Geo.CachedGeometries, keyed by a short prefix plus
 * the inputs; Geo.CachedGeometryCount counts stored entries up to Geo.CachedGeometryMax. The
 * rounded variants share GenerateRoundedRect and differ only in the corner bitmask they pass.
 * Aliases such as Border, Triangle, None and MinusLine look up an already registered generator, so
 * Init must register each base before its alias. Borders builds open outlines through the small
 * StartFigure, LineTo and MoveTo helpers.
 */
using System;

namespace Northwoods.Go {
  internal static class FigureGenerator {
    /// <summary>
    /// Bit flags for the four corners, OR-ed into the mask GenerateRoundedRect reads; all four
    /// together give 15.
    /// </summary>
    private const int RoundTopLeft = 1;
    private const int RoundTopRight = 2;
    private const int RoundBottomRight = 4;
    private const int RoundBottomLeft = 8;

    /// <summary>
    /// Order matters here: each alias below reads Geo.GeometryGenerators, so its base figure must
    /// already be registered when the alias line runs.
    /// </summary>
    public static void Init() {

      Geo.DefineFigureGeneratorSimple("Rectangle", (shape, w, h) => {
        // The prefix keeps Rectangle and Square entries apart at the same size, since they differ
        // in stretch; for example w=100, h=50 gives "r100,50".
        string key = "r" + w + "," + h;
        if (Geo.CachedGeometries.ContainsKey(key)) return Geo.CachedGeometries[key];
        var g = new Geometry(GeometryType.Rectangle);
        g.EndX = w;
        g.EndY = h;
        // The cache is bounded: once the count reaches the maximum, new geometries are still built
        // and returned, just not stored. The count only grows for keys not already present,
        // because a present key returned earlier.
        if (Geo.CachedGeometryCount < Geo.CachedGeometryMax) {
          Geo.CachedGeometries[key] = g;
          Geo.CachedGeometryCount = Geo.CachedGeometryCount + 1;
        }
        return g;
      });
      Geo.DefineFigureGeneratorSimple("Square", (shape, w, h) => {
        string key = "s" + w + "," + h;
        if (Geo.CachedGeometries.ContainsKey(key)) return Geo.CachedGeometries[key];
        var g = new Geometry(GeometryType.Rectangle);
        g.EndX = w;
        g.EndY = h;
        // Uniform stretch is the only thing that sets Square apart from Rectangle.
        g.DefaultStretch = GeometryStretch.Uniform;
        if (Geo.CachedGeometryCount < Geo.CachedGeometryMax) {
          Geo.CachedGeometries[key] = g;
          Geo.CachedGeometryCount = Geo.CachedGeometryCount + 1;
        }
        return g;
      });

      Geo.DefineFigureGeneratorSimple("RoundedRectangle", (shape, w, h) => {
        var param1 = (shape != null ? shape.Parameter1 : double.NaN);  // corner size if rounded
        // Parameter2 is truncated to an int and used as the corner mask, so 3 rounds the two top
        // corners; with no shape or a NaN value all four corners are rounded.
        var param2 = (shape != null ? shape.Parameter2 : double.NaN);  // corners to round
        return GenerateRoundedRect(w, h, param1, double.IsNaN(param2) ? (RoundTopLeft | RoundTopRight | RoundBottomRight | RoundBottomLeft) : (int)param2);
      });

      // Border shares the RoundedRectangle generator, including its Parameter2 corner mask.
      Geo.DefineFigureGeneratorSimple("Border", Geo.GeometryGenerators["RoundedRectangle"]);
      // These four variants fix the corner mask and ignore Parameter2; only the corner size still
      // comes from the shape.
      Geo.DefineFigureGeneratorSimple("RoundedTopRectangle", (shape, w, h) => {
      var param1 = (shape != null ? shape.Parameter1 : double.NaN);  // corner size if rounded
      return GenerateRoundedRect(w, h, param1, RoundTopLeft | RoundTopRight);
    });
      Geo.DefineFigureGeneratorSimple("RoundedBottomRectangle", (shape, w, h) => {
      var param1 = (shape != null ? shape.Parameter1 : double.NaN);  // corner size if rounded
      return GenerateRoundedRect(w, h, param1, RoundBottomRight | RoundBottomLeft);
    });
      Geo.DefineFigureGeneratorSimple("RoundedLeftRectangle", (shape, w, h) => {
      var param1 = (shape != null ? shape.Parameter1 : double.NaN);  // corner size if rounded
      return GenerateRoundedRect(w, h, param1, RoundTopLeft | RoundBottomLeft);
    });
      Geo.DefineFigureGeneratorSimple("RoundedRightRectangle", (shape, w, h) => {
      var param1 = (shape != null ? shape.Parameter1 : double.NaN);  // corner size if rounded
      return GenerateRoundedRect(w, h, param1, RoundTopRight | RoundBottomRight);
    });

      Geo.DefineFigureGeneratorSimple("Ellipse", (shape, w, h) => {
        // Ellipse and Circle use different prefixes for the same reason as Rectangle and Square:
        // Circle adds uniform stretch.
        string key = "e" + w + "," + h;
        if (Geo.CachedGeometries.ContainsKey(key)) return Geo.CachedGeometries[key];
        var g = new Geometry(GeometryType.Ellipse);
        g.EndX = w;
        g.EndY = h;
        g.Spot1 = Spot.GeneratorEllipseSpot1;
        g.Spot2 = Spot.GeneratorEllipseSpot2;
        if (Geo.CachedGeometryCount < Geo.CachedGeometryMax) {
          Geo.CachedGeometries[key] = g;
          Geo.CachedGeometryCount = Geo.CachedGeometryCount + 1;
        }
        return g;
      });
      Geo.DefineFigureGeneratorSimple("Circle", (shape, w, h) => {
        string key = "c" + w + "," + h;
        if (Geo.CachedGeometries.ContainsKey(key)) return Geo.CachedGeometries[key];
        var g = new Geometry(GeometryType.Ellipse);
        g.EndX = w;
        g.EndY = h;
        g.Spot1 = Spot.GeneratorEllipseSpot1;
        g.Spot2 = Spot.GeneratorEllipseSpot2;
        g.DefaultStretch = GeometryStretch.Uniform;
        if (Geo.CachedGeometryCount < Geo.CachedGeometryMax) {
          Geo.CachedGeometries[key] = g;
          Geo.CachedGeometryCount = Geo.CachedGeometryCount + 1;
        }
        return g;
      });

      // A closed triangle through (0,0), (w,h/2) and (0,h), pointing right. Triangle and diamond
      // figures are not cached, so each call builds a new geometry.
      Geo.DefineFigureGeneratorSimple("TriangleRight", (shape, w, h) => {
        var g = new Geometry(GeometryType.Path);
        var pf = new PathFigure(0, 0, true, true);
        pf.Add(new PathSegment(SegmentType.Line, w, 0.5*h, 0, 0, 0, 0, false));
        pf.Add(new PathSegment(SegmentType.Line, 0, h, 0, 0, 0, 0, false).Close());
        g.Add(pf);
        return g.SetSpots(0, 0.25, 0.5 , 0.75, 0, 0, 0, 0);
      });
      Geo.DefineFigureGeneratorSimple("TriangleDown", (shape, w, h) => {
        var g = new Geometry(GeometryType.Path);
        var pf = new PathFigure(0, 0, true, true);
        pf.Add(new PathSegment(SegmentType.Line, w, 0, 0, 0, 0, 0, false));
        pf.Add(new PathSegment(SegmentType.Line, 0.5*w, h, 0, 0, 0, 0, false).Close());
        g.Add(pf);
        return g.SetSpots(0.25, 0, 0.75, 0.5 , 0, 0, 0, 0);
      });
      Geo.DefineFigureGeneratorSimple("TriangleLeft", (shape, w, h) => {
        var g = new Geometry(GeometryType.Path);
        // Starts at the bottom-right corner and runs through the left midpoint to the top-right
        // corner, pointing left.
        var pf = new PathFigure(w, h, true, true);
        pf.Add(new PathSegment(SegmentType.Line, 0, 0.5*h, 0, 0, 0, 0, false));
        pf.Add(new PathSegment(SegmentType.Line, w, 0, 0, 0, 0, 0, false).Close());
        g.Add(pf);
        return g.SetSpots(0.5, 0.25, 1 , 0.75, 0, 0, 0, 0);
      });
      Geo.DefineFigureGeneratorSimple("TriangleUp", (shape, w, h) => {
        var g = new Geometry(GeometryType.Path);
        // The figure runs bottom-right, bottom-left, then the top midpoint, pointing up.
        var pf = new PathFigure(w, h, true, true);
        pf.Add(new PathSegment(SegmentType.Line, 0, h, 0, 0, 0, 0, false));
        pf.Add(new PathSegment(SegmentType.Line, 0.5*w, 0, 0, 0, 0, 0, false).Close());
        g.Add(pf);
        return g.SetSpots(0.25, 0.5, 0.75, 1, 0, 0, 0, 0);
      });
      // Triangle is the same generator as TriangleUp.
      Geo.DefineFigureGeneratorSimple("Triangle", Geo.GeometryGenerators["TriangleUp"]);

      // Joins the midpoints of the four sides: top, left, bottom, right.
      Geo.DefineFigureGeneratorSimple("Diamond", (shape, w, h) => {
        return new Geometry(GeometryType.Path)
                .Add(new PathFigure(0.5 * w, 0, true, true)
                  .Add(new PathSegment(SegmentType.Line, 0, 0.5*h, 0, 0, 0, 0, false))
                  .Add(new PathSegment(SegmentType.Line, 0.5*w, h, 0, 0, 0, 0, false))
                  .Add(new PathSegment(SegmentType.Line, w, 0.5*h, 0, 0, 0, 0, false).Close()))
                .SetSpots(0.25, 0.25, 0.75, 0.75, 0, 0, 0, 0);
      });

      // A single segment across the vertical middle; for h=20 it runs at y=10 from x=0 to x=w.
      Geo.DefineFigureGeneratorSimple("LineH", (shape, w, h) => {
        return new Geometry(GeometryType.Line) {
          StartX = 0,
          StartY = h / 2,
          EndX = w,
          EndY = h / 2
        };
      });
      Geo.DefineFigureGeneratorSimple("LineV", (shape, w, h) => {
        return new Geometry(GeometryType.Line) {
          StartX = w / 2,
          StartY = 0,
          EndX = w / 2,
          EndY = h
        };
      });

      // None, BarH and BarV all build plain rectangles and share the "r" cache entries with
      // Rectangle.
      var baseRectangle = Geo.GeometryGenerators["Rectangle"];
      Geo.DefineFigureGeneratorSimple("None", baseRectangle);
      Geo.DefineFigureGeneratorSimple("BarH", baseRectangle);
      Geo.DefineFigureGeneratorSimple("BarV", baseRectangle);
      Geo.DefineFigureGeneratorSimple("MinusLine", Geo.GeometryGenerators["LineH"]);
      // The Move segment lifts the pen, so the vertical stroke through x=w/2 is not joined to the
      // horizontal stroke inside the single figure.
      Geo.DefineFigureGeneratorSimple("PlusLine", (shape, w, h) => {
        return new Geometry(GeometryType.Path)
                .Add(new PathFigure(0, h / 2, false, true)
                  .Add(new PathSegment(SegmentType.Line, w, h / 2, 0, 0, 0, 0, false))
                  .Add(new PathSegment(SegmentType.Move, w / 2, 0, 0, 0, 0, 0, false))
                  .Add(new PathSegment(SegmentType.Line, w / 2,  h, 0, 0, 0, 0, false)));
      });
      // Two diagonals, bottom-left to top-right and then top-left to bottom-right, split by a
      // Move.
      Geo.DefineFigureGeneratorSimple("XLine", (shape, w, h) => {
        return new Geometry(GeometryType.Path)
                .Add(new PathFigure(0, h, false, true)
                  .Add(new PathSegment(SegmentType.Line,  w, 0, 0, 0, 0, 0, false))
                  .Add(new PathSegment(SegmentType.Move,  0, 0, 0, 0, 0, 0, false))
                  .Add(new PathSegment(SegmentType.Line,  w, h, 0, 0, 0, 0, false)));
      });
      // An open chevron from (0.25w,0) to the point (0.75w,0.5h) and back to (0.25w,h); the next
      // three figures rotate the same shape.
      Geo.DefineFigureGeneratorSimple("LineRight", (shape, w, h) => {
        return new Geometry(GeometryType.Path)
                .Add(new PathFigure(0.25 * w, 0, false, true)
                  .Add(new PathSegment(SegmentType.Line, 0.75*w,  0.5*h, 0, 0, 0, 0, false))
                  .Add(new PathSegment(SegmentType.Line, 0.25*w,  h, 0, 0, 0, 0, false)));
      });
      Geo.DefineFigureGeneratorSimple("LineDown", (shape, w, h) => {
        return new Geometry(GeometryType.Path)
                .Add(new PathFigure(0, 0.25 * h, false, true)
                  .Add(new PathSegment(SegmentType.Line, 0.5*w, 0.75*h, 0, 0, 0, 0, false))
                  .Add(new PathSegment(SegmentType.Line,  w, 0.25*h, 0, 0, 0, 0, false)));
      });
      Geo.DefineFigureGeneratorSimple("LineLeft", (shape, w, h) => {
        return new Geometry(GeometryType.Path)
                .Add(new PathFigure(0.75*w, 0, false, true)
                  .Add(new PathSegment(SegmentType.Line,  0.25*w, 0.5*h, 0, 0, 0, 0, false))
                  .Add(new PathSegment(SegmentType.Line,  0.75*w, h, 0, 0, 0, 0, false)));
      });
      Geo.DefineFigureGeneratorSimple("LineUp", (shape, w, h) => {
        return new Geometry(GeometryType.Path)
                .Add(new PathFigure(0, 0.75*h, false, true)
                  .Add(new PathSegment(SegmentType.Line,  0.5*w, 0.25*h, 0, 0, 0, 0, false))
                  .Add(new PathSegment(SegmentType.Line,  w, 0.75*h, 0, 0, 0, 0, false)));
      });

      // Rounds the two short ends with half-circles whose radius is half the shorter side; a
      // square box, or one where a NaN size makes both comparisons false, falls through to a plain
      // ellipse.
      Geo.DefineFigureGeneratorSimple("Capsule", (shape, w, h) => {
        var g = new Geometry(GeometryType.Path);
        var param1 = (shape != null ? shape.Parameter1 : double.NaN);  // for spots
        if (w < h) {
          double radius = w / 2;
          var fig = new PathFigure(0, radius, true, true);
          g.Add(fig);
          // Vertical case, for example w=20, h=60: radius 10, a top cap centred at (10,10), the
          // right side down to (20,50), a bottom cap centred at (10,50), then the left side back
          // up to (0,10).
          fig.Add(new PathSegment(SegmentType.Arc, 180, 180, radius, radius, radius, radius, false));
          fig.Add(new PathSegment(SegmentType.Line, w, h - radius, 0, 0, 0, 0, false));
          fig.Add(new PathSegment(SegmentType.Arc, 0, 180, radius, h - radius, radius, radius, false));
          fig.Add(new PathSegment(SegmentType.Line, 0, radius, 0, 0, 0, 0, false));

          // Spots are pulled in along the long axis by Parameter1 when it is finite, otherwise by
          // 15.6% of the width; w=20 gives 3.12, placing Spot1 at (0,0) offset down 3.12 and Spot2
          // at (1,1) offset up 3.12.
          double spoff = double.IsFinite(param1) ? param1 : w * 0.156;  // 15.6%
          g.Spot1 = new Spot(0, 0, 0, spoff);
          g.Spot2 = new Spot(1, 1, 0, -spoff);
          return g;
        }
        // Horizontal case mirrors the vertical one: caps centred at (radius, radius) and
        // (w-radius, radius), and the spot offset moves to the x axis.
        if (w > h) {
          double radius = h / 2;
          var fig = new PathFigure(radius, 0, true, true);
          g.Add(fig);
          fig.Add(new PathSegment(SegmentType.Line, w - radius, 0, 0, 0, 0, 0, false));
          fig.Add(new PathSegment(SegmentType.Arc, 270, 180, w - radius, radius, radius, radius, false));
          fig.Add(new PathSegment(SegmentType.Line, radius, h, 0, 0, 0, 0, false));
          fig.Add(new PathSegment(SegmentType.Arc, 90, 180, radius, radius, radius, radius, false));
          double spoff = double.IsFinite(param1) ? param1 : h * 0.156;  // 15.6%
          g.Spot1 = new Spot(0, 0, spoff, 0);
          g.Spot2 = new Spot(1, 1, -spoff, 0);
          return g;
        }
        // Equal sides reuse the generic ellipse settings, so a square capsule is a circle.
        g.Type = GeometryType.Ellipse;
        g.EndX = w;
        g.EndY = h;
        g.Spot1 = Spot.GeneratorEllipseSpot1;
        g.Spot2 = Spot.GeneratorEllipseSpot2;
        return g;
      });

      // The low four bits of Parameter1 pick sides to draw, as the cases show: 1 top, 2 right, 4
      // bottom, 8 left. With no parameter the value is 10, left and right. Casting then masking
      // keeps the range 0 to 15, so 17 gives 1 and -1 gives 15.
      Geo.DefineFigureGeneratorSimple("Borders", (shape, w, h) => {
        var param1 = (shape != null ? shape.Parameter1 : double.NaN);
        int val = double.IsNaN(param1) ? 10 : (int)param1 & 15;

        PathFigure fig;
        switch (val) {
          // Adjacent sides are chained into one stroke; a Move is used only to jump between sides
          // that do not touch, as here from the right edge to the bottom of the left edge.
          case 10: fig = StartFigure(w, 0); LineTo(w, h, ref fig); MoveTo(0, h, ref fig); LineTo(0, 0, ref fig); break;
          case 5: fig = StartFigure(0, 0); LineTo(w, 0, ref fig); MoveTo(w, h, ref fig); LineTo(0, h, ref fig); break;
          case 1: fig = StartFigure(0, 0); LineTo(w, 0, ref fig); MoveTo(w, h, ref fig);     break;
          case 2: fig = StartFigure(w, 0); LineTo(w, h, ref fig);               break;
          case 4: fig = StartFigure(w, h); LineTo(0, h, ref fig);               break;
          case 8: fig = StartFigure(0, h); LineTo(0, 0, ref fig); MoveTo(w, h, ref fig);     break;

          // Two adjacent sides form one corner-shaped stroke, starting where the first side begins
          // so the line runs through the shared corner.
          case 3: fig = StartFigure(0, 0); LineTo(w, 0, ref fig); LineTo(w, h, ref fig);     break;
          case 6: fig = StartFigure(w, 0); LineTo(w, h, ref fig); LineTo(0, h, ref fig);     break;
          case 12: fig = StartFigure(w, h); LineTo(0, h, ref fig); LineTo(0, 0, ref fig);    break;
          case 9: fig = StartFigure(0, h); LineTo(0, 0, ref fig); LineTo(w, 0, ref fig);     break;

          // Three sides run as one unbroken U-shaped stroke around the box.
          case 7: fig = StartFigure(0, 0); LineTo(w, 0, ref fig); LineTo(w, h, ref fig); LineTo(0, h, ref fig); break;
          case 14: fig = StartFigure(w, 0); LineTo(w, h, ref fig); LineTo(0, h, ref fig); LineTo(0, 0, ref fig); break;
          case 13: fig = StartFigure(w, h); LineTo(0, h, ref fig); LineTo(0, 0, ref fig); LineTo(w, 0, ref fig); break;
          case 11: fig = StartFigure(0, h); LineTo(0, 0, ref fig); LineTo(w, 0, ref fig); LineTo(w, h, ref fig); break;

          // All four sides, with the last segment closing the figure back at the origin.
          case 15: fig = StartFigure(0, 0); LineTo(w, 0, ref fig); LineTo(w, h, ref fig); LineTo(0, h, ref fig); fig.Add(new PathSegment(SegmentType.Line, 0, 0, 0, 0, 0, 0, false).Close()); break;
          // Only 0 reaches here, since every other value from 0 to 15 has a case; it adds a Move
          // to the opposite corner and no line.
          default: fig = StartFigure(0, 0); MoveTo(w, h, ref fig); break;
      }
      return new Geometry(GeometryType.Path).Add(fig);
      });

    } // end Init

    /// <summary>
    /// Builds a rectangle path clockwise from the top edge, rounding only the corners whose bits
    /// are set in param2. Each corner radius starts at param1 and is clamped per side: to a third
    /// of that side when the neighbour on that side is also rounded, otherwise to the whole side.
    /// For example w=30, h=90, param1=20 with all corners gives min(20, 30/3, 90/3) = 10.
    /// </summary>
    private static Geometry GenerateRoundedRect(double w, double h, double param1, int param2) {
      // A missing or negative corner size falls back to 5, and that fallback value is what goes
      // into the cache key.
      if (double.IsNaN(param1) || param1 < 0) param1 = 5;
      // The key holds all four inputs, for example "rr100,50,5,15"; the "rr" prefix keeps it apart
      // from plain rectangle keys.
      var key = "rr" + w + "," + h + "," + param1 + "," + param2;
      if (Geo.CachedGeometries.TryGetValue(key, out var cached)) return cached;
    
      // The top-left radius is worked out first because the figure starts at (mx,0) and the final
      // curve must end there again; with that corner square, mx is 0 and the figure starts at the
      // corner itself.
      double mx = param1;
      if ((param2 & RoundTopLeft) == RoundTopLeft) {
        mx = Math.Min(mx, (param2 & RoundTopRight) == RoundTopRight ? w/3 : w);
        mx = Math.Min(mx, (param2 & RoundBottomLeft) == RoundBottomLeft ? h/3 : h);
      } else {
        mx = 0;
      }
      var fig = new PathFigure(mx, 0, true, true);
      var g = new Geometry(GeometryType.Path)
        .Add(fig);
      var spotlt = 0.0;
      var spotlb = 0.0;
      var spotrt = 0.0;
      var spotrb = 0.0;
      // A straight run to w-mry, then a cubic curve to (w,mry) whose control points sit on the top
      // and right edges at a distance set by Geo.KAPPA.
      if ((param2 & RoundTopRight) == RoundTopRight) {
        var mry = param1;
        mry = Math.Min(mry, (param2 & RoundTopLeft) == RoundTopLeft ? w/3 : w);
        mry = Math.Min(mry, (param2 & RoundBottomRight) == RoundBottomRight ? h/3 : h);
        fig.Add(new PathSegment(SegmentType.Line, w-mry, 0, 0, 0, 0, 0, false))
            .Add(new PathSegment(SegmentType.Bezier, w, mry,
              w-mry*Geo.KAPPA, 0,
              w, mry*Geo.KAPPA, false));
        
        // Each rounded corner assigns two of the four spot offsets, and later corners overwrite
        // earlier ones, so the final values come from the last rounded corner that touches each
        // offset.
        spotlb = mry*Geo.KAPPA;
        spotrt = -mry*Geo.KAPPA;
      } else {
        fig.Add(new PathSegment(SegmentType.Line, w, 0, 0, 0, 0, 0, false));
      }
      // Bottom-right corner: down the right edge to h-mrx, then curve onto the bottom edge at
      // w-mrx.
      if ((param2 & RoundBottomRight) == RoundBottomRight) {
        var mrx = param1;
        mrx = Math.Min(mrx, (param2 & RoundBottomLeft) == RoundBottomLeft ? w/3 : w);
        mrx = Math.Min(mrx, (param2 & RoundTopRight) == RoundTopRight ? h/3 : h);
        fig.Add(new PathSegment(SegmentType.Line, w, h-mrx, 0, 0, 0, 0, false))
            .Add(new PathSegment(SegmentType.Bezier, w-mrx, h,
              w, h-mrx*Geo.KAPPA,
              w-mrx*Geo.KAPPA, h, false));
        
        spotrt = -mrx*Geo.KAPPA;
        spotrb = -mrx*Geo.KAPPA;
      } else {
        fig.Add(new PathSegment(SegmentType.Line, w, h, 0, 0, 0, 0, false));
      }
      // Bottom-left corner: along the bottom to mby, then curve up onto the left edge at h-mby.
      if ((param2 & RoundBottomLeft) == RoundBottomLeft) {
        var mby = param1;
        mby = Math.Min(mby, (param2 & RoundBottomRight) == RoundBottomRight ? w/3 : w);
        mby = Math.Min(mby, (param2 & RoundTopLeft) == RoundTopLeft ? h/3 : h);
        fig.Add(new PathSegment(SegmentType.Line, mby, h, 0, 0, 0, 0, false))
            .Add(new PathSegment(SegmentType.Bezier, 0, h-mby,
              mby*Geo.KAPPA, h,
              0, h-mby*Geo.KAPPA, false));
        
        spotlt = mby*Geo.KAPPA;
        spotrb = -mby*Geo.KAPPA;
      } else {
        fig.Add(new PathSegment(SegmentType.Line, 0, h, 0, 0, 0, 0, false));
      }
      // Reuses mx so the closing curve ends exactly at the figure's start point (mx,0) before the
      // figure is closed.
      if ((param2 & RoundTopLeft) == RoundTopLeft) {
        var mld = mx*Geo.KAPPA;
        fig.Add(new PathSegment(SegmentType.Line, 0, mx, 0, 0, 0, 0, false))
            .Add(new PathSegment(SegmentType.Bezier, mx, 0,
              0, mld, mld, 0, false).Close());
          
        spotlt = mld;
        spotlb = mld;
      } else {
        fig.Add(new PathSegment(SegmentType.Line, 0, 0, 0, 0, 0, 0, false).Close());
      }

      // Spot1 is moved inward from the top-left and Spot2 inward from the bottom-right, the
      // negative offsets pointing back into the box.
      g.Spot1 = new Spot(0, 0, spotlt, spotlb);
      g.Spot2 = new Spot(1, 1, spotrt, spotrb);
      // The same bounded cache rule as the simple figures applies.
      if (Geo.CachedGeometryCount < Geo.CachedGeometryMax) {
        Geo.CachedGeometries[key] = g;
        Geo.CachedGeometryCount = Geo.CachedGeometryCount + 1;
      }
      return g;
    }
    
    /// <summary>
    /// Figures from this helper have both flags false, unlike the closed triangles and rounded
    /// rectangles, and Borders uses it only for open strokes.
    /// </summary>
    internal static PathFigure StartFigure(double x,  double y) => new PathFigure(x, y, false, false);
    /// <summary>
    /// Appends a drawn straight segment to the current point; MoveTo below appends a jump that
    /// draws nothing.
    /// </summary>
    private static void LineTo(double x,  double y, ref PathFigure fig) => fig.Add(new PathSegment(SegmentType.Line,  x, y, 0, 0, 0, 0, false));
    private static void MoveTo(double x,  double y, ref PathFigure fig) => fig.Add(new PathSegment(SegmentType.Move,  x, y, 0, 0, 0, 0, false));
  }
}
