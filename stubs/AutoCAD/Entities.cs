// Stand-in for the CAD host's entities (Autodesk.AutoCAD.DatabaseServices): each keeps its geometry
// and computes extents, transforms, intersections, explode and dimension measurement in memory.
// Not the host: only what TORLERO calls.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Autodesk.AutoCAD.Colors;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;
using Exception = Autodesk.AutoCAD.Runtime.Exception;

namespace Autodesk.AutoCAD.Geometry
{
    public struct Scale3d
    {
        public double X { get; }
        public double Y { get; }
        public double Z { get; }
        public Scale3d(double s) { X = Y = Z = s; }
        public Scale3d(double x, double y, double z) { X = x; Y = y; Z = z; }
        public override string ToString() => "(" + X + "," + Y + "," + Z + ")";
    }
}

namespace Autodesk.AutoCAD.DatabaseServices
{
    public enum LineWeight { ByLineWeightDefault = -3, ByBlock = -2, ByLayer = -1, LineWeight000 = 0, LineWeight013 = 13, LineWeight025 = 25, LineWeight030 = 30, LineWeight050 = 50 }
    public enum Intersect { OnBothOperands = 0, ExtendThis = 1, ExtendArgument = 2, ExtendBoth = 3 }
    public enum TextHorizontalMode { TextLeft = 0, TextCenter = 1, TextRight = 2, TextAlign = 3, TextMid = 4, TextFit = 5 }
    public enum TextVerticalMode { TextBase = 0, TextBottom = 1, TextVerticalMid = 2, TextTop = 3 }
    public enum AttachmentPoint { TopLeft = 1, TopCenter = 2, TopRight = 3, MiddleLeft = 4, MiddleCenter = 5, MiddleRight = 6, BottomLeft = 7, BottomCenter = 8, BottomRight = 9, BaseLeft = 10, BaseCenter = 11, BaseRight = 12 }
    public enum HatchPatternType { UserDefined = 0, PreDefined = 1, CustomDefined = 2 }
    [Flags] public enum HatchLoopTypes { Default = 0, External = 1, Polyline = 2, Derived = 4, Textbox = 8, Outermost = 16 }
    public enum HatchStyle { Normal = 0, Outer = 1, Ignore = 2 }

    public abstract class Entity : DBObject
    {
        static readonly Dictionary<Type, string> Dxf = new Dictionary<Type, string>
        {
            { typeof(Line), "LINE" }, { typeof(Polyline), "LWPOLYLINE" }, { typeof(Xline), "XLINE" },
            { typeof(Circle), "CIRCLE" }, { typeof(DBText), "TEXT" }, { typeof(MText), "MTEXT" },
            { typeof(Hatch), "HATCH" }, { typeof(DBPoint), "POINT" }, { typeof(BlockReference), "INSERT" },
            { typeof(AttributeReference), "ATTRIB" }, { typeof(Polyline3d), "POLYLINE" }, { typeof(PolylineVertex3d), "VERTEX" }, { typeof(AttributeDefinition), "ATTDEF" }, { typeof(RotatedDimension), "DIMENSION" },
            { typeof(BlockTableRecord), "BLOCK" }, { typeof(LayerTableRecord), "LAYER" }, { typeof(LinetypeTableRecord), "LTYPE" },
            { typeof(TextStyleTableRecord), "STYLE" }, { typeof(DimStyleTableRecord), "DIMSTYLE" },
        };
        static Entity() { RXClass.DxfNameOf = DxfNameOf; }
        internal static string DxfNameOf(Type t) => Dxf.TryGetValue(t, out var n) ? n : t.Name.ToUpperInvariant();
        internal static Type TypeForDxf(string name) => Dxf.FirstOrDefault(kv => kv.Value == name).Key;

        string _layer = "0";
        public string Layer { get => _layer; set => _layer = value ?? "0"; }
        public ObjectId LayerId
        {
            get { var db = Database ?? HostApplicationServices.WorkingDatabase; return db == null ? ObjectId.Null : Record(db.LayerTableId, _layer); }
            set { if (value.Obj is LayerTableRecord r) _layer = r.Name; }
        }
        public Color Color { get; set; } = Color.FromColorIndex(ColorMethod.ByLayer, 256);
        public int ColorIndex
        {
            get => Color.ColorIndex;
            set => Color = Color.FromColorIndex(value == 256 ? ColorMethod.ByLayer : value == 0 ? ColorMethod.ByBlock : ColorMethod.ByAci, (short)value);
        }
        public string Linetype { get; set; } = "ByLayer";
        public ObjectId LinetypeId
        {
            get { var db = Database ?? HostApplicationServices.WorkingDatabase; return db == null ? ObjectId.Null : Record(db.LinetypeTableId, Linetype); }
            set { if (value.Obj is LinetypeTableRecord r) Linetype = r.Name; }
        }
        public double LinetypeScale { get; set; } = 1;
        public LineWeight LineWeight { get; set; } = LineWeight.ByLayer;
        public bool Visible { get; set; } = true;

        static ObjectId Record(ObjectId tableId, string name)
        {
            var t = (SymbolTable)tableId.Obj;
            var r = t.Find(name);
            return r == null ? ObjectId.Null : r.ObjectId;
        }

        public void SetDatabaseDefaults(Database db)
        {
            if (db != null && db.Clayer.Obj is LayerTableRecord r) _layer = r.Name;
            Color = Color.FromColorIndex(ColorMethod.ByLayer, 256);
            Linetype = "ByLayer";
            LinetypeScale = 1;
            LineWeight = LineWeight.ByLayer;
        }

