// Stand-in for the CAD host's command line (Autodesk.AutoCAD.EditorInput): prompts read their answers
// from the host's input, one line a prompt ("x,y" a point, empty = Enter, a keyword, a number or text,
// "W x1,y1 x2,y2" / "C x1,y1 x2,y2" a window / crossing selection, "ESC" or end of input = cancel).
// Each point given is first raised through PointMonitor, as a cursor would. Not the host: only what
// TORLERO calls.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.GraphicsInterface;

namespace Autodesk.AutoCAD.EditorInput
{
    public enum PromptStatus { None = 5000, Modeless = 5027, Other = 5028, OK = 5100, Keyword = -5005, Cancel = -5002, Error = -5001 }
    public enum SamplerStatus { OK = 0, NoChange = 1, Cancel = 2 }
    [Flags] public enum UserInputControls { GovernedByUCSDetect = 1, NullResponseAccepted = 4, DoNotEchoCancelForCtrlC = 8, AcceptOtherInputString = 0x800, NoZeroResponseAccepted = 0x10, NoNegativeResponseAccepted = 0x20, Accept3dCoordinates = 0x80, AcceptMouseUpAsPoint = 0x100, AnyBlankTerminatesInput = 0x200, InitialBlankTerminatesInput = 0x400 }

    public class Keyword
    {
        public string GlobalName { get; set; }
        public string LocalName { get; set; }
        public string DisplayName { get; set; }
    }

    public class KeywordCollection : IEnumerable<Keyword>
    {
        readonly List<Keyword> _items = new List<Keyword>();
        public string Default { get; set; }
        public int Count => _items.Count;
        public void Add(string globalName) => Add(globalName, globalName, globalName);
        public void Add(string globalName, string localName, string displayName) => _items.Add(new Keyword { GlobalName = globalName, LocalName = localName, DisplayName = displayName });
        public string GetDisplayString(bool showNoDefault) => _items.Count == 0 ? "" : "[" + string.Join("/", _items.Select(k => k.DisplayName)) + "]";
        internal Keyword Match(string s) => _items.FirstOrDefault(k => string.Equals(k.GlobalName, s, StringComparison.OrdinalIgnoreCase) || string.Equals(k.LocalName, s, StringComparison.OrdinalIgnoreCase));
        public IEnumerator<Keyword> GetEnumerator() => _items.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => _items.GetEnumerator();
    }

    public abstract class PromptOptions
    {
        protected PromptOptions(string message) { Message = message; }
        public string Message { get; set; }
        public KeywordCollection Keywords { get; } = new KeywordCollection();
        public bool AppendKeywordsToMessage { get; set; } = true;
    }

    public abstract class PromptEditorOptions : PromptOptions
    {
        protected PromptEditorOptions(string message) : base(message) { }
        public bool AllowNone { get; set; }
        public bool AllowArbitraryInput { get; set; }
    }

    public class PromptPointOptions : PromptEditorOptions
    {
        public PromptPointOptions(string message) : base(message) { }
        public bool UseBasePoint { get; set; }
        public Point3d BasePoint { get; set; }
    }

    public class PromptNumericalOptions : PromptEditorOptions
    {
        public PromptNumericalOptions(string message) : base(message) { }
        public bool AllowZero { get; set; } = true;
        public bool AllowNegative { get; set; } = true;
        public bool UseDefaultValue { get; set; }
    }

    public class PromptDoubleOptions : PromptNumericalOptions
    {
        double _default;
        public PromptDoubleOptions(string message) : base(message) { }
        public double DefaultValue { get => _default; set { _default = value; UseDefaultValue = true; } }
    }

    public class PromptIntegerOptions : PromptNumericalOptions
    {
        int _default;
        public PromptIntegerOptions(string message) : base(message) { }
        public int DefaultValue { get => _default; set { _default = value; UseDefaultValue = true; } }
        public int LowerLimit { get; set; } = int.MinValue;
        public int UpperLimit { get; set; } = int.MaxValue;
    }

    public class PromptStringOptions : PromptEditorOptions
    {
        public PromptStringOptions(string message) : base(message) { }
        public bool AllowSpaces { get; set; }
        public string DefaultValue { get; set; } = "";
        public bool UseDefaultValue { get; set; }
    }

    public class PromptKeywordOptions : PromptEditorOptions
    {
        public PromptKeywordOptions(string message) : base(message) { }
    }

