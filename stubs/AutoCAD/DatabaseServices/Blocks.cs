// Stands in for AutoCAD's .NET API (DBText, attributes, BlockReference): texts and block references on plain data.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Autodesk.AutoCAD.Geometry;

namespace Autodesk.AutoCAD.DatabaseServices
{
    public enum TextHorizontalMode { TextLeft = 0, TextCenter = 1, TextRight = 2, TextAlign = 3, TextMid = 4, TextFit = 5 }

    public enum TextVerticalMode { TextBase = 0, TextBottom = 1, TextVerticalMid = 2, TextTop = 3 }

    public class DBText : Entity
    {
        public Point3d Position { get; set; }
        public Point3d AlignmentPoint { get; set; }
        public string TextString { get; set; } = "";
        public double Height { get; set; }
        public double Rotation { get; set; }
        public ObjectId TextStyleId { get; set; }
        public string TextStyleName => (TextStyleId.Object as TextStyleTableRecord)?.Name ?? "";
        public TextHorizontalMode HorizontalMode { get; set; }
        public TextVerticalMode VerticalMode { get; set; }
        public Vector3d Normal { get; set; } = Vector3d.ZAxis;

        public override void SetDatabaseDefaults(Database database)
        {
            base.SetDatabaseDefaults(database);
            TextStyleId = database.Textstyle;
        }

        /// <summary>Without fonts the box is estimated: each character as wide as the height. Empty text has none.</summary>
        public override Extents3d GeometricExtents
        {
            get
            {
                if (TextString.Length == 0)
                    throw new Runtime.Exception("eInvalidExtents");
                double w = Height * TextString.Length, h = Height;
                // Aligned text hangs from its alignment point: centred, right-aligned, middle or top.
                bool left = HorizontalMode == TextHorizontalMode.TextLeft, aligned = !left || VerticalMode != TextVerticalMode.TextBase;
                // Align and Fit text are centred on the alignment point here with the estimated
                // width, unlike AutoCAD, which stretches them between the position and the
                // alignment point. Mid with a baseline vertical mode keeps its baseline at the
                // point here, where AutoCAD centres the text vertically on it.
                double x = left ? 0 : HorizontalMode == TextHorizontalMode.TextRight ? -w : -w / 2;
                double y = VerticalMode == TextVerticalMode.TextTop ? -h : VerticalMode == TextVerticalMode.TextVerticalMid ? -h / 2 : 0;
                Matrix3d place = Matrix3d.Displacement((aligned ? AlignmentPoint : Position).GetAsVector()) * Matrix3d.Rotation(Rotation, Normal, Point3d.Origin);
                return Box(new[] { new Point3d(x, y, 0), new Point3d(x + w, y + h, 0), new Point3d(x, y + h, 0), new Point3d(x + w, y, 0) }.Select(p => p.TransformBy(place)));
            }
        }

        public override void TransformBy(Matrix3d transform)
        {
            Vector3d up = Vector3d.YAxis.RotateBy(Rotation, Normal).TransformBy(transform);
            Position = Position.TransformBy(transform);
            AlignmentPoint = AlignmentPoint.TransformBy(transform);
            Rotation += RotationAndScale(transform).Angle;
            Height *= up.Length;
            Normal = Normal.TransformBy(transform).GetNormal();
        }
    }

    public class AttributeDefinition : DBText
    {
        public string Tag { get; set; } = "";
        public bool Constant { get; set; }
    }

    public class AttributeReference : DBText
    {
        public string Tag { get; set; } = "";

        /// <summary>Takes the definition's tag, text, style and placement, carried through the block's transform.</summary>
        public void SetAttributeFromBlock(AttributeDefinition attributeDefinition, Matrix3d blockTransform)
        {
            foreach (var field in Fields(typeof(DBText)).Where(f => f.DeclaringType != typeof(DBObject)))
                field.SetValue(this, field.GetValue(attributeDefinition));
            Tag = attributeDefinition.Tag;
            TransformBy(blockTransform);
        }