        /// <summary>The points whose box is the entity's extents.</summary>
        internal abstract IEnumerable<Point3d> ExtentPoints();
        /// <summary>The entity's straight pieces, for selection and intersection (curves are sampled).</summary>
        internal virtual IEnumerable<Point3d[]> Segments() { yield break; }

        public virtual Extents3d GeometricExtents
        {
            get
            {
                var pts = ExtentPoints().ToList();
                if (pts.Count == 0) throw new Exception(ErrorStatus.InvalidInput, "no extents");
                var e = new Extents3d(pts[0], pts[0]);
                foreach (var p in pts) e.AddPoint(p);
                return e;
            }
        }

        public Extents3d? Bounds { get { try { return GeometricExtents; } catch { return null; } } }

        public abstract void TransformBy(Matrix3d m);

        public Entity GetTransformedCopy(Matrix3d m)
        {
            var c = (Entity)Clone();
            c.TransformBy(m);
            return c;
        }

        public virtual void Explode(DBObjectCollection entitySet) => throw new Exception(ErrorStatus.NotApplicable, "cannot explode " + GetType().Name);

        /// <summary>
        /// The two graphic-system markers are ignored, and points are found only where straight
        /// pieces meet in the XY plane, with Z taken from this entity's piece. Circles and polyline
        /// arcs are sampled into chords, so their hits land on a chord rather than on the curve.
        /// AutoCAD's IntersectWith computes intersections on the exact curve geometry.
        /// </summary>
        public void IntersectWith(Entity other, Intersect mode, Point3dCollection points, IntPtr thisGraphicSystemMarker, IntPtr otherGraphicSystemMarker)
        {
            bool extThis = mode == Intersect.ExtendThis || mode == Intersect.ExtendBoth;
            bool extOther = mode == Intersect.ExtendArgument || mode == Intersect.ExtendBoth;
            foreach (var a in ExtendedSegments(extThis))
                foreach (var b in other.ExtendedSegments(extOther))
                {
                    var p = SegmentIntersection(a[0], a[1], b[0], b[1]);
                    if (p.HasValue && !points.Cast<Point3d>().Any(q => q.DistanceTo(p.Value) < 1e-9)) points.Add(p.Value);
                }
        }

        internal virtual IEnumerable<Point3d[]> ExtendedSegments(bool extend) => Segments();

        internal static Point3d[] Extend(Point3d a, Point3d b)
        {
            var d = b - a;
            if (d.Length < 1e-12) return new[] { a, b };
            d = d.GetNormal() * 1e9;
            return new[] { a - d, b + d };
        }

        internal static Point3d? SegmentIntersection(Point3d p1, Point3d p2, Point3d p3, Point3d p4)
        {
            double d1x = p2.X - p1.X, d1y = p2.Y - p1.Y, d2x = p4.X - p3.X, d2y = p4.Y - p3.Y;
            double den = d1x * d2y - d1y * d2x;
            if (Math.Abs(den) < 1e-12) return null;
            double t = ((p3.X - p1.X) * d2y - (p3.Y - p1.Y) * d2x) / den;
            double u = ((p3.X - p1.X) * d1y - (p3.Y - p1.Y) * d1x) / den;
            const double eps = 1e-9;
            if (t < -eps || t > 1 + eps || u < -eps || u > 1 + eps) return null;
            return new Point3d(p1.X + t * d1x, p1.Y + t * d1y, p1.Z);
        }

        /// <summary>Whether any piece of the entity crosses or lies in the box (crossing selection).</summary>
        internal virtual bool CrossesBox(double x1, double y1, double x2, double y2)
        {
            var segs = Segments().ToList();
            if (segs.Count == 0)
            {
                var e = Bounds;
                return e.HasValue && e.Value.MinPoint.X <= x2 && e.Value.MaxPoint.X >= x1 && e.Value.MinPoint.Y <= y2 && e.Value.MaxPoint.Y >= y1;
            }
            var box = new[] { new Point3d(x1, y1, 0), new Point3d(x2, y1, 0), new Point3d(x2, y2, 0), new Point3d(x1, y2, 0) };
            foreach (var s in segs)
            {
                foreach (var p in s) if (p.X >= x1 && p.X <= x2 && p.Y >= y1 && p.Y <= y2) return true;
                for (int i = 0; i < 4; i++) if (SegmentIntersection(s[0], s[1], box[i], box[(i + 1) % 4]).HasValue) return true;
            }
            return false;
        }

        internal void EnsureLayerExists() => Database?.EnsureLayer(_layer);
        internal virtual bool ReadSpecial(string key, string value) => false;
        internal virtual void WriteSpecial(StringBuilder sb) { }
        internal virtual void RemapIds(Func<ObjectId, ObjectId> map) { }

        internal static string P(Point3d p) => Database.Fmt(p.X) + "," + Database.Fmt(p.Y) + "," + Database.Fmt(p.Z);
        internal static Point3d ParsePoint(string s)
        {
            var n = s.Split(',').Select(x => double.Parse(x, System.Globalization.CultureInfo.InvariantCulture)).ToArray();
            return new Point3d(n[0], n[1], n.Length > 2 ? n[2] : 0);
        }
    }