    public class PromptEntityOptions : PromptEditorOptions
    {
        readonly List<Type> _allowed = new List<Type>();
        internal string RejectMessage = "";
        public PromptEntityOptions(string message) : base(message) { }
        public void SetRejectMessage(string message) { RejectMessage = message; }
        /// <summary>
        /// The exactMatch argument is ignored here, so a subclass of an allowed type always passes;
        /// in AutoCAD, exactMatch set to true accepts only that exact class.
        /// </summary>
        public void AddAllowedClass(Type type, bool exactMatch) { _allowed.Add(type); }
        internal bool Allows(Entity e) => _allowed.Count == 0 || _allowed.Any(t => t.IsInstanceOfType(e));
    }

    public class PromptSelectionOptions
    {
        public string MessageForAdding { get; set; } = "";
        public string MessageForRemoval { get; set; } = "";
        public bool AllowDuplicates { get; set; }
    }

    public class PromptResult
    {
        public PromptStatus Status { get; internal set; }
        public string StringResult { get; internal set; } = "";
        internal PromptResult(PromptStatus status, string s = "") { Status = status; StringResult = s; }
        public override string ToString() => Status + " " + StringResult;
    }

    public class PromptPointResult : PromptResult
    {
        public Point3d Value { get; internal set; }
        internal PromptPointResult(PromptStatus status, Point3d value, string s = "") : base(status, s) { Value = value; }
    }

    public class PromptDoubleResult : PromptResult
    {
        public double Value { get; internal set; }
        internal PromptDoubleResult(PromptStatus status, double value, string s = "") : base(status, s) { Value = value; }
    }

    public class PromptIntegerResult : PromptResult
    {
        public int Value { get; internal set; }
        internal PromptIntegerResult(PromptStatus status, int value, string s = "") : base(status, s) { Value = value; }
    }

    public class PromptEntityResult : PromptResult
    {
        public ObjectId ObjectId { get; internal set; }
        public Point3d PickedPoint { get; internal set; }
        internal PromptEntityResult(PromptStatus status, ObjectId id, Point3d pt) : base(status) { ObjectId = id; PickedPoint = pt; }
    }

    public class PromptSelectionResult
    {
        public PromptStatus Status { get; }
        public SelectionSet Value { get; }
        internal PromptSelectionResult(PromptStatus status, SelectionSet value) { Status = status; Value = value; }
    }

    public class SelectedObject
    {
        public ObjectId ObjectId { get; }
        internal SelectedObject(ObjectId id) { ObjectId = id; }
    }

    public class SelectionSet : IEnumerable<SelectedObject>
    {
        readonly List<SelectedObject> _items;
        internal SelectionSet(IEnumerable<ObjectId> ids) { _items = ids.Select(i => new SelectedObject(i)).ToList(); }
        public int Count => _items.Count;
        public SelectedObject this[int i] => _items[i];
        public ObjectId[] GetObjectIds() => _items.Select(s => s.ObjectId).ToArray();
        public IEnumerator<SelectedObject> GetEnumerator() => _items.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => _items.GetEnumerator();
    }

    public class SelectionFilter
    {
        readonly TypedValue[] _values;
        public SelectionFilter(TypedValue[] values) { _values = values ?? new TypedValue[0]; }

        /// <summary>Applies the filter: group codes 0 (type), 8 (layer) and 62 (colour), with -4 &lt;OR / &lt;AND / &lt;NOT groups.</summary>
        internal bool Matches(Entity e)
        {
            int i = 0;
            return Eval(e, ref i, "AND", null);
        }

        bool Eval(Entity e, ref int i, string op, string end)
        {
            var results = new List<bool>();
            while (i < _values.Length)
            {
                var tv = _values[i++];
                if (tv.TypeCode == -4)
                {
                    string s = ((string)tv.Value).Trim().ToUpperInvariant();
                    if (s.StartsWith("<")) results.Add(Eval(e, ref i, s.Substring(1), s.Substring(1) + ">"));
                    else if (s == end) break;
                    continue;
                }
                results.Add(Test(e, tv));
            }
            switch (op)
            {
                case "OR": return results.Any(r => r);
                case "XOR": return results.Count(r => r) == 1;
                case "NOT": return !results.All(r => r);
                default: return results.All(r => r);
            }
        }

