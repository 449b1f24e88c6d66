// Stands in for AutoCAD's .NET API (the drawing reader behind Database.ReadDwgFile): the ASCII DXF subset below.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;

namespace Autodesk.AutoCAD.Dxf
{
    /// <summary>
    /// HEADER $INSUNITS (absent: Undefined); TABLES LAYER/LTYPE/STYLE names; BLOCKS; ENTITIES LINE, LWPOLYLINE (bulges
    /// read as chords), TEXT, ATTDEF, INSERT with ATTRIB/SEQEND; groups 5, 8, 6, 67 and extension dictionaries
    /// (102/360); OBJECTS DICTIONARY and XRECORD. Anything else is skipped. The file's handles are kept.
    /// </summary>
    internal sealed class DxfReader
    {
        private readonly Database db;
        private readonly List<(DBObject Owner, long Handle)> extensionDictionaries = new List<(DBObject, long)>();
        private readonly List<(DBDictionary Dictionary, string Key, long Handle)> entries = new List<(DBDictionary, string, long)>();
        private readonly List<(BlockReference Reference, string Name)> references = new List<(BlockReference, string)>();

        private DxfReader(Database db) { this.db = db; }

        public static void Read(Database db, string path)
        {
            // Only ASCII DXF is read here. AutoCAD also accepts binary DXF, which this stub does
            // not support.
            string[] lines = File.ReadAllLines(path);
            // Records: a group 0 with the groups that follow it.
            var records = new List<List<(int Code, string Value)>>();
            for (int i = 0; i + 1 < lines.Length; i += 2)
            {
                if (!int.TryParse(lines[i].Trim(), out int code))
                    throw new Runtime.Exception("eBadDxfFile");
                if (code == 0 || records.Count == 0)
                    records.Add(new List<(int, string)>());
                records.Last().Add((code, lines[i + 1].Trim()));
            }
            db.ReserveHandles(new HashSet<long>(records.SelectMany(r => r).Where(p => p.Code == 5).Select(p => Hex(p.Value))));
            db.Insunits = UnitsValue.Undefined;
            new DxfReader(db).Read(records);
        }

        private void Read(List<List<(int Code, string Value)>> records)
        {
            string section = null;
            BlockTableRecord block = null;
            BlockReference attributesOwner = null;
            foreach (var record in records)
            {
                string type = record[0].Value;
                if (type == "SECTION")
                {
                    section = Value(record, 2);
                    int units = record.FindIndex(p => p.Code == 9 && p.Value == "$INSUNITS") + 1;
                    if (units > 0 && units < record.Count)
                        db.Insunits = (UnitsValue)Int(record[units].Value);
                }
                else if (type == "BLOCK")
                {
                    block = db.Block(Ensure(db.BlockTableId, Value(record, 2), () => new BlockTableRecord()).Name);
                    block.Origin = Point(record, 10);
                }
                else if (type == "ENDBLK")
                    block = null;
                else if (type == "SEQEND")
                    attributesOwner = null;
                else if (section == "TABLES" && (type == "LAYER" || type == "LTYPE" || type == "STYLE") && Value(record, 2) != null)
                    Ensure(type == "LAYER" ? db.LayerTableId : type == "LTYPE" ? db.LinetypeTableId : db.TextStyleTableId, Value(record, 2),
                        () => type == "LAYER" ? new LayerTableRecord() : type == "LTYPE" ? new LinetypeTableRecord() : (SymbolTableRecord)new TextStyleTableRecord());
                else if (section == "OBJECTS")
                    ReadObject(type, record);
                else if ((section == "ENTITIES" || section == "BLOCKS") && ReadEntity(type, record) is Entity entity)
                {
                    if (entity is AttributeReference attribute)
                        attributesOwner?.AttributeCollection.AppendAttribute(attribute);
                    else
                    {
                        (block ?? db.Block(Value(record, 67) == "1" ? BlockTableRecord.PaperSpace : BlockTableRecord.ModelSpace)).AppendEntity(entity);
                        attributesOwner = Value(record, 66) == "1" ? entity as BlockReference : null;
                    }
                }
            }
            foreach (var (reference, name) in references)
                reference.BlockTableRecord = Ensure(db.BlockTableId, name, () => new BlockTableRecord()).ObjectId;
            foreach (var (owner, handle) in extensionDictionaries)
            {
                if (db.GetObjectId(false, new Handle(handle), 0).Object is DBDictionary dictionary)
                {
                    owner.ExtensionDictionary = dictionary.ObjectId;
                    dictionary.OwnerId = owner.ObjectId;
                }
            }
            foreach (var (dictionary, key, handle) in entries)
            {
                ObjectId id = db.GetObjectId(false, new Handle(handle), 0);
                if (!id.IsNull)
                    dictionary.SetAt(key, id.Object);
            }
        }

