using System.Collections;

namespace Northwoods.Go;

/// <summary>
/// A grid of cells over an area of the document, each either occupied by a node that links
/// should go around, or not. Routes that avoid nodes are searched through the unoccupied cells.
/// </summary>
public class PositionArray {
  private const double TurnCost = 3;
  private static readonly int[] DX = { 1, 0, -1, 0 };
  private static readonly int[] DY = { 0, 1, 0, -1 };

  private readonly double _CellW;
  private readonly double _CellH;
  private double _X;
  private double _Y;
  private int _Cols;
  private int _Rows;
  private BitArray _Occupied = new BitArray(0);
  // the cost of reaching each cell of the searched area heading in each of four directions, and from where
  private double[] _Cost = Array.Empty<double>();
  private int[] _Prev = Array.Empty<int>();

  /// <summary>
  /// Creates an array with the given cell size, which is at least 1 by 1.
  /// </summary>
  public PositionArray(Size cellSize) {
    _CellW = Math.Max(1, cellSize.Width);
    _CellH = Math.Max(1, cellSize.Height);
    Invalid = true;
    SmallMargin = 7;
    LargeMarginX = LargeMarginY = 8;
  }

  /// <summary>Gets or sets the group whose members this array holds, or null for the whole diagram.</summary>
  public Group Group { get; set; }
  /// <summary>Gets or sets the node that was left out of the array.</summary>
  public Node Skip { get; set; }
  /// <summary>Gets or sets whether the array must be built again.</summary>
  public bool Invalid { get; set; }
  /// <summary>Gets or sets how many cells around its ends a route is first searched in.</summary>
  public double SmallMargin { get; set; }
  /// <summary>Gets or sets how many cells to the sides of its ends a route is searched in at most.</summary>
  public double LargeMarginX { get; set; }
  /// <summary>Gets or sets how many cells above and below its ends a route is searched in at most.</summary>
  public double LargeMarginY { get; set; }

  /// <summary>
  /// Covers the given area with unoccupied cells.
  /// </summary>
  public void Initialize(Rect r) {
    _X = Math.Floor(r.X / _CellW) * _CellW;
    _Y = Math.Floor(r.Y / _CellH) * _CellH;
    _Cols = Math.Max(1, (int)Math.Ceiling((r.X + r.Width - _X) / _CellW));
    _Rows = Math.Max(1, (int)Math.Ceiling((r.Y + r.Height - _Y) / _CellH));
    _Occupied = new BitArray(_Cols * _Rows);
  }

  /// <summary>
  /// Forgets the marks that a route search left in the unoccupied cells.
  /// </summary>
  public void ClearAllUnoccupied() {
    Array.Fill(_Cost, double.PositiveInfinity);
  }

  /// <summary>
  /// Whether no cell that the given area touches is occupied; outside the array all is unoccupied.
  /// </summary>
  public bool IsUnoccupied(double x, double y, double w, double h) {
    if (!Cells(x, y, w, h, out var c0, out var r0, out var c1, out var r1)) return true;
    for (int r = r0; r <= r1; r++) {
      for (int c = c0; c <= c1; c++) if (_Occupied[r * _Cols + c]) return false;
    }
    return true;
  }

  /// <summary>
  /// Marks the cells that the given area touches as occupied.
  /// </summary>
  public void SetOccupied(double x, double y, double w, double h) {
    if (!Cells(x, y, w, h, out var c0, out var r0, out var c1, out var r1)) return;
    for (int r = r0; r <= r1; r++) {
      for (int c = c0; c <= c1; c++) _Occupied[r * _Cols + c] = true;
    }
  }

  // the columns and rows of the cells that an area touches, within the array
  private bool Cells(double x, double y, double w, double h, out int c0, out int r0, out int c1, out int r1) {
    // an area ending on a cell's edge does not touch that cell; a point touches its own cell
    int fc = (int)Math.Floor((x - _X) / _CellW), fr = (int)Math.Floor((y - _Y) / _CellH);
    c1 = Math.Min(_Cols - 1, Math.Max(fc, (int)Math.Ceiling((x + w - _X) / _CellW) - 1));
    r1 = Math.Min(_Rows - 1, Math.Max(fr, (int)Math.Ceiling((y + h - _Y) / _CellH) - 1));
    c0 = Math.Max(0, fc);
    r0 = Math.Max(0, fr);
    return c0 <= c1 && r0 <= r1;
  }