        /// <summary>Position and alignment point already move together here; nothing is left to adjust.</summary>
        public void AdjustAlignment(Database database) { }
    }

    public class BlockReference : Entity
    {
        internal List<ObjectId> attributes = new List<ObjectId>();

        public BlockReference(Point3d position, ObjectId blockTableRecord)
        {
            Position = position;
            BlockTableRecord = blockTableRecord;
        }

        public Point3d Position { get; set; }
        public double Rotation { get; set; }
        public Scale3d ScaleFactors { get; set; } = new Scale3d(1);
        public Vector3d Normal { get; set; } = Vector3d.ZAxis;
        /// <summary>The id of the block definition.</summary>
        public ObjectId BlockTableRecord { get; set; }
        private DatabaseServices.BlockTableRecord Definition => BlockTableRecord.Object as DatabaseServices.BlockTableRecord;
        public string Name => Definition?.Name ?? "";
        public AttributeCollection AttributeCollection => new AttributeCollection(this);

        /// <summary>Definition coordinates to drawing coordinates: base point to origin, scale, rotate about the normal, move to the position.</summary>
        public Matrix3d BlockTransform =>
            Matrix3d.Displacement(Position.GetAsVector()) * Matrix3d.Rotation(Rotation, Normal, Point3d.Origin) *
            Matrix3d.Scale(ScaleFactors.X, ScaleFactors.Y, ScaleFactors.Z) * Matrix3d.Displacement(-(Definition?.Origin ?? Point3d.Origin).GetAsVector());

        /// <summary>The definition's entities (constant attributes drawn, the others not) through the block transform, with the attributes; parts without extents don't count.</summary>
        public override Extents3d GeometricExtents
        {
            get
            {
                Matrix3d transform = BlockTransform;
                return Box(Definition.Select(id => id.Object).OfType<Entity>().Where(e => !(e is AttributeDefinition a) || a.Constant)
                    .Select(e => e.Bounds).Where(box => box.HasValue).Select(box => { Extents3d b = box.Value; b.TransformBy(transform); return b; })
                    .Concat(attributes.Select(id => ((Entity)id.Object).Bounds).Where(box => box.HasValue).Select(box => box.Value))
                    .SelectMany(box => new[] { box.MinPoint, box.MaxPoint }));
            }
        }

        /// <summary>Copies of the definition's entities placed through the block transform; they belong to no database.</summary>
        public void Explode(DBObjectCollection entitySet)
        {
            Matrix3d transform = BlockTransform;
            foreach (ObjectId id in Definition)
            {
                var copy = (Entity)id.Object.CloneDetached();
                copy.TransformBy(transform);
                entitySet.Add(copy);
            }
        }

        public override void TransformBy(Matrix3d transform)
        {
            (double angle, double scale) = RotationAndScale(transform);
            Position = Position.TransformBy(transform);
            Rotation += angle;
            ScaleFactors = ScaleFactors * scale;
            foreach (ObjectId id in attributes)
                ((Entity)id.Object).TransformBy(transform);
        }

        /// <summary>The attributes go with the reference.</summary>
        public override void Erase(bool erasing)
        {
            base.Erase(erasing);
            foreach (ObjectId id in attributes)
                id.Object.Erase(erasing);
        }

        internal override DBObject CloneDetached()
        {
            var copy = (BlockReference)base.CloneDetached();
            copy.attributes.Clear();
            return copy;
        }
    }

    public class AttributeCollection : IEnumerable<ObjectId>
    {
        private readonly BlockReference owner;

        internal AttributeCollection(BlockReference owner) { this.owner = owner; }

        public int Count => owner.attributes.Count;
        public ObjectId this[int index] => owner.attributes[index];

        /// <summary>The reference must be in a database; the attribute joins it there.</summary>
        public ObjectId AppendAttribute(AttributeReference attribute)
        {
            ObjectId id = owner.Database.Add(attribute, owner.ObjectId);
            owner.attributes.Add(id);
            return id;
        }

        public IEnumerator<ObjectId> GetEnumerator() => owner.attributes.ToList().GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }
}