        static bool Test(Entity e, TypedValue tv)
        {
            switch (tv.TypeCode)
            {
                case 0: return Wild(Entity.DxfNameOf(e.GetType()), tv.Value as string);
                case 8: return Wild(e.Layer, tv.Value as string);
                case 62: return e.ColorIndex == Convert.ToInt32(tv.Value);
                case 2: return e is BlockReference br && Wild(br.Name, tv.Value as string);
                // In this stub, any other group code matches every entity, so it filters out
                // nothing; AutoCAD applies a filter on those codes as well.
                default: return true;
            }
        }

        static bool Wild(string value, string patterns)
        {
            if (patterns == null) return false;
            foreach (var p in patterns.Split(','))
            {
                string rx = "^" + Regex.Escape(p.Trim()).Replace("\\*", ".*").Replace("\\?", ".") + "$";
                if (Regex.IsMatch(value ?? "", rx, RegexOptions.IgnoreCase)) return true;
            }
            return false;
        }
    }

    public class InputPointContext
    {
        public Point3d ComputedPoint { get; internal set; }
        public Point3d RawPoint { get; internal set; }
        public Point3d LastPoint { get; internal set; }
    }

    public class PointMonitorEventArgs : EventArgs
    {
        public InputPointContext Context { get; }
        internal PointMonitorEventArgs(InputPointContext c) { Context = c; }
    }

    public delegate void PointMonitorEventHandler(object sender, PointMonitorEventArgs e);

    public sealed partial class Editor
    {
        readonly Document _doc;
        Point3d _last;
        internal Editor(Document doc) { _doc = doc; }
        public event PointMonitorEventHandler PointMonitor;

        TextReader In => HostIO.In;

        public void WriteMessage(string message) { HostIO.Out.Write(message); HostIO.Out.Flush(); }
        public void WriteMessage(string format, params object[] args) => WriteMessage(string.Format(format, args));

        /// <summary>
        /// This stub leaves the body empty, so nothing is redrawn; in AutoCAD, this call
        /// regenerates the drawing display.
        /// </summary>
        public void Regen() { }
        /// <summary>The current view; the stand-in shows the drawing in plan (view along Z, target at the origin, no twist).</summary>
        public ViewTableRecord GetCurrentView() => new ViewTableRecord();

        /// <summary>One answer line; null at end of input.</summary>
        string Read(string prompt)
        {
            WriteMessage(prompt ?? "");
            string line = In.ReadLine();
            if (line != null) HostIO.Out.WriteLine(line);
            return line;
        }

        static bool IsCancel(string line) => line == null || line.Trim().Equals("ESC", StringComparison.OrdinalIgnoreCase);

        internal static bool TryPoint(string s, out Point3d p)
        {
            p = Point3d.Origin;
            var parts = s.Trim().Split(',');
            if (parts.Length < 2 || parts.Length > 3) return false;
            var n = new double[3];
            for (int i = 0; i < parts.Length; i++)
                if (!double.TryParse(parts[i].Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out n[i])) return false;
            p = new Point3d(n[0], n[1], n[2]);
            return true;
        }

        /// <summary>Raises PointMonitor for a point, as the cursor passing over it would.</summary>
        public void MoveCursor(Point3d p)
        {
            var h = PointMonitor;
            if (h == null) return;
            var ctx = new InputPointContext { ComputedPoint = p, RawPoint = p, LastPoint = _last };
            h(this, new PointMonitorEventArgs(ctx));
        }

        string Prompt(PromptOptions o) =>
            o.Message + (o.AppendKeywordsToMessage && o.Keywords.Count > 0 && !o.Message.Contains("[") ? " " + o.Keywords.GetDisplayString(true) + ": " : "");

        public PromptPointResult GetPoint(string message) => GetPoint(new PromptPointOptions(message));

        public PromptPointResult GetPoint(PromptPointOptions o)
        {
            while (true)
            {
                string line = Read(Prompt(o));
                if (IsCancel(line)) return new PromptPointResult(PromptStatus.Cancel, Point3d.Origin);
                string s = line.Trim();
                if (s.Length == 0)
                {
                    if (!string.IsNullOrEmpty(o.Keywords.Default)) return new PromptPointResult(PromptStatus.Keyword, Point3d.Origin, o.Keywords.Default);
                    return new PromptPointResult(PromptStatus.None, Point3d.Origin);
                }
                if (TryPoint(s, out var p))
                {
                    MoveCursor(p);
                    _last = p;
                    return new PromptPointResult(PromptStatus.OK, p);
                }
                var k = o.Keywords.Match(s);
                if (k != null) return new PromptPointResult(PromptStatus.Keyword, Point3d.Origin, k.GlobalName);
                if (o.AllowArbitraryInput) return new PromptPointResult(PromptStatus.Other, Point3d.Origin, s);
                WriteMessage("\n点无效。");
            }
        }