    public abstract class Curve : Entity
    {
        public virtual Point3d StartPoint { get; set; }
        public virtual Point3d EndPoint { get; set; }
        public virtual bool Closed { get; set; }
        public Vector3d Normal { get; set; } = Vector3d.ZAxis;
    }

    public class Line : Curve
    {
        public Line() { }
        public Line(Point3d start, Point3d end) { StartPoint = start; EndPoint = end; }
        public Vector3d Delta => EndPoint - StartPoint;
        internal override IEnumerable<Point3d> ExtentPoints() { yield return StartPoint; yield return EndPoint; }
        internal override IEnumerable<Point3d[]> Segments() { yield return new[] { StartPoint, EndPoint }; }
        internal override IEnumerable<Point3d[]> ExtendedSegments(bool extend) { yield return extend ? Extend(StartPoint, EndPoint) : new[] { StartPoint, EndPoint }; }
        public override void TransformBy(Matrix3d m) { StartPoint = StartPoint.TransformBy(m); EndPoint = EndPoint.TransformBy(m); }
    }

    public class Xline : Curve
    {
        public Point3d BasePoint { get; set; }
        public Vector3d UnitDir { get; set; } = Vector3d.XAxis;
        public Point3d SecondPoint { get => BasePoint + UnitDir; set => UnitDir = (value - BasePoint).GetNormal(); }
        public override Point3d StartPoint { get => BasePoint; set => BasePoint = value; }
        public override Point3d EndPoint { get => SecondPoint; set { } }
        internal override IEnumerable<Point3d> ExtentPoints() { var s = Extend(BasePoint, BasePoint + UnitDir); yield return s[0]; yield return s[1]; }
        internal override IEnumerable<Point3d[]> Segments() { yield return Extend(BasePoint, BasePoint + UnitDir); }
        public override void TransformBy(Matrix3d m) { var s = SecondPoint.TransformBy(m); BasePoint = BasePoint.TransformBy(m); SecondPoint = s; }
    }

    public class Polyline : Curve
    {
        internal List<Point2d> Pts = new List<Point2d>();
        internal List<double> Bulges = new List<double>();
        internal List<double[]> Widths = new List<double[]>();
        public Polyline() { }
        public Polyline(int vertices) { }
        public int NumberOfVertices => Pts.Count;
        public double Elevation { get; set; }
        public double ConstantWidth
        {
            get => Widths.Count > 0 ? Widths[0][0] : 0;
            set { for (int i = 0; i < Widths.Count; i++) Widths[i] = new[] { value, value }; }
        }
        public override Point3d StartPoint { get => Pts.Count == 0 ? Point3d.Origin : GetPoint3dAt(0); set => SetPointAt(0, new Point2d(value.X, value.Y)); }
        public override Point3d EndPoint { get => Pts.Count == 0 ? Point3d.Origin : Closed ? GetPoint3dAt(0) : GetPoint3dAt(Pts.Count - 1); set => SetPointAt(Pts.Count - 1, new Point2d(value.X, value.Y)); }
        public void AddVertexAt(int index, Point2d pt, double bulge, double startWidth, double endWidth)
        {
            Pts.Insert(index, pt); Bulges.Insert(index, bulge); Widths.Insert(index, new[] { startWidth, endWidth });
        }
        public Point2d GetPoint2dAt(int i) => Pts[i];
        public Point3d GetPoint3dAt(int i) => new Point3d(Pts[i].X, Pts[i].Y, Elevation);
        public void SetPointAt(int i, Point2d p) { Pts[i] = p; }

        internal override IEnumerable<Point3d> ExtentPoints() => Segments().SelectMany(s => s).DefaultIfEmpty().Take(Pts.Count == 1 ? 1 : int.MaxValue).Where(_ => Pts.Count > 0);

        internal override IEnumerable<Point3d[]> Segments()
        {
            int n = Closed ? Pts.Count : Pts.Count - 1;
            for (int i = 0; i < n; i++)
            {
                var a = GetPoint3dAt(i); var b = GetPoint3dAt((i + 1) % Pts.Count);
                double bulge = Bulges[i];
                if (Math.Abs(bulge) < 1e-12) { yield return new[] { a, b }; continue; }
                // An arc segment is sampled: its included angle is 4·atan(bulge).
                double theta = 4 * Math.Atan(bulge);
                double chord = a.DistanceTo(b);
                double r = chord / (2 * Math.Sin(Math.Abs(theta) / 2));
                var mid = new Point3d((a.X + b.X) / 2, (a.Y + b.Y) / 2, a.Z);
                double h = r * Math.Cos(Math.Abs(theta) / 2) * Math.Sign(bulge) * (Math.Abs(theta) > Math.PI ? -1 : 1);
                var dir = (b - a).GetNormal();
                var c = mid + new Vector3d(-dir.Y, dir.X, 0) * h;
                double a0 = Math.Atan2(a.Y - c.Y, a.X - c.X);
                const int steps = 16;
                Point3d prev = a;
                for (int k = 1; k <= steps; k++)
                {
                    double ang = a0 + theta * k / steps;
                    var p = k == steps ? b : new Point3d(c.X + r * Math.Cos(ang), c.Y + r * Math.Sin(ang), a.Z);
                    yield return new[] { prev, p };
                    prev = p;
                }
            }
            if (Pts.Count == 1) yield return new[] { GetPoint3dAt(0), GetPoint3dAt(0) };
        }