        private SymbolTableRecord Ensure(ObjectId tableId, string name, Func<SymbolTableRecord> create)
        {
            SymbolTable table = db.Table(tableId);
            if (!table.Has(name))
            {
                // Table records made here carry only their name. The color, linetype and flag
                // groups of LAYER, LTYPE and STYLE entries are not read in this stub, whereas
                // AutoCAD takes them from the TABLES section.
                SymbolTableRecord record = create();
                record.Name = name;
                table.Add(record);
            }
            return (SymbolTableRecord)table[name].Object;
        }

        private void ReadObject(string type, List<(int Code, string Value)> record)
        {
            DBObject obj;
            if (type == "DICTIONARY")
            {
                var dictionary = new DBDictionary();
                for (int i = 1; i + 1 < record.Count; i++)
                    if (record[i].Code == 3 && (record[i + 1].Code == 350 || record[i + 1].Code == 360))
                        entries.Add((dictionary, record[i].Value, Hex(record[i + 1].Value)));
                obj = dictionary;
            }
            else if (type == "XRECORD")
            {
                // The data groups, after the bookkeeping ones (handle, subclass, owner, reactors, cloning flag).
                var values = new List<TypedValue>();
                bool reactors = false;
                foreach (var (code, value) in record.Skip(1))
                {
                    if (code == 102)
                        reactors = value.StartsWith("{");
                    else if (!reactors && code != 5 && code != 100 && code != 330 && code != 360 && (code != 280 || values.Count > 0))
                        values.Add(new TypedValue(code, Typed(code, value)));
                }
                obj = new Xrecord { Data = new ResultBuffer(values.ToArray()) };
            }
            else
                return;
            obj.handle = Hex(Value(record, 5) ?? "0");
            db.Add(obj, ObjectId.Null);
        }

        /// <summary>The value of a group as AutoCAD types it: real, short, int, bool, else text.</summary>
        private static object Typed(int code, string value)
        {
            bool In(int from, int to) => code >= from && code <= to;
            if (In(10, 59) || In(110, 149) || In(210, 239) || In(1010, 1059))
                return Double(value);
            if (In(60, 79) || In(170, 179) || In(270, 289) || In(1060, 1070))
                return (short)Int(value);
            return In(90, 99) || code == 1071 ? Int(value) : In(290, 299) ? value != "0" : (object)value;
        }

