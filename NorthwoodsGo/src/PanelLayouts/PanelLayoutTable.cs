using System;
using System.Collections.Generic;

namespace Northwoods.Go.PanelLayouts
{
	/// <summary>
	/// A <see cref="PanelLayout"/> for laying out a <see cref="Panel"/> in terms of its <see cref="Panel.RowDefs"/>
	/// and <see cref="Panel.ColDefs"/>, allowing elements to have <see cref="GraphObject.Margin"/>.
	/// </summary>
	/// <remarks>
	/// <para>
	/// This is the Layout for <see cref="Panel"/>s of type <see cref="PanelType.Table"/>.
	/// The Layout attemps to honor the desired sizes and any stretching requests.
	/// See the inherited <see cref="PanelLayout"/> documentation for a general description of layouts.
	/// </para>
	/// <para>
	/// Elements inside the Panel are placed in the cell given by their <see cref="GraphObject.Row"/> and <see cref="GraphObject.Column"/>,
	/// and may cover several cells by means of <see cref="GraphObject.RowSpan"/> and <see cref="GraphObject.ColumnSpan"/>.
	/// An element is positioned by its <see cref="GraphObject.Alignment"/>; when that is the default,
	/// the alignment of its column and row is used, falling back to the Panel's <see cref="Panel.DefaultAlignment"/>.
	/// </para>
	/// </remarks>
	public sealed class PanelLayoutTable : PanelLayout
	{
		/// <summary>
		/// Gets the singleton <see cref="PanelLayoutTable"/> instance.
		/// </summary>
		public static PanelLayoutTable Instance => _Lazy.Value;
		/// <summary>
		/// Lazy&lt;T&gt; in its default mode creates the single instance thread-safely. The
		/// instance is shared by every table panel, so sizes are stored on the panel and its
		/// definitions.
		/// </summary>
		private static readonly System.Lazy<PanelLayoutTable> _Lazy = new System.Lazy<PanelLayoutTable>(() => new PanelLayoutTable());

		/// <summary>
		/// Constructor.
		/// </summary>
		private PanelLayoutTable() : base() { }

