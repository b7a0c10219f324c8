using System.Collections;
using Northwoods.Go.Models;
using Northwoods.Go.Tools;
using Northwoods.Go.PanelLayouts;
using Northwoods.Go.Layouts;

namespace Northwoods.Go;

public class Panel : GraphObject {
  public Panel() { }
  public Panel(PanelLayout type) { }
  public Panel(string type) { }
  public PanelLayout Type { get; set; }
  public object Data { get; set; }
  public new Panel Set(object props) { throw new NotImplementedException(); }
  public new Panel Bind(params Binding[] bindings) { throw new NotImplementedException(); }
  public Panel Remove(GraphObject element) { throw new NotImplementedException(); }
  internal List<GraphObject> _Elements;
  public Margin Padding { get; set; }
  public Spot DefaultAlignment { get; set; }
  public int ItemIndex { get; set; }
  public IList ItemList { get; set; }
  public Size GridCellSize { get; set; }
  public Point GridOrigin { get; set; }
  public int TopIndex { get; set; }
  public int LeftIndex { get; set; }
  public int RowCount { get; }
  public int ColumnCount { get; }
  internal Dictionary<int, RowDefinition> RowDefs { get; set; }
  internal Dictionary<int, ColumnDefinition> ColDefs { get; set; }
  internal List<GraphObject>[,] InRowsCols { get; set; }
  public double GraduatedMin { get; set; }
  public double GraduatedMax { get; set; }
  public double GraduatedRange { get; }
  public double GraduatedTickUnit { get; set; }
  public double GraduatedTickBase { get; set; }
  internal List<List<GraduatedMark>> GraduatedMarks { get; set; }
  internal List<Rect> GraduatedBounds { get; set; }
  internal List<List<int>> GraduatedIntervals { get; set; }
  internal TextBlock TemporaryTextBlock { get; set; }
  public Panel Add(params GraphObject[] elements) { throw new NotImplementedException(); }
  public Panel Add(IEnumerable<GraphObject> elements) { throw new NotImplementedException(); }
  public Panel Add(params RowDefinition[] rows) { throw new NotImplementedException(); }
  public Panel Add(params ColumnDefinition[] cols) { throw new NotImplementedException(); }
  public Panel RemoveAt(int idx) { throw new NotImplementedException(); }
  public Panel InsertAt(int index, GraphObject element) { throw new NotImplementedException(); }
  internal void InternalRemove(int index, bool check) { throw new NotImplementedException(); }
  public GraphObject FindElement(string name) { throw new NotImplementedException(); }
  public GraphObject FindMainElement() { throw new NotImplementedException(); }
  public GraphObject FindInVisualTree(Predicate<GraphObject> pred) { throw new NotImplementedException(); }
  internal GraphObject GetLocationElement() { throw new NotImplementedException(); }
  public RowDefinition GetRowDefinition(int idx) { throw new NotImplementedException(); }
  public ColumnDefinition GetColumnDefinition(int idx) { throw new NotImplementedException(); }
  internal void RestoreRowDefinition(int idx, RowDefinition def) { throw new NotImplementedException(); }
  internal void RestoreColumnDefinition(int idx, ColumnDefinition def) { throw new NotImplementedException(); }
  internal bool IsTableRowCol() { throw new NotImplementedException(); }
  internal Size ComputeTileSize() { throw new NotImplementedException(); }
  internal static Spot ComputeSpot1(GraphObject main) { throw new NotImplementedException(); }
  internal static Spot ComputeSpot2(GraphObject main) { throw new NotImplementedException(); }
  protected internal T _Add<T>(params GraphObject[] elements) where T : Panel { throw new NotImplementedException(); }
  protected internal T _Add<T>(IEnumerable<GraphObject> elements) where T : Panel { throw new NotImplementedException(); }
  protected internal T _Add<T>(params RowDefinition[] rows) where T : Panel { throw new NotImplementedException(); }
  protected internal T _Add<T>(params ColumnDefinition[] cols) where T : Panel { throw new NotImplementedException(); }
  protected internal T _InsertAt<T>(int index, GraphObject element) where T : Panel { throw new NotImplementedException(); }
  protected internal T _Remove<T>(GraphObject element) where T : Panel { throw new NotImplementedException(); }
  protected internal T _RemoveAt<T>(int idx) where T : Panel { throw new NotImplementedException(); }
}