        private Entity ReadEntity(string type, List<(int Code, string Value)> record)
        {
            Entity entity = type == "LINE" ? new Line() : type == "LWPOLYLINE" ? new Polyline() : type == "TEXT" ? new DBText()
                : type == "ATTDEF" ? new AttributeDefinition() : type == "ATTRIB" ? new AttributeReference()
                : type == "INSERT" ? new BlockReference(Point3d.Origin, ObjectId.Null) : (Entity)null;
            // Any other entity type, such as CIRCLE, ARC or HATCH, is dropped in this stub,
            // whereas AutoCAD reads those too.
            if (entity == null)
                return null;
            var polyline = entity as Polyline;
            double width = 0;
            bool xdictionary = false;
            // Only the groups tested below are taken from the entity. Color (62), lineweight (370)
            // and extended data (1001 onward) are ignored here, while AutoCAD keeps them on the
            // entity.
            foreach (var (code, value) in record.Skip(1))
            {
                if (code == 5)
                    entity.handle = Hex(value);
                else if (code == 8)
                    entity.Layer = value;
                else if (code == 6)
                    entity.Linetype = value;
                else if (code == 102)
                    xdictionary = value == "{ACAD_XDICTIONARY";
                else if (code == 360 && xdictionary)
                    extensionDictionaries.Add((entity, Hex(value)));
                else if (polyline != null && code == 43)
                    width = Double(value);
                else if (polyline != null && code == 10)
                    polyline.AddVertexAt(polyline.NumberOfVertices, new Point2d(Double(value), 0), 0, width, width);
                else if (polyline != null && (code == 20 || code == 40 || code == 41) && polyline.NumberOfVertices > 0)
                {
                    int last = polyline.NumberOfVertices - 1;
                    if (code == 20)
                        polyline.SetPointAt(last, new Point2d(polyline.GetPoint2dAt(last).X, Double(value)));
                    else if (code == 40)
                        polyline.SetStartWidthAt(last, Double(value));
                    else
                        polyline.SetEndWidthAt(last, Double(value));
                }
            }
            Ensure(db.LayerTableId, entity.Layer, () => new LayerTableRecord());
            Ensure(db.LinetypeTableId, entity.Linetype, () => new LinetypeTableRecord());
            Vector3d normal = Point(record, 210, 1).GetAsVector();
            int flags = Int(Value(record, 70) ?? "0");
            switch (entity)
            {
                case Line line:
                    line.StartPoint = Point(record, 10);
                    line.EndPoint = Point(record, 11);
                    break;
                // Group 42 is never read and every vertex gets bulge 0, so arc segments come out
                // as straight chords. AutoCAD keeps the bulge values of a lightweight polyline.
                case Polyline _:
                    polyline.Closed = (flags & 1) != 0;
                    polyline.Plinegen = (flags & 128) != 0;
                    polyline.Elevation = Double(Value(record, 38) ?? "0");
                    polyline.Normal = normal;
                    break;
                case DBText text:
                    text.Position = Point(record, 10);
                    text.AlignmentPoint = Value(record, 11) == null ? text.Position : Point(record, 11);
                    text.Height = Double(Value(record, 40) ?? "0");
                    text.Rotation = Double(Value(record, 50) ?? "0") * Math.PI / 180;
                    text.TextString = Value(record, 1) ?? "";
                    text.Normal = normal;
                    text.HorizontalMode = (TextHorizontalMode)Int(Value(record, 72) ?? "0");
                    text.VerticalMode = (TextVerticalMode)Int(Value(record, type == "TEXT" ? 73 : 74) ?? "0");
                    string style = Value(record, 7);
                    text.TextStyleId = style == null ? db.Textstyle : Ensure(db.TextStyleTableId, style, () => new TextStyleTableRecord()).ObjectId;
                    if (text is AttributeDefinition definition)
                    {
                        definition.Tag = Value(record, 2) ?? "";
                        definition.Constant = (flags & 2) != 0;
                    }
                    else if (text is AttributeReference attribute)
                        attribute.Tag = Value(record, 2) ?? "";
                    break;
                case BlockReference reference:
                    reference.Position = Point(record, 10);
                    reference.ScaleFactors = new Scale3d(Double(Value(record, 41) ?? "1"), Double(Value(record, 42) ?? "1"), Double(Value(record, 43) ?? "1"));
                    reference.Rotation = Double(Value(record, 50) ?? "0") * Math.PI / 180;
                    reference.Normal = normal;
                    references.Add((reference, Value(record, 2)));
                    break;
            }
            return entity;
        }

        private static string Value(List<(int Code, string Value)> record, int code) => record.Skip(1).Where(p => p.Code == code).Select(p => p.Value).FirstOrDefault();

        /// <summary>The point of groups code, code + 10, code + 20; a missing coordinate is 0 (or zDefault for Z).</summary>
        private static Point3d Point(List<(int Code, string Value)> record, int code, double zDefault = 0) =>
            new Point3d(Double(Value(record, code) ?? "0"), Double(Value(record, code + 10) ?? "0"), Double(Value(record, code + 20) ?? zDefault.ToString(CultureInfo.InvariantCulture)));

        private static double Double(string value) => double.Parse(value, NumberStyles.Float, CultureInfo.InvariantCulture);
        private static int Int(string value) => int.Parse(value, CultureInfo.InvariantCulture);
        private static long Hex(string value) => long.Parse(value, NumberStyles.HexNumber, CultureInfo.InvariantCulture);
    }
}