  // The corners of an orthogonal path from p, leaving heading ha (degrees), to q, reached heading hb,
  // through unoccupied cells within the given margins (in cells) around p and q; null if there is none.
  internal List<Point> FindPath(Point p, double ha, Point q, double hb, double marginx, double marginy) {
    int pc = (int)Math.Floor((p.X - _X) / _CellW), pr = (int)Math.Floor((p.Y - _Y) / _CellH);
    int qc = (int)Math.Floor((q.X - _X) / _CellW), qr = (int)Math.Floor((q.Y - _Y) / _CellH);
    if (pc < 0 || pr < 0 || qc < 0 || qr < 0 || pc >= _Cols || qc >= _Cols || pr >= _Rows || qr >= _Rows) return null;
    if (pc == qc && pr == qr) return null;
    int c0 = Math.Max(0, Math.Min(pc, qc) - (int)marginx), c1 = Math.Min(_Cols - 1, Math.Max(pc, qc) + (int)marginx);
    int r0 = Math.Max(0, Math.Min(pr, qr) - (int)marginy), r1 = Math.Min(_Rows - 1, Math.Max(pr, qr) + (int)marginy);
    int da = DirIndex(ha), db = DirIndex(hb), goal = qr * _Cols + qc, ww = c1 - c0 + 1;
    if (_Cost.Length < ww * (r1 - r0 + 1) * 4) {
      _Cost = new double[ww * (r1 - r0 + 1) * 4];
      _Prev = new int[_Cost.Length];
    }
    ClearAllUnoccupied();
    // a state is a cell and a heading; its costs are kept by its place in the searched area
    int At(int st) {
      var cell = st / 4;
      return ((cell / _Cols - r0) * ww + cell % _Cols - c0) * 4 + st % 4;
    }
    var queue = new PriorityQueue<int, double>();
    var start = (pr * _Cols + pc) * 4 + da;
    _Cost[At(start)] = 0;
    _Prev[At(start)] = -1;
    queue.Enqueue(start, 0);
    int found = -1;
    var best = double.PositiveInfinity;
    while (queue.TryDequeue(out var s, out var cost)) {
      if (cost > _Cost[At(s)] || cost >= best) continue;
      int cell = s / 4, d = s % 4;
      if (cell == goal) {
        var total = cost + (d != db ? TurnCost : 0);
        if (total < best) { best = total; found = s; }
        continue;
      }
      int c = cell % _Cols, r = cell / _Cols;
      for (int nd = 0; nd < 4; nd++) {
        if (nd == (d + 2) % 4) continue;
        int nc = c + DX[nd], nr = r + DY[nd];
        if (nc < c0 || nc > c1 || nr < r0 || nr > r1) continue;
        var ncell = nr * _Cols + nc;
        if (_Occupied[ncell] && ncell != goal) continue;
        var ns = ncell * 4 + nd;
        var ncost = cost + 1 + (nd != d ? TurnCost : 0);
        if (ncost < _Cost[At(ns)]) {
          _Cost[At(ns)] = ncost;
          _Prev[At(ns)] = s;
          queue.Enqueue(ns, ncost);
        }
      }
    }
    if (found < 0) return null;
    // the directions of the runs of the path, first to last
    var runs = new List<int>();
    var centers = new List<int>();
    for (int s = found; _Prev[At(s)] >= 0; s = _Prev[At(s)]) {
      if (runs.Count == 0 || runs[runs.Count - 1] != s % 4) { runs.Add(s % 4); centers.Add(s / 4); }
    }
    runs.Reverse();
    centers.Reverse();
    if (runs.Count < 2) return (runs[0] % 2 == 0 ? p.Y == q.Y : p.X == q.X) ? new List<Point>() : null;
    // a run lies on p's line first, on q's line last, and through the middle of its cells otherwise
    double Line(int k) {
      if (k == 0) return runs[0] % 2 == 0 ? p.Y : p.X;
      if (k == runs.Count - 1) return runs[k] % 2 == 0 ? q.Y : q.X;
      var cell = centers[k];
      return runs[k] % 2 == 0 ? _Y + (cell / _Cols + 0.5) * _CellH : _X + (cell % _Cols + 0.5) * _CellW;
    }
    var corners = new List<Point>();
    for (int k = 0; k + 1 < runs.Count; k++) {
      corners.Add(runs[k] % 2 == 0 ? new Point(Line(k + 1), Line(k)) : new Point(Line(k), Line(k + 1)));
    }
    return corners;
  }

  private static int DirIndex(double angle) {
    return (int)Math.Round(((angle % 360) + 360) % 360 / 90) % 4;
  }
}