		/// <summary>
		/// Measure the natural size of the <see cref="Panel"/>, i.e. its viewbox, as well as updating the panel's <see cref="Panel.ActualBounds"/>'s <see cref="Rect.Width"/> and <see cref="Rect.Height"/>,
		/// which need not be the same size as its viewbox.
		/// </summary>
		/// <param name="panel">The subject <see cref="Panel"/>.</param>
		/// <param name="width">The available width for layout.</param>
		/// <param name="height">The available height for layout.</param>
		/// <param name="children">A list of <see cref="GraphObject"/> children of the <see cref="Panel"/>.</param>
		/// <param name="union">An output of a computed total size containing all of the children.</param>
		/// <param name="minw">The minimum width.</param>
		/// <param name="minh">The minimum height.</param>
		/// <remarks>
		/// A Measure function for this layout looks at <see cref="GraphObject.Row"/> and <see cref="GraphObject.Column"/> values for children of a <see cref="Panel"/> of <see cref="PanelType.Table"/>.
		/// A function should set the <see cref="GraphObject.MeasuredBounds"/> property as well as the <see cref="Panel.MeasuredBounds"/> property of the <see cref="Panel"/>.
		/// </remarks>
		public override void Measure(Panel panel, double width, double height, IList<GraphObject> children, ref Rect union, double minw, double minh)
		{
			// Visible TableRow/TableColumn panels are flattened so their children are laid out as
			// cells of this table.
			int L = children.Count;
			var els = new List<GraphObject>();
			var pans = new List<Panel>();
			int maxRow = 0;
			int maxCol = 0;
			for (int i = 0; i < L; i++)
			{
				var g = children[i];

				// An invisible TableRow/TableColumn panel is not flattened; it stays an ordinary
				// element and is skipped when cells are filled.
				if (g is Panel pan && pan.IsTableRowCol() && g.Visible)
				{
					if (Diagram.Debug)
					{
						if (pan.DesiredSize.IsReal()) Trace.Error(pan.ToString() + " TableRow/TableColumn Panels cannot set a DesiredSize: " + pan.DesiredSize.ToString());
						if (pan.MinSize != Size.ZeroSize) Trace.Error(pan.ToString() + " TableRow/TableColumn Panels cannot set a MinSize: " + pan.MinSize.ToString());
						if (pan.MaxSize != Size.InfiniteSize) Trace.Error(pan.ToString() + " TableRow/TableColumn Panels cannot set a MaxSize: " + pan.MaxSize.ToString());
					}

					pans.Add(pan);

					var subChildren = pan._Elements; // elements inside the row/column panel
																							 // gather all the elements that need layout
					var subL = subChildren.Count;
					for (int j = 0; j < subL; j++)
					{
						var el = subChildren[j];

						if (pan.Type == PanelLayoutTableRow.Instance)
						{
							// Children of a TableRow take its Row, and children of a TableColumn
							// take its Column, overwriting their own value.
							el.Row = g.Row;
						}
						else if (pan.Type == PanelLayoutTableColumn.Instance)
						{
							el.Column = g.Column;
						}

						maxRow = Math.Max(maxRow, el.Row);
						maxCol = Math.Max(maxCol, el.Column);

						els.Add(el);
					}
				}
				else
				{
					maxRow = Math.Max(maxRow, g.Row);
					maxCol = Math.Max(maxCol, g.Column); // gather total span of rows and columns in Panel
					els.Add(g);
				}
			}


			// L now counts flattened elements, including invisible ones, which still widen the
			// grid through maxRow/maxCol.
			L = els.Count;

			if (L == 0)
			{
				// The results are discarded; these calls are made only for their effect when there
				// is no element.
				panel.GetRowDefinition(0);
				panel.GetColumnDefinition(0);
			}

			// now we know how many rows and columns the panel has, which are the indexes into the array
			var ge = new List<GraphObject>[maxRow + 1, maxCol + 1];

			// index into the array elements that are to be laid out
			for (int i = 0; i < L; i++)
			{
				GraphObject g = els[i];

				// no need to lay out invisible objects
				if (g.Visible)
				{
					// Every visible element is marked for a fresh measure and arrange.
					g.InvalidMeasure = true;
					g.InvalidArrange = true;

					if (ge[g.Row, g.Column] == null)
					{
						ge[g.Row, g.Column] = new List<GraphObject>(); // allocate a cell
					}

					ge[g.Row, g.Column].Add(g);
				}
			}


			// iterate over every cell, over every created element, to measure the natural size
			var bounds = new HashSet<int>();
			var rStretched = new List<GraphObject>();
			var maxspan = new List<GraphObject>();
			var cminw = new Dictionary<int, double?>();
			var rminh = new Dictionary<int, double?>();

			double availW = width, availH = height;
			// Every definition is reset, including those without elements, so sizes from an
			// earlier pass do not carry over.
			foreach (var row in panel.RowDefs)
			{
				var def = row.Value;

				def.ActualHeight = 0;
				def.MeasuredHeight = 0;
			}

			foreach (var col in panel.ColDefs)
			{
				var def = col.Value;

				def.ActualWidth = 0;
				def.MeasuredWidth = 0;
			}


			// index into the 2d array and calculate the natural size of a cell
			int numRow = ge.GetLength(0);
			int numCol = ge.GetLength(1);
			// account for TopIndex/LeftIndex. Without it, the first iterations of
			// this loop will use default spacing for a cell.
			int TopIndex = Math.Min(panel.TopIndex, numRow - 1);
			int LeftIndex = Math.Min(panel.LeftIndex, numCol - 1);

			double delta = 0;
			var stretch = Stretch.Default;
			var locelt = panel.GetLocationElement();
			for (int i = 0; i < numRow; i++)
			{
				RowDefinition r = null;

				for (int j = 0; j < numCol; j++)
				{
					if (ge[i, j] == null) continue;
					if (r == null)
					{
						r = panel.GetRowDefinition(i);
						r.ActualHeight = 0;
						r.MeasuredHeight = 0;
					}

					ColumnDefinition c = panel.GetColumnDefinition(j);
					// A column is visited once for each row, so it is reset only the first time.
					if (!bounds.Contains(j))
					{
						c.ActualWidth = 0;
						c.MeasuredWidth = 0; // only set this if not ready computed
						bounds.Add(j);
					}

					// measure all the GraphObjects that are in the cell
					var ary = ge[i, j];
					var arl = ary.Count;
					for (int e = 0; e < arl; e++)
					{
						GraphObject geElem = ary[e];

						// The location element is measured even when invisible.
						if (!geElem.Visible && geElem != locelt) continue;

						var rowSpan = geElem.RowSpan > 1;
						var colSpan = geElem.ColumnSpan > 1;
						// we record GraphObjects that span to measure them in a second pass
						if ((rowSpan || colSpan) && i >= TopIndex && j >= LeftIndex)
						{
							maxspan.Add(geElem);
						}

						var margin = geElem.Margin;
						var width2 = margin.Right + margin.Left;
						var height2 = margin.Top + margin.Bottom;

						stretch = geElem.GetEffectiveTableStretch(r, c, false);
						var size = geElem.DesiredSize;
						var hasWidth = !Double.IsNaN(size.Width);
						var hasHeight = !Double.IsNaN(size.Height);
						var hasSize = hasWidth && hasHeight;

						// if GraphObject can be stretched, add it to a list of stretched
						// GraphObject to layout in the second pass.
						// GraphObject with a DesiredSize are ineligible since they can't stretch
						// to fill the cell
						if (stretch != Stretch.None && !hasSize && i >= TopIndex && j >= LeftIndex)
						{
							if (!colSpan && !cminw.ContainsKey(j))
							{
								if (stretch == Stretch.Fill || stretch == Stretch.Horizontal)
								{
									// The sentinel -1 marks a stretchable column. The second pass
									// replaces it with the largest natural width seen there, or
									// with null when the column already has width from a
									// non-stretching element. Null entries are left out of the
									// proportional split.
									cminw[j] = -1; // indicate a stretchable column
								}
							}

							if (!rowSpan && !rminh.ContainsKey(i))
							{
								if (stretch == Stretch.Fill || stretch == Stretch.Vertical)
								{
									// Same sentinel as for columns, here for rows.
									rminh[i] = -1; // indicate a stretchable row
								}
							}

							// only add GraphObject that are single cell
							if (!rowSpan && !colSpan)
							{
								rStretched.Add(geElem);
							}
						}

						// measure as if the GraphObject was unconstrained in size
						geElem.Measure(double.PositiveInfinity, double.PositiveInfinity, 0, 0);
						// gather the natural size of each GraphObject we see for a given cell
						if (i >= TopIndex && j >= LeftIndex)
						{
							var mbounds = geElem.MeasuredBounds;
							var dw = Math.Max(mbounds.Width + width2, 0);
							var dh = Math.Max(mbounds.Height + height2, 0);

							// keep track of the total width/height of the rows we see
							if (geElem.RowSpan == 1)
							{
								// Elements that stretch vertically do not raise the row height
								// here; their height is settled in the second pass against the
								// space left over.
								if (stretch == Stretch.None || stretch == Stretch.Horizontal)
								{
									var rdef = panel.GetRowDefinition(i);
									var rspaceh = rdef.ComputeEffectiveSpacing();
									// The row grows only by how far this element exceeds the row's
									// current height. Its spacing is charged once, when the row
									// first gets height, and both are capped by the height still
									// available. For example, with availH 100, spacing 4 and an
									// empty row, an element 30 tall adds 30 and leaves 66; a
									// second element 50 tall then adds 20 and leaves 46.
									bool b = rdef.ActualHeight == 0 ? true : false;
									delta = Math.Max(dh - rdef.ActualHeight, 0);
									if (delta + (b ? rspaceh : 0) > availH)
									{
										delta = Math.Max(availH - rspaceh, 0);
									}

									rdef.MeasuredHeight += delta;
									rdef.ActualHeight += delta;
									availH = Math.Max(availH - (delta + (b ? rspaceh : 0)), 0);
								}
							}

							if (geElem.ColumnSpan == 1)
							{
								if (stretch == Stretch.None || stretch == Stretch.Vertical)
								{
									var coldef = panel.GetColumnDefinition(j);
									var cspacew = coldef.ComputeEffectiveSpacing();
									// Same rule as for rows: a column grows by the excess over its
									// current width, pays its spacing once, and never takes more
									// than availW.
									bool b = coldef.ActualWidth == 0 ? true : false;
									delta = Math.Max(dw - coldef.ActualWidth, 0);
									if (delta + (b ? cspacew : 0) > availW)
									{
										delta = Math.Max(availW - cspacew, 0);
									}

									coldef.MeasuredWidth += delta;
									coldef.ActualWidth += delta;
									availW = Math.Max(availW - (delta + (b ? cspacew : 0)), 0);
								}
							}

							// Spanning elements are invalidated so the spanning pass measures them
							// again under real constraints.
							if (rowSpan || colSpan) geElem.InvalidateMeasureChildren();
						}
					}
				}
			}

			// set the Actual Widths and Actual Heights
			double curw = 0, curh = 0;
			foreach (var cold in panel.ColDefs)
			{
				var c = cold.Value;
				// An explicit Width replaces the measured width. Spacing is added only for columns
				// with nonzero measured width.
				curw += Double.IsNaN(c.Width) ? c.MeasuredWidth : c.Width;

				if (c.MeasuredWidth != 0)
				{
					curw += c.ComputeEffectiveSpacing();
				}
			}

			foreach (var row in panel.RowDefs)
			{
				var r = row.Value;
				curh += Double.IsNaN(r.Height) ? r.MeasuredHeight : r.Height;

				if (r.MeasuredHeight != 0)
				{
					curh += r.ComputeEffectiveSpacing();
				}
			}

			// calculate how much space is left over
			availW = Math.Max(width - curw, 0);
			availH = Math.Max(height - curh, 0);

			// These are the pools split proportionally among stretchable rows and columns.
			double allocHeight = availH;
			double allocWidth = availW;

			// Second pass

			// store the total count to iterate over each stretched element
			L = rStretched.Count;
			for (int i = 0; i < L; i++)
			{
				GraphObject geElem = rStretched[i];

				var rdef = panel.GetRowDefinition(geElem.Row);
				var cdef = panel.GetColumnDefinition(geElem.Column);

				// this is the 'natural' size of the element
				var measured = geElem.MeasuredBounds;

				// add the 'natural' sizes
				var margin = geElem.Margin;
				var widthMeasure = margin.Right + margin.Left;
				var heightMeasure = margin.Top + margin.Bottom;

				// we are only interested in stretching out rows/columns that are empty
				// any columns/rows with data in them are left with just the 'natural' sizes
				if (cdef.MeasuredWidth == 0 && cminw.TryGetValue(geElem.Column, out var cdefW) && cdefW != null)
				{
					// keep track of the maximum width we see for this column
					cminw[geElem.Column] = Math.Max(measured.Width + widthMeasure, (double)cdefW);
				}
				else
				{
					cminw[geElem.Column] = null;
				}

				if (rdef.MeasuredHeight == 0 && rminh.TryGetValue(geElem.Row, out var rdefH) && rdefH != null)
				{
					// keep track of the maximum height we see for this row
					rminh[geElem.Row] = Math.Max(measured.Height + heightMeasure, (double)rdefH);
				}
				else
				{
					rminh[geElem.Row] = null;
				}
			}

			// second pass 2 of 2
			double usedRows = 0;
			double usedCols = 0;

			foreach (var prop in rminh)
			{
				double? propVal = prop.Value;
				if (propVal != null)
				{
					usedRows += (double)propVal;
				}
			}

			foreach (var prop in cminw)
			{
				var propVal = prop.Value;
				if (propVal != null)
				{
					usedCols += (double)propVal;
				}
			}

			Size size2 = default(Size);

			// iterate over all the elements we stored in an earlier step
			L = rStretched.Count;

			for (int i = 0; i < L; i++)
			{
				GraphObject geElem = rStretched[i];

				// only give a bounds to visible elements
				if (geElem.Visible || geElem == locelt)
				{
					var rdef = panel.GetRowDefinition(geElem.Row);
					var cdef = panel.GetColumnDefinition(geElem.Column);

					// distribute some of the remaining space vertical/horizontal space into the rows
					// we have passed through - will also set the explict height/width
					// if the actual column was not set

					double tempW = 0;
					if (Util.IsFinite(cdef.Width))
					{
						tempW = cdef.Width;
					}
					else if (Util.IsFinite(availW) && cminw.TryGetValue(geElem.Column, out var cminW) && cminW != null)
					{
						// calculate minimum width contribution - require knowledge of other minwidths
						if (usedCols == 0)
						{
							// When every stretchable column has a zero minimum there is no ratio,
							// so the column is offered its current width plus all remaining width.
							tempW = cdef.ActualWidth + availW;
						}
						else
						{
							// Leftover width is shared in proportion to each stretchable column's
							// minimum. With minimums 20 and 60 (usedCols 80) and allocWidth 200,
							// the columns are offered 50 and 150.
							tempW = (double)cminW / usedCols * allocWidth;
						}
					}
					else if (cminw.TryGetValue(geElem.Column, out var cminw2) && cminw2 != null)
					{
						// Reached only when availW is not finite, so the element is measured
						// against unbounded width.
						tempW = availW; // best of a bad situation
					}
					else
					{
						// A column outside the proportional set keeps its measured width; an empty
						// one is offered all remaining width.
						tempW = cdef.ActualWidth != 0 ? cdef.ActualWidth : availW;
					}

					if (!Util.IsFinite(cdef.Width)) tempW = Math.Max(0, tempW - cdef.ComputeEffectiveSpacing());

					// do the same thing with the height
					double tempH = 0;
					if (Util.IsFinite(rdef.Height))
					{
						tempH = rdef.Height;
					}
					else if (Util.IsFinite(availH) && rminh.TryGetValue(geElem.Row, out var rminh2) && rminh2 != null)
					{
						if (usedRows == 0)
						{
							tempH = rdef.ActualHeight + availH;
						}
						else
						{
							tempH = (double)rminh2 / usedRows * allocHeight;
						}
					}
					else if (rminh.TryGetValue(geElem.Row, out var rminh1) && rminh1 != null)
					{
						tempH = availH; // best of a bad situation
					}
					else
					{
						tempH = rdef.ActualHeight != 0 ? rdef.ActualHeight : availH;
					}

					if (!Util.IsFinite(rdef.Height)) tempH = Math.Max(0, tempH - rdef.ComputeEffectiveSpacing());

					// Max is applied after Min, so MinWidth wins when it exceeds MaxWidth.
					size2 = new Size(Math.Max(cdef.MinWidth, Math.Min(tempW, cdef.MaxWidth)), Math.Max(rdef.MinHeight, Math.Min(tempH, rdef.MaxHeight)));

					stretch = geElem.GetEffectiveTableStretch(rdef, cdef, false);
					switch (stretch)
					{
						// A horizontally stretched element gets no proportional height; it may use
						// the row's current height plus all leftover height.
						case Stretch.Horizontal: // the rest uses normal measurements, except we adjust the height up if needed
							size2.Height = Math.Max(size2.Height, rdef.ActualHeight + availH);
							break;
						case Stretch.Vertical:
							size2.Width = Math.Max(size2.Width, cdef.ActualWidth + availW);
							break;
					}
					var margin = geElem.Margin;
					var widthMeasure = margin.Right + margin.Left;
					var heightMeasure = margin.Top + margin.Bottom;


					geElem.InvalidateMeasureChildren();


					var minw2 = cdef.MinWidth;
					var minh2 = rdef.MinHeight;

					var measured = geElem.MeasuredBounds;

					// An element that measured to zero width is held to the column's collected
					// natural width, so it is not measured narrower than the widest stretched
					// element in that column.
					if (measured.Width == 0 && cminw.TryGetValue(geElem.Column, out var cminw1) && cminw1 != null)
					{
						minw2 = Math.Max(minw2, (double)cminw1);
					}

					if (measured.Height == 0 && rminh.TryGetValue(geElem.Row, out var rminh3) && rminh3 != null)
					{
						minh2 = Math.Max(minh2, (double)rminh3);
					}

					geElem.Measure(size2.Width, size2.Height, minw2, minh2);
					measured = geElem.MeasuredBounds;

					var width3 = Math.Max(measured.Width + widthMeasure, 0);
					var height3 = Math.Max(measured.Height + heightMeasure, 0);

					// The result is clamped to the offered size only when space is finite; with
					// unbounded space the natural size is kept.
					if (Util.IsFinite(availW))
					{
						width3 = Math.Min(width3, size2.Width);
					}

					if (Util.IsFinite(availH))
					{
						height3 = Math.Min(height3, size2.Height);
					}

					// measure only once by accumulating the difference in minimum sizes

					var oldSize = rdef.ActualHeight;
					rdef.ActualHeight = Math.Max(rdef.ActualHeight, height3);
					rdef.MeasuredHeight = Math.Max(rdef.MeasuredHeight, height3);
					delta = rdef.ActualHeight - oldSize;
					availH = Math.Max(availH - delta, 0);
					// Growth of a row outside the proportional set comes out of allocHeight, so
					// elements later in rStretched share a smaller pool. Growth of proportional
					// rows does not reduce it.
					if (rminh.TryGetValue(geElem.Row, out var val) && !val.HasValue)
					{
						allocHeight = Math.Max(allocHeight - delta, 0);
					}

					oldSize = cdef.ActualWidth;
					cdef.ActualWidth = Math.Max(cdef.ActualWidth, width3);
					cdef.MeasuredWidth = Math.Max(cdef.MeasuredWidth, width3);
					delta = cdef.ActualWidth - oldSize;
					availW = Math.Max(availW - delta, 0);
					if (cminw.TryGetValue(geElem.Column, out var val2) && val2 == null)
					{
						allocWidth = Math.Max(allocWidth - delta, 0);
					}
				}
			}

			size2 = default(Size);

			// Row heights and column widths are captured after the stretched pass, before spanning
			// elements enlarge anything. Entries for rows and columns without elements stay 0 and
			// mean no cap below.
			double[] rowHeights = new double[numRow];
			double[] colWidths = new double[numCol];
			L = maxspan.Count;
			if (L != 0)
			{
				for (int i = 0; i < numRow; i++)
				{
					RowDefinition tempRows = null;

					for (int j = 0; j < numCol; j++)
					{
						if (ge[i, j] == null) continue;

						if (tempRows == null)
						{
							tempRows = panel.GetRowDefinition(i);
							rowHeights[i] = tempRows.ActualHeight;
						}

						ColumnDefinition tempCols = panel.GetColumnDefinition(j);
						colWidths[j] = tempCols.ActualWidth;
					}
				}
			}

			for (int i = 0; i < L; i++)
			{
				GraphObject geElem = maxspan[i];

				// only give a size to visible elements
				if (geElem.Visible || geElem == locelt)
				{
					RowDefinition rdef = panel.GetRowDefinition(geElem.Row);
					ColumnDefinition cdef = panel.GetColumnDefinition(geElem.Column);

					// spanned GraphObjects can be any size, for now let us limit to the maximum size of entre panel
					size2 = new Size(
						Math.Max(cdef.MinWidth, Math.Min(width, cdef.MaxWidth)),
						Math.Max(rdef.MinHeight, Math.Min(height, rdef.MaxHeight))
					);

					stretch = geElem.GetEffectiveTableStretch(rdef, cdef, false);
					switch (stretch) {
						case Stretch.Fill:
							// A stretched spanning element is first capped by the size of its
							// starting cell; a zero entry leaves the panel-size cap.
							if (colWidths[cdef.Column] != 0) {
								size2.Width = Math.Min(size2.Width, colWidths[cdef.Column]);
							}
							if (rowHeights[rdef.Row] != 0) {
								size2.Height = Math.Min(size2.Height, rowHeights[rdef.Row]);
							}
						break;
						case Stretch.Horizontal:
							if (colWidths[cdef.Column] != 0) {
								size2.Width = Math.Min(size2.Width, colWidths[cdef.Column]);
							}
						break;
						case Stretch.Vertical:
							if (rowHeights[rdef.Row] != 0) {
								size2.Height = Math.Min(size2.Height, rowHeights[rdef.Row]);
							}
						break;
					}

					// determine the remaining space of rows/cols we are allowed to fill
					if (stretch == Stretch.Fill || stretch == Stretch.Vertical) {
						double cheight1 = 0;

						// measure existing rows
						for (var nidx = 0; nidx < panel.RowCount; nidx++) {
							// Rows outside the span, with their spacing when used, are taken off
							// the available height. For example, 300 available with other rows
							// totalling 110 plus 10 of spacing leaves 180.
							if (!(nidx >= geElem.Row && nidx < geElem.Row + geElem.RowSpan)) {
								if (panel.RowDefs.TryGetValue(nidx, out var rdefN)) {
									// RowCount can exceed the grid when definitions exist for rows
									// without elements; rowHeights covers only grid rows.
									if (nidx < rowHeights.Length)
									{
										cheight1 += rowHeights[nidx];
									}

									if (rdefN.MeasuredHeight != 0) { // only account for gutter, etc if they have been used
										cheight1 += rdefN.ComputeEffectiveSpacing();
									}
								}
							}
						}

						size2.Height = Math.Max(size2.Height - cheight1, 0);
					}

					if (stretch == Stretch.Fill || stretch == Stretch.Horizontal) {
						double cwidth = 0;

						for (var oidx = 0; oidx < panel.ColumnCount; oidx++) {
							if (!(oidx >= geElem.Column && oidx < geElem.Column + geElem.ColumnSpan)) {
								if (panel.ColDefs.TryGetValue(oidx, out var cdefN)) {
									if (oidx < colWidths.Length)
									{
										cwidth += colWidths[oidx];
									}

									if (cdefN.MeasuredWidth != 0) {
										cwidth += cdefN.ComputeEffectiveSpacing();
									}
								}
							}
						}

						size2.Width = Math.Max(size2.Width - cwidth, 0);
					}

					// get the desired width/height of the element first as the potential width/height
					if (Util.IsFinite(cdef.Width)) {
						size2.Width = cdef.Width;
					}
					if (Util.IsFinite(rdef.Height)) {
						size2.Height = rdef.Height;
					}

					var size4 = Size.ZeroSize;
					double minw3 = cdef.MinWidth;
					double minh3 = rdef.MinHeight;

					// add up the space available in the spanned rows and columns,
					// skipping those that are empty
					if (geElem.RowSpan > 1) {
						for (int ri = 1; ri < geElem.RowSpan; ri++) {
							if (geElem.Row + ri >= panel.RowCount) break;

							RowDefinition nextrowDef = panel.GetRowDefinition(geElem.Row + ri);
							delta = 0;
							if (stretch == Stretch.Fill || stretch == Stretch.Vertical) {
								// For a stretched span, empty rows add nothing, not even their
								// MinHeight; other rows add their height clamped to their limits.
								if (nextrowDef.ActualHeight == 0) continue;
								delta = Math.Max(nextrowDef.MinHeight, Math.Min(nextrowDef.ActualHeight, nextrowDef.MaxHeight));
							} else {
								// Otherwise each row contributes its explicit Height, or its
								// MaxHeight when Height is NaN, raised to MinHeight.
								delta = Math.Max(nextrowDef.MinHeight, Double.IsNaN(nextrowDef.Height) ? nextrowDef.MaxHeight : Math.Min(nextrowDef.Height, nextrowDef.MaxHeight));
							}

							size4.Height += delta;
							minh3 += nextrowDef.MinHeight;
						}
					}

					if (geElem.ColumnSpan > 1) {
						for (int ci = 1; ci < geElem.ColumnSpan; ci++) {
							if (geElem.Column + ci >= panel.ColumnCount) break;

							ColumnDefinition nextcolDef = panel.GetColumnDefinition(geElem.Column + ci);
							delta = 0;
							if (stretch == Stretch.Fill || stretch == Stretch.Horizontal) {
								if (nextcolDef.ActualWidth == 0) continue;
								delta = Math.Max(nextcolDef.MinWidth, Math.Min(nextcolDef.ActualWidth, nextcolDef.MaxWidth));
							} else {
								delta = Math.Max(nextcolDef.MinWidth, Double.IsNaN(nextcolDef.Width) ? nextcolDef.MaxWidth : Math.Min(nextcolDef.Width, nextcolDef.MaxWidth));
							}

							size4.Width += delta;
							minw3 += nextcolDef.MinWidth;
						}
					}

					// producing a size
					size2 = new Size((size2.Width + size4.Width), (size2.Height + size4.Height));

					var margin = geElem.Margin;
					var widthMeasure = margin.Right + margin.Left;
					var heightMeasure = margin.Top + margin.Bottom;

					geElem.Measure(size2.Width, size2.Height, minw3, minh3);
					Rect measured = geElem.MeasuredBounds; // computed above

					var width1 = Math.Max(measured.Width + widthMeasure, 0);
					var height1 = Math.Max(measured.Height + heightMeasure, 0);

					double num = 0.0;
					int rowNumber = geElem.Row;

					// Determine if there is a discrepency between the element height and the
					// height of the rows it spans
					for (var ri = 0; ri < geElem.RowSpan; ri++) // only counting rows that we spanned
					{
						if (geElem.Row + ri >= panel.RowCount) break;
						rowNumber = geElem.Row + ri;

						var rowDef = panel.GetRowDefinition(geElem.Row + ri);
						// add up the spanned rows height; a fixed Height becomes the row's ActualHeight only later
						num += Util.IsFinite(rowDef.Height) ? rowDef.Height + rowDef.ComputeEffectiveSpacing() : rowDef.TotalHeight;
					}

					var rdef2 = panel.GetRowDefinition(rowNumber);
					// alter the height spanned to handle the excess
					if (num < height1)
					{
						var diffHeight = height1 - num;
						var shortfall = height1 - num;
						// The allocation function receives the full shortfall on every call. Each
						// row gains its result, capped at MaxHeight, until the shortfall is
						// covered. A result larger than needed leaves diffHeight negative and ends
						// the loop.
						if (geElem.RowSpanAllocation != null)
						{
							var func = geElem.RowSpanAllocation;

							for (var ri = 0; ri < geElem.RowSpan; ri++) {
								if (diffHeight <= 0) break;
								if (geElem.Row + ri >= panel.RowCount) break;

								rdef2 = panel.GetRowDefinition(geElem.Row + ri);
								// record old value and update

								var oldHeight = rdef2.ActualHeight;
								var added = func(geElem, rdef2, shortfall);
								rdef2.ActualHeight = Math.Min(rdef2.MaxHeight, oldHeight + added);
								// record difference
								if (rdef2.ActualHeight != oldHeight)
									diffHeight -= rdef2.ActualHeight - oldHeight;
							}
						}

						// Any remaining shortfall goes to the last spanned row first, then to each
						// row above it, including rows before the span. Rows with an explicit
						// Height or already at MaxHeight are skipped. The loop stops at row 0, so
						// some shortfall may remain.
						while (diffHeight > 0)
						{
							// record old value and update
							var oldHeight = rdef2.ActualHeight;
							if (Double.IsNaN(rdef2.Height) && rdef2.MaxHeight > oldHeight)
							{
								rdef2.ActualHeight = Math.Min(rdef2.MaxHeight, oldHeight + diffHeight);
								// record difference
								if (rdef2.ActualHeight != oldHeight)
									diffHeight -= rdef2.ActualHeight - oldHeight;
							}

							if (rdef2.Row == 0) break;
							rdef2 = panel.GetRowDefinition(rdef2.Row - 1);
						}
					}


					num = 0.0;
					int colNumber = geElem.Column;
					for (var ri = 0; ri < geElem.ColumnSpan; ri++) {
						if (geElem.Column + ri >= panel.ColumnCount) break;

						colNumber = geElem.Column + ri;

						var colDef = panel.GetColumnDefinition(geElem.Column + ri);
						num += Util.IsFinite(colDef.Width) ? colDef.Width + colDef.ComputeEffectiveSpacing() : colDef.TotalWidth;
					}

					var cdef1 = panel.GetColumnDefinition(colNumber);
					if (num < width1) {
						var diffWidth = width1 - num;
						var shortfall = width1 - num;

						if (geElem.ColumnSpanAllocation != null)
						{
							var func = geElem.ColumnSpanAllocation;

							for (var ri = 0; ri < geElem.ColumnSpan; ri++) {
								if (diffWidth <= 0) break;
								if (geElem.Column + ri >= panel.ColumnCount) break;

								cdef1 = panel.GetColumnDefinition(geElem.Column + ri);
								// record old value and update
								var oldWidth = cdef1.ActualWidth;
								var added = func(geElem, cdef1, shortfall);
								cdef1.ActualWidth = Math.Min(cdef1.MaxWidth, oldWidth + added);
								// record difference
								if (cdef1.ActualWidth != oldWidth)
									diffWidth -= cdef1.ActualWidth - oldWidth;
							}
						}

						// As for rows: leftover width goes to the last spanned column, then
						// leftward down to column 0.
						while (diffWidth > 0) {
							var oldWidth = cdef1.ActualWidth;
							if (Double.IsNaN(cdef1.Width) && cdef1.MaxWidth > oldWidth) {
								cdef1.ActualWidth = Math.Min(cdef1.MaxWidth, oldWidth + diffWidth);

								if (cdef1.ActualWidth != oldWidth)
									diffWidth -= cdef1.ActualWidth - oldWidth;
							}

							if (cdef1.Column == 0) break;
							cdef1 = panel.GetColumnDefinition(cdef1.Column - 1);
						}
					}
				}
			}

			// compute the total size, stretching the proportional columns and rows to fill any extra space
			double totalW = 0;
			double totalH = 0;
			var desired = panel.DesiredSize;
			var maxSize = panel.MaxSize;
			stretch = panel.GetEffectiveStretch(true);
			curw = 0;
			curh = 0;
			double fixedW = 0;
			double fixedH = 0;

			// Columns with an explicit Width or Sizing.None count as fixed. The rest with nonzero
			// width form curw and are the only ones scaled.
			foreach (var cold in panel.ColDefs)
			{
				var c = cold.Value;
				if (Util.IsFinite(c.Width))
				{
					fixedW += c.Width;
					fixedW += c.ComputeEffectiveSpacing();
				}
				else if (c.GetEffectiveSizing() == Sizing.None)
				{
					fixedW += c.ActualWidth;
					fixedW += c.ComputeEffectiveSpacing();
				}
				else if (c.ActualWidth != 0)
				{
					curw += c.ActualWidth;
					curw += c.ComputeEffectiveSpacing();
				}
			}

			// An explicit DesiredSize wins, capped by MaxSize. Next, a stretching panel takes the
			// whole finite width. Otherwise the columns' own total is kept.
			if (Util.IsFinite(desired.Width))
			{
				totalW = Math.Min(desired.Width, maxSize.Width);
			}
			else if (stretch != Stretch.None && Util.IsFinite(width))
			{
				totalW = width;
			}
			else
			{
				totalW = curw;
			}

			// The target is at least minw, but minw never pushes it past a finite width.
			totalW = Math.Max(totalW, Util.IsFinite(width) ? Math.Min(minw, width) : minw);
			totalW = Math.Max(totalW - fixedW, 0);
			// Proportional columns are only ever widened, since scaleX is at least 1. With curw
			// 100 and 200 left after fixed widths, each proportional column doubles.
			double scaleX = curw == 0 ? 1 : Math.Max(totalW / curw, 1);

			foreach (var cold in panel.ColDefs)
			{
				var c = cold.Value;
				if (Util.IsFinite(c.Width)) c.ActualWidth = c.Width;
				if (!Util.IsFinite(c.Width) && c.GetEffectiveSizing() != Sizing.None)
				{
					c.ActualWidth = c.ActualWidth * scaleX;
				}

				// ActualX is the running offset in union.Width; zero-width columns take no spacing
				// and share the X of the next column.
				c.ActualX = union.Width;
				if (c.ActualWidth != 0)
				{
					union.Width += c.ActualWidth;
					union.Width += c.ComputeEffectiveSpacing();
				}
			}

			foreach (var row in panel.RowDefs)
			{
				var r = row.Value;
				if (Util.IsFinite(r.Height))
				{
					fixedH += r.Height;
					fixedH += r.ComputeEffectiveSpacing();
				}
				else if (r.GetEffectiveSizing() == Sizing.None)
				{
					fixedH += r.ActualHeight;
					fixedH += r.ComputeEffectiveSpacing();
				}
				else if (r.ActualHeight != 0)
				{
					curh += r.ActualHeight;
					curh += r.ComputeEffectiveSpacing();
				}
			}

			if (Util.IsFinite(desired.Height))
			{
				totalH = Math.Min(desired.Height, maxSize.Height);
			}
			else if (stretch != Stretch.None && Util.IsFinite(height))
			{
				totalH = height;
			}
			else
			{
				totalH = curh;
			}

			totalH = Math.Max(totalH, Util.IsFinite(height) ? Math.Min(minh, height) : minh);
			totalH = Math.Max(totalH - fixedH, 0);
			// Rows follow the same rule: scaleY is at least 1, so proportional rows only grow.
			double scaleY = curh == 0 ? 1 : Math.Max(totalH / curh, 1);

			foreach (var row in panel.RowDefs)
			{
				var r = row.Value;
				if (Util.IsFinite(r.Height)) r.ActualHeight = r.Height;
				if (!Util.IsFinite(r.Height) && r.GetEffectiveSizing() != Sizing.None)
				{
					r.ActualHeight = r.ActualHeight * scaleY;
				}

				r.ActualY = union.Height;
				if (r.ActualHeight != 0)
				{
					union.Height += r.ActualHeight;
					union.Height += r.ComputeEffectiveSpacing();
				}
			}

			// TableRow and TableColumn panels cover the whole width or height of the table
			L = pans.Count;
			for (int i = 0; i < L; i++)
			{
				Panel rowCol = pans[i];
				double rcWidth = 0;
				double rcHeight = 0;
				if (rowCol.Type == PanelLayoutTableRow.Instance)
				{
					rcWidth = union.Width;
					rcHeight = panel.GetRowDefinition(rowCol.Row).ActualHeight;
				}
				else
				{
					rcWidth = panel.GetColumnDefinition(rowCol.Column).ActualWidth;
					rcHeight = union.Height;
				}

				rowCol.MeasuredBounds = new Rect(0, 0, rcWidth, rcHeight);
				rowCol.InvalidMeasure = false;
			}

			// Arrange reads this grid and does nothing while it is null.
			panel.InRowsCols = ge;
		}