        public PromptDoubleResult GetDouble(PromptDoubleOptions o)
        {
            while (true)
            {
                string line = Read(Prompt(o));
                if (IsCancel(line)) return new PromptDoubleResult(PromptStatus.Cancel, 0);
                string s = line.Trim();
                if (s.Length == 0)
                {
                    if (!string.IsNullOrEmpty(o.Keywords.Default)) return new PromptDoubleResult(PromptStatus.Keyword, 0, o.Keywords.Default);
                    if (o.UseDefaultValue) return new PromptDoubleResult(PromptStatus.OK, o.DefaultValue);
                    if (o.AllowNone) return new PromptDoubleResult(PromptStatus.None, 0);
                    continue;
                }
                if (double.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out double v))
                {
                    if (!o.AllowZero && v == 0) { WriteMessage("\n值不能为零。"); continue; }
                    if (!o.AllowNegative && v < 0) { WriteMessage("\n值必须为正。"); continue; }
                    return new PromptDoubleResult(PromptStatus.OK, v);
                }
                var k = o.Keywords.Match(s);
                if (k != null) return new PromptDoubleResult(PromptStatus.Keyword, 0, k.GlobalName);
                WriteMessage("\n需要数值。");
            }
        }

        public PromptIntegerResult GetInteger(PromptIntegerOptions o)
        {
            while (true)
            {
                string line = Read(Prompt(o));
                if (IsCancel(line)) return new PromptIntegerResult(PromptStatus.Cancel, 0);
                string s = line.Trim();
                if (s.Length == 0)
                {
                    if (!string.IsNullOrEmpty(o.Keywords.Default)) return new PromptIntegerResult(PromptStatus.Keyword, 0, o.Keywords.Default);
                    if (o.UseDefaultValue) return new PromptIntegerResult(PromptStatus.OK, o.DefaultValue);
                    if (o.AllowNone) return new PromptIntegerResult(PromptStatus.None, 0);
                    continue;
                }
                if (int.TryParse(s, NumberStyles.Integer, CultureInfo.InvariantCulture, out int v))
                {
                    if (!o.AllowZero && v == 0) { WriteMessage("\n值不能为零。"); continue; }
                    if (!o.AllowNegative && v < 0) { WriteMessage("\n值必须为正。"); continue; }
                    if (v < o.LowerLimit || v > o.UpperLimit) { WriteMessage("\n值超出范围。"); continue; }
                    return new PromptIntegerResult(PromptStatus.OK, v);
                }
                var k = o.Keywords.Match(s);
                if (k != null) return new PromptIntegerResult(PromptStatus.Keyword, 0, k.GlobalName);
                WriteMessage("\n需要整数。");
            }
        }

        public PromptResult GetString(PromptStringOptions o)
        {
            string line = Read(o.Message);
            if (IsCancel(line)) return new PromptResult(PromptStatus.Cancel);
            string s = o.AllowSpaces ? line : line.Trim().Split(' ')[0];
            if (s.Length == 0 && o.UseDefaultValue) s = o.DefaultValue;
            return new PromptResult(PromptStatus.OK, s);
        }

        public PromptResult GetKeywords(PromptKeywordOptions o)
        {
            while (true)
            {
                string line = Read(Prompt(o));
                if (IsCancel(line)) return new PromptResult(PromptStatus.Cancel);
                string s = line.Trim();
                if (s.Length == 0)
                {
                    if (!string.IsNullOrEmpty(o.Keywords.Default)) return new PromptResult(PromptStatus.OK, o.Keywords.Default);
                    if (o.AllowNone) return new PromptResult(PromptStatus.None);
                    continue;
                }
                var k = o.Keywords.Match(s);
                if (k != null) return new PromptResult(PromptStatus.OK, k.GlobalName);
                WriteMessage("\n无效选项。");
            }
        }