        internal override IEnumerable<Point3d[]> ExtendedSegments(bool extend) =>
            extend && Pts.Count == 2 && !Closed ? new[] { Extend(GetPoint3dAt(0), GetPoint3dAt(1)) } : Segments();

        public override void TransformBy(Matrix3d m)
        {
            bool mirrored = m[0, 0] * m[1, 1] - m[0, 1] * m[1, 0] < 0;
            for (int i = 0; i < Pts.Count; i++)
            {
                var p = GetPoint3dAt(i).TransformBy(m);
                Pts[i] = new Point2d(p.X, p.Y);
                if (mirrored) Bulges[i] = -Bulges[i];
            }
            double scale = Math.Sqrt(Math.Abs(m[0, 0] * m[1, 1] - m[0, 1] * m[1, 0]));
            for (int i = 0; i < Widths.Count; i++) Widths[i] = new[] { Widths[i][0] * scale, Widths[i][1] * scale };
        }

        /// <summary>
        /// Every segment becomes a straight Line, bulged ones included, and the widths are dropped.
        /// AutoCAD's Polyline.Explode turns bulged segments into Arc objects.
        /// </summary>
        public override void Explode(DBObjectCollection set)
        {
            int n = Closed ? Pts.Count : Pts.Count - 1;
            for (int i = 0; i < n; i++)
                set.Add(new Line(GetPoint3dAt(i), GetPoint3dAt((i + 1) % Pts.Count)) { Layer = Layer, Color = Color, Linetype = Linetype });
        }

        internal override void CopyInto(DBObject copy)
        {
            var c = (Polyline)copy;
            c.Pts = new List<Point2d>(Pts); c.Bulges = new List<double>(Bulges); c.Widths = Widths.Select(w => (double[])w.Clone()).ToList();
        }

        internal override void WriteSpecial(StringBuilder sb)
        {
            for (int i = 0; i < Pts.Count; i++)
                sb.Append("\tV=").Append(Database.Fmt(Pts[i].X)).Append(',').Append(Database.Fmt(Pts[i].Y)).Append(',')
                  .Append(Database.Fmt(Bulges[i])).Append(',').Append(Database.Fmt(Widths[i][0])).Append(',').Append(Database.Fmt(Widths[i][1]));
        }

        internal override bool ReadSpecial(string key, string value)
        {
            if (key.TrimEnd('#') != "V") return false;
            var n = value.Split(',').Select(x => double.Parse(x, System.Globalization.CultureInfo.InvariantCulture)).ToArray();
            AddVertexAt(Pts.Count, new Point2d(n[0], n[1]), n.Length > 2 ? n[2] : 0, n.Length > 3 ? n[3] : 0, n.Length > 4 ? n[4] : 0);
            return true;
        }
    }

    public class Circle : Curve
    {
        public Circle() { }
        public Circle(Point3d center, Vector3d normal, double radius) { Center = center; Normal = normal; Radius = radius; }
        public Point3d Center { get; set; }
        public double Radius { get; set; }
        public override bool Closed { get => true; set { } }
        public override Point3d StartPoint { get => Center + new Vector3d(Radius, 0, 0); set { } }
        public override Point3d EndPoint { get => StartPoint; set { } }
        internal override IEnumerable<Point3d> ExtentPoints() { yield return Center - new Vector3d(Radius, Radius, 0); yield return Center + new Vector3d(Radius, Radius, 0); }
        internal override IEnumerable<Point3d[]> Segments() => Sample(0, 2 * Math.PI);
        internal IEnumerable<Point3d[]> Sample(double a0, double a1)
        {
            const int steps = 32;
            Point3d prev = Center + new Vector3d(Radius * Math.Cos(a0), Radius * Math.Sin(a0), 0);
            for (int k = 1; k <= steps; k++)
            {
                double a = a0 + (a1 - a0) * k / steps;
                var p = Center + new Vector3d(Radius * Math.Cos(a), Radius * Math.Sin(a), 0);
                yield return new[] { prev, p };
                prev = p;
            }
        }
        public override void TransformBy(Matrix3d m)
        {
            var edge = (Center + new Vector3d(Radius, 0, 0)).TransformBy(m);
            Center = Center.TransformBy(m);
            Radius = Center.DistanceTo(edge);
        }
    }

    public class DBPoint : Entity
    {
        public Point3d Position { get; set; }
        internal override IEnumerable<Point3d> ExtentPoints() { yield return Position; }
        public override void TransformBy(Matrix3d m) { Position = Position.TransformBy(m); }
    }

    public class DBText : Entity
    {
        public Point3d Position { get; set; }
        public Point3d AlignmentPoint { get; set; }
        public string TextString { get; set; } = "";
        public double Height { get; set; } = 2.5;
        public double WidthFactor { get; set; } = 1;
        public double Rotation { get; set; }
        public ObjectId TextStyleId { get; set; }
        public TextHorizontalMode HorizontalMode { get; set; }
        public TextVerticalMode VerticalMode { get; set; }
        public AttachmentPoint Justify
        {
            // The getter always returns BaseLeft, whatever the modes have been set to. AutoCAD's
            // DBText.Justify returns the justification that matches the current horizontal and
            // vertical modes. The setter does split the value into the two modes, which AutoCAD
            // also does.
            get => AttachmentPoint.BaseLeft;
            set
            {
                int v = (int)value;
                if (v >= 10) { VerticalMode = TextVerticalMode.TextBase; HorizontalMode = (TextHorizontalMode)(v - 10); }
                else { VerticalMode = (TextVerticalMode)(3 - (v - 1) / 3); HorizontalMode = (TextHorizontalMode)((v - 1) % 3); }
            }
        }

