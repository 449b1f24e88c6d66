// Stands in for AutoCAD's .NET API (Curve, Line, Polyline): straight-segment geometry on plain vertex data.
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.AutoCAD.Geometry;

namespace Autodesk.AutoCAD.DatabaseServices
{
    public abstract class Curve : Entity
    {
        public virtual Point3d StartPoint { get => throw new Runtime.Exception("eNotApplicable"); set => throw new Runtime.Exception("eNotApplicable"); }
        public virtual Point3d EndPoint { get => throw new Runtime.Exception("eNotApplicable"); set => throw new Runtime.Exception("eNotApplicable"); }
    }

    public class Line : Curve
    {
        private Point3d start, end;

        public Line() { }

        public Line(Point3d pointer1, Point3d pointer2)
        {
            start = pointer1;
            end = pointer2;
        }

        public override Point3d StartPoint { get => start; set => start = value; }
        public override Point3d EndPoint { get => end; set => end = value; }
        public override Extents3d GeometricExtents => Box(new[] { start, end });

        public override void TransformBy(Matrix3d transform)
        {
            start = start.TransformBy(transform);
            end = end.TransformBy(transform);
        }
    }

    /// <summary>
    /// A lightweight polyline. Segments are straight: bulges are kept as numbers but the geometry runs along the
    /// chords (the drawing reader reads bulges as chords too). Parameter i is vertex i.
    /// </summary>
    public class Polyline : Curve
    {
        private struct Vertex
        {
            public Point2d Point;
            public double Bulge, StartWidth, EndWidth;
        }

        private List<Vertex> vertices = new List<Vertex>();

        public Polyline() { }
        public Polyline(int vertices) { }

        public bool Closed { get; set; }
        public double Elevation { get; set; }
        public Vector3d Normal { get; set; } = Vector3d.ZAxis;
        public bool Plinegen { get; set; }
        public int NumberOfVertices => vertices.Count;
        private int Segments => vertices.Count < 2 ? 0 : Closed ? vertices.Count : vertices.Count - 1;

        public void AddVertexAt(int index, Point2d pt, double bulge, double startWidth, double endWidth) =>
            vertices.Insert(index, new Vertex { Point = pt, Bulge = bulge, StartWidth = startWidth, EndWidth = endWidth });

        public Point2d GetPoint2dAt(int index) => vertices[index].Point;
        public Point3d GetPoint3dAt(int index) => new Point3d(vertices[index].Point.X, vertices[index].Point.Y, Elevation);
        public double GetStartWidthAt(int index) => vertices[index].StartWidth;
        public double GetEndWidthAt(int index) => vertices[index].EndWidth;

        public void SetPointAt(int index, Point2d pt) => Change(index, v => { v.Point = pt; return v; });
        public void SetStartWidthAt(int index, double startWidth) => Change(index, v => { v.StartWidth = startWidth; return v; });
        public void SetEndWidthAt(int index, double endWidth) => Change(index, v => { v.EndWidth = endWidth; return v; });
        private void Change(int index, Func<Vertex, Vertex> change) => vertices[index] = change(vertices[index]);

        public override Point3d StartPoint => GetPoint3dAt(0);
        /// <summary>For a closed polyline, the end of the closing segment: the start point.</summary>
        public override Point3d EndPoint => Closed ? StartPoint : GetPoint3dAt(vertices.Count - 1);

        private Point3d SegmentStart(int i) => GetPoint3dAt(i);
        private Point3d SegmentEnd(int i) => GetPoint3dAt((i + 1) % vertices.Count);
        private double SegmentLength(int i) => SegmentStart(i).DistanceTo(SegmentEnd(i));

        public double Length => Enumerable.Range(0, Segments).Sum(SegmentLength);

        public double GetParameterAtDistance(double dist)
        {
            if (dist < -Tolerance.Global.EqualPoint || dist > Length + 1e-9 || Segments == 0)
                throw new Runtime.Exception("eInvalidInput");
            for (int i = 0; i < Segments; i++)
            {
                double length = SegmentLength(i);
                if (dist < length || i == Segments - 1)
                    return i + (length == 0 ? 0 : Math.Min(dist / length, 1));
                dist -= length;
            }
            return 0;
        }

        public Point3d GetPointAtDist(double value)
        {
            double parameter = GetParameterAtDistance(value);
            int i = Math.Min((int)parameter, Segments - 1);
            return SegmentStart(i) + (SegmentEnd(i) - SegmentStart(i)) * (parameter - i);
        }

        /// <summary>The derivative along the segment the parameter lies on (its chord vector); at a vertex, of the segment that starts there.</summary>
        public Vector3d GetFirstDerivative(double value)
        {
            if (Segments == 0 || value < 0 || value > Segments + 1e-9)
                throw new Runtime.Exception("eInvalidInput");
            int i = Math.Min((int)value, Segments - 1);
            return SegmentEnd(i) - SegmentStart(i);
        }