        /// <summary>Picks the entity nearest the given point, within a small aperture.</summary>
        public PromptEntityResult GetEntity(PromptEntityOptions o)
        {
            while (true)
            {
                string line = Read(Prompt(o));
                if (IsCancel(line)) return new PromptEntityResult(PromptStatus.Cancel, ObjectId.Null, Point3d.Origin);
                string s = line.Trim();
                if (s.Length == 0) return new PromptEntityResult(o.AllowNone ? PromptStatus.None : PromptStatus.Error, ObjectId.Null, Point3d.Origin);
                var k = o.Keywords.Match(s);
                if (k != null) return new PromptEntityResult(PromptStatus.Keyword, ObjectId.Null, Point3d.Origin) { StringResult = k.GlobalName };
                if (!TryPoint(s, out var p)) { WriteMessage("\n点无效。"); continue; }
                MoveCursor(p);
                Entity hit = null; double best = 5.0;
                foreach (var e in SpaceEntities())
                {
                    foreach (var seg in e.Segments())
                    {
                        double d = DistToSegment(p, seg[0], seg[1]);
                        if (d <= best) { best = d; hit = e; }
                    }
                }
                if (hit == null) { WriteMessage("\n未选中对象。"); continue; }
                if (!o.Allows(hit)) { WriteMessage(o.RejectMessage); continue; }
                return new PromptEntityResult(PromptStatus.OK, hit.ObjectId, p);
            }
        }

        static double DistToSegment(Point3d p, Point3d a, Point3d b)
        {
            var d = b - a; double l2 = d.DotProduct(d);
            double t = l2 < 1e-24 ? 0 : Math.Max(0, Math.Min(1, (p - a).DotProduct(d) / l2));
            return p.DistanceTo(a + d * t);
        }

        IEnumerable<Entity> SpaceEntities()
        {
            var db = _doc.Database;
            var space = (BlockTableRecord)db.CurrentSpaceId.Obj;
            return space.Entities.Where(e => !e.IsErased).ToList();
        }

        public PromptSelectionResult GetSelection() => GetSelection(new PromptSelectionOptions(), null);
        public PromptSelectionResult GetSelection(PromptSelectionOptions o) => GetSelection(o, null);

        public PromptSelectionResult GetSelection(PromptSelectionOptions o, SelectionFilter filter)
        {
            while (true)
            {
                // In this stub, one W or C line returns at once, and Enter alone gives Error.
                // AutoCAD's GetSelection instead keeps adding objects from further picks until the
                // user presses Enter.
                string line = Read(string.IsNullOrEmpty(o.MessageForAdding) ? "\n选择对象: " : o.MessageForAdding);
                if (IsCancel(line)) return new PromptSelectionResult(PromptStatus.Cancel, null);
                string s = line.Trim();
                if (s.Length == 0) return new PromptSelectionResult(PromptStatus.Error, null);
                var m = Regex.Match(s, @"^([WC])\s+(\S+)\s+(\S+)$", RegexOptions.IgnoreCase);
                if (!m.Success || !TryPoint(m.Groups[2].Value, out var a) || !TryPoint(m.Groups[3].Value, out var b)) { WriteMessage("\n需要 W 或 C 两点选择。"); continue; }
                var r = Select(a, b, m.Groups[1].Value.ToUpperInvariant() == "C", filter);
                WriteMessage("\n找到 " + (r.Value?.Count ?? 0) + " 个");
                return r;
            }
        }

        public PromptSelectionResult SelectWindow(Point3d a, Point3d b, SelectionFilter filter) => Select(a, b, false, filter);
        public PromptSelectionResult SelectCrossingWindow(Point3d a, Point3d b) => Select(a, b, true, null);

        /// <summary>Window: wholly inside the box. Crossing: inside or crossing its edges.</summary>
        PromptSelectionResult Select(Point3d a, Point3d b, bool crossing, SelectionFilter filter)
        {
            double x1 = Math.Min(a.X, b.X), x2 = Math.Max(a.X, b.X), y1 = Math.Min(a.Y, b.Y), y2 = Math.Max(a.Y, b.Y);
            var ids = new List<ObjectId>();
            foreach (var e in SpaceEntities())
            {
                if (filter != null && !filter.Matches(e)) continue;
                bool hit;
                if (crossing) hit = e.CrossesBox(x1, y1, x2, y2);
                else
                {
                    var ext = e.Bounds;
                    hit = ext.HasValue && ext.Value.MinPoint.X >= x1 && ext.Value.MaxPoint.X <= x2 && ext.Value.MinPoint.Y >= y1 && ext.Value.MaxPoint.Y <= y2;
                }
                if (hit) ids.Add(e.ObjectId);
            }
            return ids.Count == 0 ? new PromptSelectionResult(PromptStatus.Error, null) : new PromptSelectionResult(PromptStatus.OK, new SelectionSet(ids));
        }