        /// <summary>Width of a text: a full-width character counts one height, others 0.7.</summary>
        internal static double TextWidth(string s, double h) => (s ?? "").Sum(c => c > 0x2E80 ? h : h * 0.7);

        /// <summary>
        /// The box is an estimate built from TextWidth's fixed per-character widths and the nominal
        /// Height. AutoCAD measures the extents from the text style's font glyphs, so the two boxes
        /// can differ in size.
        /// </summary>
        internal override IEnumerable<Point3d> ExtentPoints()
        {
            double w = TextWidth(TextString, Height) * WidthFactor, h = Height;
            bool aligned = HorizontalMode != TextHorizontalMode.TextLeft || VerticalMode != TextVerticalMode.TextBase;
            var anchor = aligned ? AlignmentPoint : Position;
            double dx = HorizontalMode == TextHorizontalMode.TextCenter || HorizontalMode == TextHorizontalMode.TextMid ? -w / 2 : HorizontalMode == TextHorizontalMode.TextRight ? -w : 0;
            double dy = VerticalMode == TextVerticalMode.TextTop ? -h : VerticalMode == TextVerticalMode.TextVerticalMid || HorizontalMode == TextHorizontalMode.TextMid ? -h / 2 : 0;
            var rot = Matrix3d.Rotation(Rotation, Vector3d.ZAxis, anchor);
            foreach (var c in new[] { new Vector3d(dx, dy, 0), new Vector3d(dx + w, dy, 0), new Vector3d(dx + w, dy + h, 0), new Vector3d(dx, dy + h, 0) })
                yield return (anchor + c).TransformBy(rot);
        }

        public override void TransformBy(Matrix3d m)
        {
            var x = (Position + Vector3d.XAxis).TransformBy(m);
            Position = Position.TransformBy(m);
            AlignmentPoint = AlignmentPoint.TransformBy(m);
            double scale = Position.DistanceTo(x);
            Height *= scale;
            Rotation = Math.Atan2(x.Y - Position.Y, x.X - Position.X);
        }

        internal override void RemapIds(Func<ObjectId, ObjectId> map) { TextStyleId = map(TextStyleId); }
    }

    public class AttributeDefinition : DBText
    {
        public string Tag { get; set; } = "";
        public bool Constant { get; set; }
        public bool Invisible { get; set; }
    }

    public class AttributeReference : DBText
    {
        public string Tag { get; set; } = "";
        public bool Invisible { get; set; }
        public void SetAttributeFromBlock(AttributeDefinition def, Matrix3d blockTransform)
        {
            Tag = def.Tag; TextString = def.TextString; Height = def.Height; Layer = def.Layer; TextStyleId = def.TextStyleId;
            HorizontalMode = def.HorizontalMode; VerticalMode = def.VerticalMode; Rotation = def.Rotation; Invisible = def.Invisible;
            Position = def.Position; AlignmentPoint = def.AlignmentPoint;
            TransformBy(blockTransform);
        }
    }

    public class MText : Entity
    {
        public Point3d Location { get; set; }
        public string Contents { get; set; } = "";
        public double TextHeight { get; set; } = 2.5;
        public double Width { get; set; }
        public double Rotation { get; set; }
        public double LineSpacingFactor { get; set; } = 1;
        /// <summary>The height of the text box (not the text height).</summary>
        public double Height { get; set; }
        public AttachmentPoint Attachment { get; set; } = AttachmentPoint.TopLeft;
        public ObjectId TextStyleId { get; set; }

        /// <summary>The text without formatting codes.</summary>
        public string Text
        {
            get
            {
                string s = System.Text.RegularExpressions.Regex.Replace(Contents ?? "", @"\\[A-Za-z][^;\\{}]*;", "");
                return s.Replace("\\P", "\n").Replace("{", "").Replace("}", "");
            }
        }

        /// <summary>
        /// The height is estimated with a fixed line pitch of 1.667 text heights for each extra
        /// line, counting lines by the paragraph breaks in Text. AutoCAD gives ActualHeight from
        /// the laid-out text, which also counts lines that wrap at Width.
        /// </summary>
        public double ActualHeight => TextHeight * (1 + (Text.Split('\n').Length - 1) * 1.667 * LineSpacingFactor);

        internal override IEnumerable<Point3d> ExtentPoints()
        {
            double w = Text.Split('\n').Max(l => DBText.TextWidth(l, TextHeight)), h = ActualHeight;
            int a = (int)Attachment; int col = (a - 1) % 3, row = (a - 1) / 3;
            double dx = col == 0 ? 0 : col == 1 ? -w / 2 : -w;
            double dy = row == 0 ? -h : row == 1 ? -h / 2 : 0;
            var rot = Matrix3d.Rotation(Rotation, Vector3d.ZAxis, Location);
            foreach (var c in new[] { new Vector3d(dx, dy, 0), new Vector3d(dx + w, dy, 0), new Vector3d(dx + w, dy + h, 0), new Vector3d(dx, dy + h, 0) })
                yield return (Location + c).TransformBy(rot);
        }