        /// <summary>
        /// One new polyline at the distance: positive to the right of the direction of travel, negative to the left.
        /// Corners are mitred; a closed polyline gives a closed one. Zero-length segments are dropped first.
        /// </summary>
        public DBObjectCollection GetOffsetCurves(double offsetDist)
        {
            var result = new DBObjectCollection();
            var kept = new List<Vertex>();
            foreach (Vertex v in vertices)
                if (kept.Count == 0 || kept[kept.Count - 1].Point.GetDistanceTo(v.Point) > Tolerance.Global.EqualPoint)
                    kept.Add(v);
            if (Closed && kept.Count > 2 && kept[0].Point.GetDistanceTo(kept[kept.Count - 1].Point) <= Tolerance.Global.EqualPoint)
                kept.RemoveAt(kept.Count - 1);
            int n = kept.Count;
            if (n < 2)
                return result;
            int segments = Closed ? n : n - 1;
            // Unit normals to the right of each segment.
            var right = new Vector3d[segments];
            for (int i = 0; i < segments; i++)
            {
                Point2d a = kept[i].Point, b = kept[(i + 1) % n].Point;
                right[i] = new Vector3d(b.Y - a.Y, a.X - b.X, 0).GetNormal();
            }
            var copy = (Polyline)CloneDetached();
            copy.vertices = new List<Vertex>();
            for (int i = 0; i < n; i++)
            {
                int before = i > 0 ? i - 1 : Closed ? segments - 1 : -1;
                int after = i < segments ? i : -1;
                Vector3d shift;
                if (before < 0)
                    shift = right[after];
                else if (after < 0)
                    shift = right[before];
                else
                {
                    // The mitre: where the two offset segments meet. A reversal has none; it keeps the first.
                    double cos = right[before].DotProduct(right[after]);
                    shift = cos < -1 + 1e-9 ? right[after] : (right[before] + right[after]) * (1 / (1 + cos));
                }
                Vertex v = kept[i];
                v.Point = new Point2d(v.Point.X + shift.X * offsetDist, v.Point.Y + shift.Y * offsetDist);
                v.Bulge = 0;
                copy.vertices.Add(v);
            }
            result.Add(copy);
            return result;
        }

        /// <summary>
        /// Joins polylines and lines whose end points meet this one's ends, reversing them as needed; when the chain's
        /// ends meet it becomes closed. Throws when none of them touches.
        /// </summary>
        public void JoinEntities(Entity[] entities)
        {
            var pending = entities.ToList();
            bool joined = false;
            for (bool progress = true; progress && !Closed;)
            {
                progress = false;
                foreach (Entity entity in pending.ToList())
                {
                    if (Closed || !Join(entity))
                        continue;
                    pending.Remove(entity);
                    progress = joined = true;
                }
            }
            if (!joined)
                throw new Runtime.Exception("eInvalidInput");
        }

        private bool Join(Entity entity)
        {
            List<Vertex> other;
            if (entity is Polyline polyline && !polyline.Closed)
                other = new List<Vertex>(polyline.vertices);
            else if (entity is Line line)
                other = new List<Vertex> { new Vertex { Point = line.StartPoint.To2d() }, new Vertex { Point = line.EndPoint.To2d() } };
            else
                return false;
            bool Meets(Point2d a, Point2d b) => a.GetDistanceTo(b) <= Tolerance.Global.EqualPoint;
            Point2d start = vertices.FirstOrDefault().Point, end = vertices.LastOrDefault().Point;
            if (other.Count < 2)
                return false;
            if (vertices.Count > 0 && (Meets(end, other[other.Count - 1].Point) || Meets(start, other[0].Point)))
                other = Reversed(other);
            if (vertices.Count == 0)
                vertices.AddRange(other);
            else if (Meets(end, other[0].Point))
            {
                // The last vertex takes the joined part's first segment data.
                Vertex first = other[0];
                first.Point = end;
                vertices[vertices.Count - 1] = first;
                vertices.AddRange(other.Skip(1));
            }
            else if (Meets(start, other[other.Count - 1].Point))
                vertices.InsertRange(0, other.Take(other.Count - 1));
            else
                return false;
            if (vertices.Count > 2 && Meets(vertices[0].Point, vertices[vertices.Count - 1].Point))
            {
                vertices.RemoveAt(vertices.Count - 1);
                Closed = true;
            }
            return true;
        }

        /// <summary>The same path run backwards: each segment's widths swap and its bulge changes sign.</summary>
        private static List<Vertex> Reversed(List<Vertex> list)
        {
            var result = new List<Vertex>();
            for (int k = list.Count - 1; k >= 0; k--)
            {
                var v = new Vertex { Point = list[k].Point };
                if (k > 0)
                {
                    v.Bulge = -list[k - 1].Bulge;
                    v.StartWidth = list[k - 1].EndWidth;
                    v.EndWidth = list[k - 1].StartWidth;
                }
                result.Add(v);
            }
            return result;
        }

        public override Extents3d GeometricExtents => Box(Enumerable.Range(0, vertices.Count).Select(GetPoint3dAt));

        public override void TransformBy(Matrix3d transform)
        {
            double scale = RotationAndScale(transform).Scale;
            double elevation = vertices.Count > 0 ? GetPoint3dAt(0).TransformBy(transform).Z : Elevation;
            for (int i = 0; i < vertices.Count; i++)
            {
                Point2d p = GetPoint3dAt(i).TransformBy(transform).To2d();
                Change(i, v => { v.Point = p; v.StartWidth *= scale; v.EndWidth *= scale; return v; });
            }
            Elevation = elevation;
            Normal = Normal.TransformBy(transform).GetNormal();
        }
    }
}
