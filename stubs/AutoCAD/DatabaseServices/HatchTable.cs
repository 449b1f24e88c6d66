// Stands in for AutoCAD's .NET API (Hatch, Table, Viewport): hatch loops and table cells on plain data.
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.AutoCAD.Geometry;

namespace Autodesk.AutoCAD.DatabaseServices
{
    public enum HatchPatternType { UserDefined = 0, PreDefined = 1, CustomDefined = 2 }

    public enum HatchStyle { Normal = 0, Outer = 1, Ignore = 2 }

    [Flags]
    public enum HatchLoopTypes { Default = 0, External = 1, Polyline = 2, Derived = 4, Textbox = 8, Outermost = 16, NotClosed = 32 }

    public class Hatch : Entity
    {
        private List<HatchLoopTypes> loopTypes = new List<HatchLoopTypes>();
        private List<Point2d[]> loops = new List<Point2d[]>();

        public string PatternName { get; private set; } = "";
        public HatchPatternType PatternType { get; private set; }
        public HatchStyle HatchStyle { get; set; }
        public bool Associative { get; set; }
        public Vector3d Normal { get; set; } = Vector3d.ZAxis;
        public double Elevation { get; set; }
        public int NumberOfLoops => loops.Count;

        public void SetHatchPattern(HatchPatternType patType, string patName)
        {
            PatternType = patType;
            PatternName = patName;
        }

        /// <summary>The curves must make one closed boundary (a closed polyline, or curves meeting end to end); else it throws.</summary>
        public void AppendLoop(HatchLoopTypes loopType, ObjectIdCollection dbObjectIds)
        {
            var chain = new Polyline();
            try
            {
                chain.JoinEntities(dbObjectIds.Select(id => (Entity)id.Object).ToArray());
            }
            catch (Runtime.Exception)
            {
                // Nothing to chain: not a curve, or a closed polyline (taken whole below).
            }
            if (chain.NumberOfVertices == 0 && dbObjectIds.Count == 1 && dbObjectIds[0].Object is Polyline closed && closed.Closed)
                chain = closed;
            int n = chain.NumberOfVertices;
            if (!(chain.Closed ? n > 2 : n > 3 && chain.GetPoint2dAt(0).IsEqualTo(chain.GetPoint2dAt(n - 1))))
                throw new Runtime.Exception("eInvalidInput");
            loopTypes.Add(loopType);
            loops.Add(Enumerable.Range(0, n).Select(chain.GetPoint2dAt).ToArray());
            Elevation = chain.Elevation;
        }

        /// <summary>Nothing to draw here: the loops are the hatch.</summary>
        public void EvaluateHatch(bool underEstimateNumLines) { }

        public override Extents3d GeometricExtents => Box(loops.SelectMany(l => l).Select(p => new Point3d(p.X, p.Y, Elevation)));
    }

    /// <summary>
    /// This stub has no members of its own, unlike AutoCAD's Viewport, which exposes the view
    /// center, the custom scale and the layers frozen in it.
    /// </summary>
    public class Viewport : Entity { }

    /// <summary>A grid of cells; its position is the top-left corner, rows run downwards.</summary>
    public class Table : Entity
    {
        internal List<double> heights = new List<double>(), widths = new List<double>();
        internal List<string> texts = new List<string>();
        internal List<ObjectId> blocks = new List<ObjectId>();
        internal List<bool> autoScale = new List<bool>();
        internal List<(int Cell, ObjectId Definition, string Value)> attributeValues = new List<(int, ObjectId, string)>();

        public Point3d Position { get; set; }
        public RowsCollection Rows => new RowsCollection { table = this };
        public ColumnsCollection Columns => new ColumnsCollection { table = this };
        public CellRange Cells => new CellRange { table = this };

        /// <summary>An empty grid, rows 10 high and columns 60 wide until set otherwise.</summary>
        public void SetSize(int rows, int columns)
        {
            heights = Enumerable.Repeat(10.0, rows).ToList();
            widths = Enumerable.Repeat(60.0, columns).ToList();
            texts = Enumerable.Repeat("", rows * columns).ToList();
            blocks = Enumerable.Repeat(ObjectId.Null, rows * columns).ToList();
            autoScale = Enumerable.Repeat(false, rows * columns).ToList();
            attributeValues.Clear();
        }

        /// <summary>Sizes and contents are kept as set: the layout is always current.</summary>
        public void GenerateLayout() { }

        public override Extents3d GeometricExtents => Box(new[] { Position - new Vector3d(0, heights.Sum(), 0), Position + new Vector3d(widths.Sum(), 0, 0) });
    }

    public class Row
    {
        internal Table table;
        internal int index;
        public double Height { get => table.heights[index]; set => table.heights[index] = value; }
    }

    public class Column
    {
        internal Table table;
        internal int index;
        public double Width { get => table.widths[index]; set => table.widths[index] = value; }
    }

    public class RowsCollection
    {
        internal Table table;
        public int Count => table.heights.Count;
        public Row this[int index] => new Row { table = table, index = index < Count ? index : throw new ArgumentOutOfRangeException(nameof(index)) };
    }

    public class ColumnsCollection
    {
        internal Table table;
        public int Count => table.widths.Count;
        public Column this[int index] => new Column { table = table, index = index < Count ? index : throw new ArgumentOutOfRangeException(nameof(index)) };
    }

    public class CellRange
    {
        internal Table table;
        public Cell this[int row, int column] => row < table.heights.Count && column < table.widths.Count
            ? new Cell { table = table, index = row * table.widths.Count + column } : throw new ArgumentOutOfRangeException(nameof(row));
    }

    public class Cell
    {
        internal Table table;
        internal int index;
        public string TextString { get => table.texts[index]; set => table.texts[index] = value ?? ""; }
        /// <summary>The block definition the cell shows; ObjectId.Null when none.</summary>
        public ObjectId BlockTableRecordId { get => table.blocks[index]; set => table.blocks[index] = value; }
        public CellContentsCollection Contents => new CellContentsCollection { table = table, index = index };
    }

    public class CellContentsCollection
    {
        internal Table table;
        internal int index;
        /// <summary>
        /// A cell always has exactly one content in this stub, unlike AutoCAD, where a cell can
        /// hold several contents added through this collection.
        /// </summary>
        public int Count => 1;
        public CellContent this[int contentIndex] => contentIndex == 0 ? new CellContent { table = table, index = index } : throw new ArgumentOutOfRangeException(nameof(contentIndex));
    }

    public class CellContent
    {
        internal Table table;
        internal int index;
        public bool IsAutoScale { get => table.autoScale[index]; set => table.autoScale[index] = value; }

        /// <summary>The text shown for an attribute (named by its definition's id) of the cell's block.</summary>
        public void SetBlockAttributeValue(ObjectId attdefId, string value)
        {
            table.attributeValues.RemoveAll(a => a.Cell == index && a.Definition == attdefId);
            table.attributeValues.Add((index, attdefId, value));
        }
    }
}