        public override void TransformBy(Matrix3d m)
        {
            var x = (Location + Vector3d.XAxis).TransformBy(m);
            Location = Location.TransformBy(m);
            double scale = Location.DistanceTo(x);
            TextHeight *= scale; Width *= scale;
            Rotation = Math.Atan2(x.Y - Location.Y, x.X - Location.X);
        }

        public override void Explode(DBObjectCollection set)
        {
            var lines = Text.Split('\n');
            for (int i = 0; i < lines.Length; i++)
                set.Add(new DBText { TextString = lines[i], Height = TextHeight, Position = Location + new Vector3d(0, -TextHeight * (1 + i * 1.667), 0), Layer = Layer, Color = Color, TextStyleId = TextStyleId });
        }

        internal override void RemapIds(Func<ObjectId, ObjectId> map) { TextStyleId = map(TextStyleId); }
    }

    public class Hatch : Entity
    {
        internal List<List<Point2d>> Loops = new List<List<Point2d>>();
        internal List<HatchLoopTypes> LoopTypes = new List<HatchLoopTypes>();
        public string PatternName { get; private set; } = "SOLID";
        public HatchPatternType PatternType { get; private set; } = HatchPatternType.PreDefined;
        public double PatternScale { get; set; } = 1;
        public double PatternAngle { get; set; }
        public HatchStyle HatchStyle { get; set; }
        public bool Associative { get; set; }
        public double Elevation { get; set; }

        public void SetHatchPattern(HatchPatternType type, string name) { PatternType = type; PatternName = name; }

        /// <summary>
        /// Each boundary is kept only as the start points of its straight or sampled pieces, so
        /// arcs and circles become polygons and the hatch keeps no link to the boundary objects.
        /// AutoCAD's AppendLoop keeps the boundary's own edge curves.
        /// </summary>
        public void AppendLoop(HatchLoopTypes type, ObjectIdCollection ids)
        {
            var loop = new List<Point2d>();
            foreach (ObjectId id in ids)
            {
                if (id.Obj is Polyline pl) loop.AddRange(pl.Segments().Select(s => new Point2d(s[0].X, s[0].Y)));
                else if (id.Obj is Curve c) loop.AddRange(c.Segments().Select(s => new Point2d(s[0].X, s[0].Y)));
                else throw new Exception(ErrorStatus.InvalidInput, "boundary is not a curve");
            }
            if (loop.Count < 3) throw new Exception(ErrorStatus.InvalidInput, "boundary is not closed");
            Loops.Add(loop); LoopTypes.Add(type);
        }

        /// <summary>
        /// Only checks that at least one loop exists and computes nothing. AutoCAD's EvaluateHatch
        /// computes the pattern's fill lines or solid fill from the loops.
        /// </summary>
        public void EvaluateHatch(bool underEstimateNumLines)
        {
            if (Loops.Count == 0) throw new Exception(ErrorStatus.InvalidInput, "hatch has no loops");
        }

        internal override IEnumerable<Point3d> ExtentPoints() => Loops.SelectMany(l => l).Select(p => new Point3d(p.X, p.Y, Elevation));
        internal override IEnumerable<Point3d[]> Segments()
        {
            foreach (var l in Loops)
                for (int k = 0; k < l.Count; k++)
                    yield return new[] { new Point3d(l[k].X, l[k].Y, 0), new Point3d(l[(k + 1) % l.Count].X, l[(k + 1) % l.Count].Y, 0) };
        }

        public override void TransformBy(Matrix3d m)
        {
            foreach (var l in Loops)
                for (int k = 0; k < l.Count; k++) { var p = new Point3d(l[k].X, l[k].Y, 0).TransformBy(m); l[k] = new Point2d(p.X, p.Y); }
        }

        internal override void CopyInto(DBObject copy)
        {
            var c = (Hatch)copy;
            c.Loops = Loops.Select(l => new List<Point2d>(l)).ToList(); c.LoopTypes = new List<HatchLoopTypes>(LoopTypes);
        }

        internal override void WriteSpecial(StringBuilder sb)
        {
            sb.Append("\tPattern=").Append(PatternType).Append(',').Append(PatternName);
            for (int i = 0; i < Loops.Count; i++)
                sb.Append("\tLoop=").Append((int)LoopTypes[i]).Append(';').Append(string.Join(";", Loops[i].Select(p => Database.Fmt(p.X) + "," + Database.Fmt(p.Y))));
        }

        internal override bool ReadSpecial(string key, string value)
        {
            if (key == "Pattern") { var p = value.Split(new[] { ',' }, 2); SetHatchPattern((HatchPatternType)Enum.Parse(typeof(HatchPatternType), p[0]), p[1]); return true; }
            if (!key.StartsWith("Loop")) return false;
            var parts = value.Split(';');
            LoopTypes.Add((HatchLoopTypes)int.Parse(parts[0]));
            Loops.Add(parts.Skip(1).Select(s => { var n = s.Split(',').Select(x => double.Parse(x, System.Globalization.CultureInfo.InvariantCulture)).ToArray(); return new Point2d(n[0], n[1]); }).ToList());
            return true;
        }
    }

    public abstract class Dimension : Entity
    {
        double? _dimscale;
        ObjectId _style;
        public ObjectId DimensionStyle { get => _style; set => _style = value; }
        DimStyleTableRecord Style => _style.Obj as DimStyleTableRecord;
        public string DimensionText { get; set; } = "";
        public Point3d TextPosition { get; set; }
        public ObjectId TextStyleId { get; set; }
        public double Dimscale { get => _dimscale ?? Style?.Dimscale ?? 1; set => _dimscale = value; }
        public abstract double Measurement { get; }
        internal override void RemapIds(Func<ObjectId, ObjectId> map) { _style = map(_style); TextStyleId = map(TextStyleId); }
    }