        /// <summary>
        /// Runs a host command: "_.-PURGE" (B, name, N: removes an unreferenced block definition)
        /// and "_.-INSERT" (block name or drawing path, insertion point or "\\" to read it, X scale,
        /// Y scale ("" = X), rotation in degrees).
        /// </summary>
        public void Command(params object[] args)
        {
            string cmd = (args.Length > 0 ? args[0] as string : "")?.ToUpperInvariant() ?? "";
            var db = _doc.Database;
            using (var tr = db.TransactionManager.StartTransaction())
            {
                var bt = (BlockTable)tr.GetObject(db.BlockTableId, OpenMode.ForRead);
                // Only -PURGE and -INSERT have any effect in this stub. Any other command name
                // just opens and commits an empty transaction, whereas AutoCAD runs whatever
                // command it is given.
                if (cmd.EndsWith("-PURGE"))
                {
                    string name = args.Length > 2 ? args[2] as string : null;
                    if (name != null && bt.Has(name))
                    {
                        var btr = (BlockTableRecord)tr.GetObject(bt[name], OpenMode.ForWrite);
                        if (btr.GetBlockReferenceIds(true, false).Count == 0 && !btr.IsLayout) btr.Erase();
                    }
                }
                else if (cmd.EndsWith("-INSERT"))
                {
                    string name = args[1] as string;
                    ObjectId btrId;
                    if (bt.Has(name)) btrId = bt[name];
                    else if (File.Exists(name))
                    {
                        using (var src = new Database(false, true))
                        {
                            src.ReadDwgFile(name, FileOpenMode.OpenForReadAndAllShare, true, "");
                            btrId = db.Insert(Path.GetFileNameWithoutExtension(name), src, true);
                        }
                    }
                    else { WriteMessage("\n未找到块: " + name); tr.Commit(); return; }
                    Point3d pos;
                    if (args[2] is Point3d given) pos = given;
                    else
                    {
                        var r = GetPoint(new PromptPointOptions("\n指定插入点: "));
                        if (r.Status != PromptStatus.OK) { tr.Commit(); return; }
                        pos = r.Value;
                    }
                    double sx = Num(args, 3, 1), sy = args.Length > 4 && (args[4] as string) == "" ? sx : Num(args, 4, sx), rot = Num(args, 5, 0);
                    var br = new BlockReference(pos, btrId) { ScaleFactors = new Scale3d(sx, sy, sx), Rotation = rot * Math.PI / 180, Layer = ((LayerTableRecord)db.Clayer.Obj).Name };
                    var space = (BlockTableRecord)tr.GetObject(db.CurrentSpaceId, OpenMode.ForWrite);
                    space.AppendEntity(br);
                    var target = (BlockTableRecord)btrId.Obj;
                    foreach (var def in target.Entities.OfType<AttributeDefinition>().Where(d => !d.Constant && !d.IsErased))
                    {
                        var ar = new AttributeReference();
                        ar.SetAttributeFromBlock(def, br.BlockTransform);
                        br.AttributeCollection.AppendAttribute(ar);
                    }
                }
                tr.Commit();
            }
        }

        static double Num(object[] a, int i, double dflt)
        {
            if (a.Length <= i || a[i] == null) return dflt;
            if (a[i] is double d) return d;
            return double.TryParse(a[i].ToString(), NumberStyles.Float, CultureInfo.InvariantCulture, out double v) ? v : dflt;
        }
    }

    // ---------------------------------------------------------------- jigs

    public class JigPromptPointOptions : PromptOptions
    {
        public JigPromptPointOptions(string message) : base(message) { }
        public bool UseBasePoint { get; set; }
        public Point3d BasePoint { get; set; }
        public UserInputControls UserInputControls { get; set; }
    }

    public abstract class JigPrompts
    {
        public abstract PromptPointResult AcquirePoint(JigPromptPointOptions options);
    }

    public abstract class Jig { protected abstract SamplerStatus Sampler(JigPrompts prompts); }

    public abstract class EntityJig : Jig
    {
        protected EntityJig(Entity entity) { Entity = entity; }
        protected Entity Entity { get; }
        protected abstract bool Update();
    }
}