		/// <summary>
		/// Arrange all of the GraphObjects in the <see cref="Panel"/> by calling <see cref="GraphObject.Arrange"/> on each one.
		/// </summary>
		/// <param name="panel">The subject <see cref="Panel"/>.</param>
		/// <param name="children">A list of <see cref="GraphObject"/> children of the <see cref="Panel"/>.</param>
		/// <param name="union">A total size computed by <see cref="Measure"/> for all of the children at their natural sizes.</param>
		/// <remarks>
		/// An Arrange functions for this layout honors <see cref="Panel.Padding"/> at the top and left of the panel.
		/// </remarks>
		public override void Arrange(Panel panel, IList<GraphObject> children, Rect union)
		{
			int L = children.Count;

			Margin pad = panel.Padding;
			double x = pad.Left;
			double y = pad.Top;

			var geBounds = panel.InRowsCols; // this grid stores all the elements opposed to iterating over the elements again
			if (geBounds == null) return; // not measured?

			double curx = 0;
			double cury = 0;

			int bRows = geBounds.GetLength(0);
			int bCols = geBounds.GetLength(1);

			var rowDefs = panel.RowDefs;
			var colDefs = panel.ColDefs;

			double rowsH = 0;
			double colsW = 0;

			// to correctly calculate the gutter and actual offset, we need to start measuring
			// the offset of the first actual element in the row
			var TopIndex = Math.Min(panel.TopIndex, bRows - 1);
			if (rowDefs.Count > 0) {
				// Find the first row at or after TopIndex with nonzero height. rowsH shifts
				// positions so that this row starts at the top padding, which gives earlier rows
				// negative positions.
				for (; TopIndex < bRows; ++TopIndex) {
					RowDefinition row;
					rowDefs.TryGetValue(TopIndex, out row);
					if (row != null && row.ActualHeight != 0) break;
				}
				TopIndex = Math.Max(Math.Min(TopIndex, bRows - 1), 0);
				rowsH = -rowDefs[TopIndex].ActualY;
			}

			var LeftIndex = Math.Min(panel.LeftIndex, bCols - 1);
			if (colDefs.Count > 0) {
				for (; LeftIndex < bCols; ++LeftIndex) {
					ColumnDefinition col;
					colDefs.TryGetValue(LeftIndex, out col);
					if (col != null && col.ActualWidth != 0) break;
				}

				LeftIndex = Math.Max(Math.Min(LeftIndex, bCols - 1), 0);
				colsW = -colDefs[LeftIndex].ActualX;
			}

			// determine the first defined row and column to be used for gutter calculations
			var r = 0;
			var c = 0;
			// r and c are the first indexes with a definition and serve as the lower bound of the
			// index passed for spacing.
			for (; r < bRows; r++) {
				rowDefs.TryGetValue(r, out var gm);
				if (gm != null) {
					break;
				}
			}
			for (; c < bCols; c++) {
				colDefs.TryGetValue(c, out var gm);
				if (gm != null) {
					break;
				}
			}

			var part = panel.Part;
			var rowDef = panel.GetRowDefinition(r); // set initial values if not RowTable or ColumnTable present
			var colDef = panel.GetColumnDefinition(c);
			// TableRow/TableColumn panels are placed before the cells at their measured size: a
			// row panel at the left padding, a column panel at the top padding.
			foreach (var ge in children) {
				var mGe = ge as Panel;
				if (mGe != null && ge.Visible && mGe.IsTableRowCol()) {
					if (mGe.Type == PanelLayoutTableRow.Instance) {
						rowDef = panel.GetRowDefinition(mGe.Row);
						colDef = panel.GetColumnDefinition(c);
					} else {
						rowDef = panel.GetRowDefinition(r);
						colDef = panel.GetColumnDefinition(mGe.Column);
					}

					cury = rowDef.ActualY + rowsH + y; // map from location to GraphObject coordinates and add the padding
					if (rowDef.ActualHeight != 0) {
						cury += rowDef.ComputeEffectiveSpacing(Math.Max(r, TopIndex));
					}

					curx = colDef.ActualX + colsW + x;
					if (colDef.ActualWidth != 0) {
						curx += colDef.ComputeEffectiveSpacing(Math.Max(c, LeftIndex));
					}

					var bounds = ge.MeasuredBounds;

					// the transform is invalidated before the bounds are set directly,
					// so that the location gets recomputed from the new bounds
					ge._InvalidateTransform();
					var old = ge.ActualBounds; // used for comparing old bounds to new for group calculations

					ge.ActualBounds = new Rect((mGe.Type == PanelLayoutTableRow.Instance ? x : curx), mGe.Type == PanelLayoutTableColumn.Instance ? y : cury, (bounds.Width), (bounds.Height)); // setting bounds, which may change location, i.e. position
					ge.InvalidArrange = false;

					// invalidate the group grandparent of the TableRow/TableColumn, as individual
					// bounds do not trigger group bounds to update
					if (old.EqualsApproxClose(ge.ActualBounds) == false && part != null) {
						part.InvalidateContainingGroup();
						ge._NotifyPorts(part);
					}
				}
			}

			var recsize = Size.ZeroSize;
			for (var p = 0; p < bRows; p++) {
				RowDefinition newRow = null;

				for (var q = 0; q < bCols; q++) {
					if (geBounds[p, q] == null) continue;

					// row and col def initialization
					if (newRow == null) {
						newRow = panel.GetRowDefinition(p);

						cury = newRow.ActualY + rowsH + y;
						if (newRow.ActualHeight != 0) {
							cury += newRow.ComputeEffectiveSpacing(Math.Max(r, TopIndex));
						}

					}

					var newColumn = panel.GetColumnDefinition(q);

					// account spacing from rows and columns that have actual size
					curx = newColumn.ActualX + colsW + x;
					if (newColumn.ActualWidth != 0) {
						curx += newColumn.ComputeEffectiveSpacing(Math.Max(c, LeftIndex));
					}

					var ary = geBounds[p, q];
					var count = ary.Count;
					for (var i = 0; i < count; i++) {
						GraphObject ge = ary[i];
						var newBounds = ge.MeasuredBounds;
						recsize = Size.ZeroSize;
						// spanned rows and columns need to calculate their spanned row/columns
						// over each cell to determine the rectangular range of cells they take up
						for (var k = 1; k < ge.RowSpan; k++) {
							var r1 = p + k;
							if (r1 >= panel.RowCount) break;

							var spannedRowDef = panel.GetRowDefinition(r1);
							// do not measure rows that are empty
							if (spannedRowDef.ActualHeight != 0) {
								recsize.Height += spannedRowDef.TotalHeight; // this value has already aggregated spacing information
							}
						}

						for (var k = 1; k < ge.ColumnSpan; k++) {

							var c1 = q + k;
							if (c1 >= panel.ColumnCount) break;

							var spannedColDef = panel.GetColumnDefinition(c1);
							// do not measure columns that are empty
							if (spannedColDef.ActualWidth != 0) {
								recsize.Width += spannedColDef.TotalWidth;
							}
						}

						var dw = newColumn.ActualWidth + recsize.Width;
						var dh = newRow.ActualHeight + recsize.Height;
						var testcurx = curx;
						var testcury = cury;
						var width1 = dw;
						var height1 = dh;
						// width1/height1 trim the cell to what lies inside union and serve as the
						// clip area, while dw/dh keep the full cell.
						if (curx + dw > union.Width) {
							width1 = Math.Max(union.Width - curx, 0);
						}
						if (cury + dh > union.Height) {
							height1 = Math.Max(union.Height - cury, 0);
						}

						var align = ge.Alignment;

						var alignX = 0.0;
						var alignY = 0.0;
						var offx = 0.0;
						var offy = 0.0;
						// prefer GraphObject alignment
						// then fallback to table
						if (align.IsDefault()) {
							align = panel.DefaultAlignment;
							if (!align.IsSpot()) {
								align = Spot.Center;
							}

							alignX = align.X;
							alignY = align.Y;
							offx = align.OffsetX;
							offy = align.OffsetY;

							// prefer alignment on the individual columns and rows
							Spot colAlign = newColumn.Alignment;
							Spot rowAlign = newRow.Alignment;
							if (colAlign.IsSpot()) {

								alignX = colAlign.X;
								offx = colAlign.OffsetX;
							}
							if (rowAlign.IsSpot()) {
								alignY = rowAlign.Y;
								offy = rowAlign.OffsetY;
							}
						} else {
							alignX = align.X;
							alignY = align.Y;
							offx = align.OffsetX;
							offy = align.OffsetY;
						}

						// A NaN fraction on either axis resets both axes to center with no offset.
						if (Double.IsNaN(alignX) || Double.IsNaN(alignY)) {
							alignX = 0.5;
							alignY = 0.5;
							offx = 0;
							offy = 0;
						}

						var width2 = newBounds.Width;
						var height2 = newBounds.Height;

						var margin = ge.Margin;
						var width3 = margin.Left + margin.Right;
						var height3 = margin.Top + margin.Bottom;

						var stretch = ge.GetEffectiveTableStretch(newRow, newColumn, false);
						// Stretching applies only on an axis without DesiredSize, and it fills the
						// cell minus margins.
						if (Double.IsNaN(ge.DesiredSize.Width)) {
							if (stretch == Stretch.Fill || stretch == Stretch.Horizontal) {
								width2 = Math.Max(dw - width3, 0);
							}
						}

						if (Double.IsNaN(ge.DesiredSize.Height)) {
							if (stretch == Stretch.Fill || stretch == Stretch.Vertical) {
								height2 = Math.Max(dh - height3, 0);
							}
						}

						var dmax = ge.MaxSize;
						var dmin = ge.MinSize;

						width2 = Math.Min(dmax.Width, width2);
						height2 = Math.Min(dmax.Height, height2);

						// MinSize is applied last, so it wins over MaxSize.
						width2 = Math.Max(dmin.Width, width2);
						height2 = Math.Max(dmin.Height, height2);

						var dw2 = width2 + width3;
						var dh2 = height2 + height3;

						// The position is the cell origin, plus (cell minus element with margins)
						// times the fraction, plus the offset and the leading margin. For example,
						// a cell 100 wide and an element 36 wide with 4 of margins at X 0.5 gives
						// 30 + offx + margin.Left.
						testcurx += dw * alignX - dw2 * alignX + offx + margin.Left;
						testcury += dh * alignY - dh2 * alignY + offy + margin.Top;

						if (ge.Visible) {
							// The fit test uses the measured size, not width2/height2. An element
							// that fits is arranged plainly; otherwise the trimmed cell is passed
							// as its clip rectangle.
							if (Rect.Contains(curx, cury, width1, height1, testcurx, testcury, newBounds.Width, newBounds.Height)) {
								ge.Arrange(testcurx, testcury, width2, height2);
							} else {
								ge.Arrange(testcurx, testcury, width2, height2, new Rect(curx, cury, width1, height1));
							}
						}
					}
				}
			}

			// Row and column panels get natural bounds of their arranged size at the origin.
			for (var i = 0; i < L; i++) {
				GraphObject ge = children[i];
				var mGe = ge as Panel;
				if (mGe != null && mGe.IsTableRowCol()) {
					Rect actual = ge.ActualBounds;
					ge._NaturalBounds = new Rect(0.0, 0.0, actual.Width, actual.Height);
				}
			}
		}
	}
}