    public class RotatedDimension : Dimension
    {
        public RotatedDimension() { }
        public RotatedDimension(double rotation, Point3d line1Point, Point3d line2Point, Point3d dimensionLinePoint, string dimensionText, ObjectId dimensionStyle)
        {
            Rotation = rotation; XLine1Point = line1Point; XLine2Point = line2Point; DimLinePoint = dimensionLinePoint; DimensionText = dimensionText; DimensionStyle = dimensionStyle;
        }
        public double Rotation { get; set; }
        public Point3d XLine1Point { get; set; }
        public Point3d XLine2Point { get; set; }
        public Point3d DimLinePoint { get; set; }
        Vector3d Dir => new Vector3d(Math.Cos(Rotation), Math.Sin(Rotation), 0);
        /// <summary>The distance between the two extension points along the dimension's direction.</summary>
        public override double Measurement => Math.Abs((XLine2Point - XLine1Point).DotProduct(Dir));

        /// <summary>Where an extension line meets the dimension line.</summary>
        Point3d Foot(Point3d p) { var n = new Vector3d(-Dir.Y, Dir.X, 0); return p + n * (DimLinePoint - p).DotProduct(n); }

        internal override IEnumerable<Point3d> ExtentPoints()
        {
            yield return XLine1Point; yield return XLine2Point;
            yield return Foot(XLine1Point); yield return Foot(XLine2Point);
        }

        internal override IEnumerable<Point3d[]> Segments()
        {
            yield return new[] { XLine1Point, Foot(XLine1Point) };
            yield return new[] { XLine2Point, Foot(XLine2Point) };
            yield return new[] { Foot(XLine1Point), Foot(XLine2Point) };
        }

        public override void TransformBy(Matrix3d m)
        {
            var d = (XLine1Point + Dir).TransformBy(m);
            XLine1Point = XLine1Point.TransformBy(m); XLine2Point = XLine2Point.TransformBy(m); DimLinePoint = DimLinePoint.TransformBy(m);
            TextPosition = TextPosition.TransformBy(m);
            Rotation = Math.Atan2(d.Y - XLine1Point.Y, d.X - XLine1Point.X);
        }
    }

    public class PolylineVertex3d : Entity
    {
        public PolylineVertex3d(Point3d position) { Position = position; }
        public Point3d Position { get; set; }
        internal override IEnumerable<Point3d> ExtentPoints() { yield return Position; }
        public override void TransformBy(Matrix3d m) { Position = Position.TransformBy(m); }
    }

    /// <summary>A 3D polyline; its vertices are objects of their own, enumerated by id.</summary>
    public class Polyline3d : Curve, IEnumerable<ObjectId>
    {
        internal List<PolylineVertex3d> Vertices = new List<PolylineVertex3d>();
        public ObjectId AppendVertex(PolylineVertex3d v)
        {
            v.Owner = this; Vertices.Add(v);
            Database?.Attach(v);
            return v.ObjectId;
        }
        internal override IEnumerable<Point3d> ExtentPoints() => Vertices.Select(v => v.Position);
        internal override IEnumerable<Point3d[]> Segments()
        {
            int n = Closed ? Vertices.Count : Vertices.Count - 1;
            for (int i = 0; i < n; i++) yield return new[] { Vertices[i].Position, Vertices[(i + 1) % Vertices.Count].Position };
        }
        public override void TransformBy(Matrix3d m) { foreach (var v in Vertices) v.TransformBy(m); }
        internal void AttachVertices() { foreach (var v in Vertices) { v.Owner = this; Database.Attach(v); } }
        internal override void CopyInto(DBObject copy) { var c = (Polyline3d)copy; c.Vertices = Vertices.Select(v => new PolylineVertex3d(v.Position)).ToList(); }
        internal override void WriteSpecial(StringBuilder sb) { foreach (var v in Vertices) sb.Append("\tV=").Append(P(v.Position)); }
        internal override bool ReadSpecial(string key, string value)
        {
            if (key.TrimEnd('#') != "V") return false;
            AppendVertex(new PolylineVertex3d(ParsePoint(value)));
            return true;
        }
        public IEnumerator<ObjectId> GetEnumerator() => Vertices.Select(v => v.ObjectId).ToList().GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public class AttributeCollection : IEnumerable<ObjectId>
    {
        internal readonly List<AttributeReference> Items = new List<AttributeReference>();
        readonly BlockReference _owner;
        internal AttributeCollection(BlockReference owner) { _owner = owner; }
        public int Count => Items.Count(a => !a.IsErased);
        public ObjectId this[int i] => Items.Where(a => !a.IsErased).ElementAt(i).ObjectId;
        public ObjectId AppendAttribute(AttributeReference a)
        {
            a.Owner = _owner;
            Items.Add(a);
            if (_owner.Database != null) _owner.Database.Attach(a);
            return a.ObjectId;
        }
        public IEnumerator<ObjectId> GetEnumerator() => Items.Where(a => !a.IsErased).Select(a => a.ObjectId).ToList().GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public class BlockReference : Entity
    {
        ObjectId _btr;
        AttributeCollection _attrs;
        public BlockReference() { _attrs = new AttributeCollection(this); }
        public BlockReference(Point3d position, ObjectId blockTableRecord) : this() { Position = position; _btr = blockTableRecord; }
        public Point3d Position { get; set; }
        public double Rotation { get; set; }
        public Scale3d ScaleFactors { get; set; } = new Scale3d(1);
        public ObjectId BlockTableRecord { get => _btr; set => _btr = value; }
        /// <summary>
        /// Always the same record as BlockTableRecord. In AutoCAD, a dynamic block reference that
        /// uses an anonymous variant returns the dynamic block's own definition here.
        /// </summary>
        public ObjectId DynamicBlockTableRecord => _btr;
        internal BlockTableRecord BlockRecord => _btr.Obj as BlockTableRecord;
        public string Name => BlockRecord?.Name ?? "";
        public bool IsDynamicBlock => BlockRecord != null && BlockRecord.IsDynamicBlock;
        public AttributeCollection AttributeCollection => _attrs;

        public Matrix3d BlockTransform
        {
            get
            {
                var o = BlockRecord?.Origin ?? Point3d.Origin;
                var s = ScaleFactors;
                var scale = new Matrix3d(new double[] { s.X, 0, 0, 0, 0, s.Y, 0, 0, 0, 0, s.Z, 0, 0, 0, 0, 1 });
                return Matrix3d.Displacement(Position - Point3d.Origin) * Matrix3d.Rotation(Rotation, Vector3d.ZAxis, Point3d.Origin) * scale * Matrix3d.Displacement(Point3d.Origin - o);
            }
        }

        IEnumerable<Entity> Transformed()
        {
            var m = BlockTransform;
            if (BlockRecord == null) yield break;
            foreach (var e in BlockRecord.Entities)
                if (!e.IsErased && !(e is AttributeDefinition ad && !ad.Constant)) yield return e.GetTransformedCopy(m);
        }

        internal override IEnumerable<Point3d> ExtentPoints()
        {
            foreach (var e in Transformed().Concat(_attrs.Items.Where(a => !a.IsErased && !a.Invisible)))
            {
                var b = e.Bounds;
                if (b.HasValue) { yield return b.Value.MinPoint; yield return b.Value.MaxPoint; }
            }
        }

        internal override IEnumerable<Point3d[]> Segments() => Transformed().SelectMany(e => e.Segments());
        internal override bool CrossesBox(double x1, double y1, double x2, double y2) => Transformed().Any(e => e.CrossesBox(x1, y1, x2, y2));

        /// <summary>
        /// Scale comes only from the length of the transformed X axis and is applied equally to all
        /// three factors, and a mirror shows up only as a change of rotation. AutoCAD keeps
        /// non-uniform scaling and records a mirror as a negative scale factor.
        /// </summary>
        public override void TransformBy(Matrix3d m)
        {
            var x = (Position + Vector3d.XAxis).TransformBy(m);
            Position = Position.TransformBy(m);
            double k = Position.DistanceTo(x);
            ScaleFactors = new Scale3d(ScaleFactors.X * k, ScaleFactors.Y * k, ScaleFactors.Z * k);
            Rotation = Math.Atan2(x.Y - Position.Y, x.X - Position.X);
            foreach (var a in _attrs.Items) a.TransformBy(m);
        }

        public override void Explode(DBObjectCollection set)
        {
            foreach (var e in Transformed())
            {
                if (e.Layer == "0") e.Layer = Layer;
                if (e.ColorIndex == 0) e.Color = Color;
                set.Add(e);
            }
        }

        public void ExplodeToOwnerSpace()
        {
            var owner = Owner as BlockTableRecord ?? throw new Exception(ErrorStatus.NotApplicable, "not in a space");
            var set = new DBObjectCollection();
            Explode(set);
            foreach (Entity e in set) owner.AppendEntity(e);
        }

        internal void AttachAttributes() { foreach (var a in _attrs.Items) Database.Attach(a); }

        internal override void CopyInto(DBObject copy)
        {
            var c = (BlockReference)copy;
            c._attrs = new AttributeCollection(c);
            foreach (var a in _attrs.Items) c._attrs.AppendAttribute((AttributeReference)a.Clone());
        }

        internal override void RemapIds(Func<ObjectId, ObjectId> map) { foreach (var a in _attrs.Items) a.RemapIds(map); }

        internal override void WriteSpecial(StringBuilder sb)
        {
            sb.Append("\tBlock=").Append(Name);
            foreach (var a in _attrs.Items.Where(x => !x.IsErased))
                sb.Append("\tAttr=").Append(a.Tag).Append(';').Append(P(a.Position)).Append(';').Append(Database.Fmt(a.Height)).Append(';').Append((a.TextString ?? "").Replace(";", ","));
        }

        internal override bool ReadSpecial(string key, string value)
        {
            if (key == "Block") { _btr = Database.BlockTableId.Obj is BlockTable bt && bt.Has(value) ? bt[value] : ObjectId.Null; return true; }
            if (!key.StartsWith("Attr")) return false;
            var p = value.Split(new[] { ';' }, 4);
            _attrs.AppendAttribute(new AttributeReference { Tag = p[0], Position = ParsePoint(p[1]), AlignmentPoint = ParsePoint(p[1]), Height = double.Parse(p[2], System.Globalization.CultureInfo.InvariantCulture), TextString = p[3], Layer = Layer });
            return true;
        }
    }
}
