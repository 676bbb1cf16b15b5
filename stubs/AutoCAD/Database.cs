// Stand-in for the CAD host's drawing database (Autodesk.AutoCAD.DatabaseServices.Database): the
// tables, model space, header variables and the stand-in's own plain text drawing format (one
// object a line, "TYPE<tab>Property=value<tab>..."), read and written for files named *.dwg.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;
using Exception = Autodesk.AutoCAD.Runtime.Exception;

namespace Autodesk.AutoCAD.DatabaseServices
{
    public partial class PlotSettings : DBObject
    {
        public bool ModelType { get; internal set; }
        public PlotSettings(bool modelType) { ModelType = modelType; }
    }

    public partial class Layout : PlotSettings
    {
        public Layout() : base(true) { }
        public string LayoutName { get; set; } = "Model";
        public ObjectId BlockTableRecordId { get; set; }
    }

    public sealed class Database : IDisposable
    {
        const string Magic = "TORLERO-STANDIN-DRAWING 1";
        long _nextHandle = 1;
        readonly Dictionary<long, DBObject> _objects = new Dictionary<long, DBObject>();
        readonly BlockTable _blocks = new BlockTable();
        readonly LayerTable _layers = new LayerTable();
        readonly LinetypeTable _linetypes = new LinetypeTable();
        readonly TextStyleTable _styles = new TextStyleTable();
        readonly DimStyleTable _dimStyles = new DimStyleTable();
        public TransactionManager TransactionManager { get; }

        public Database(bool buildDefaultDrawing, bool noDocument)
        {
            TransactionManager = new TransactionManager(this);
            foreach (DBObject t in new DBObject[] { _blocks, _layers, _linetypes, _styles, _dimStyles }) Attach(t);
            if (buildDefaultDrawing) BuildDefaults();
        }

        void BuildDefaults()
        {
            foreach (var n in new[] { "ByBlock", "ByLayer", "Continuous" }) _linetypes.Add(new LinetypeTableRecord { Name = n });
            _layers.Add(new LayerTableRecord { Name = "0", LinetypeObjectId = _linetypes["Continuous"] });
            Clayer = _layers["0"];
            _styles.Add(new TextStyleTableRecord { Name = "Standard" });
            Textstyle = _styles["Standard"];
            _dimStyles.Add(new DimStyleTableRecord { Name = "ISO-25", Dimtxsty = Textstyle });
            Dimstyle = _dimStyles["ISO-25"];
            var ms = new BlockTableRecord { Name = BlockTableRecord.ModelSpace };
            _blocks.Add(ms);
            _blocks.Add(new BlockTableRecord { Name = BlockTableRecord.PaperSpace });
            var layout = new Layout { LayoutName = "Model", BlockTableRecordId = ms.ObjectId };
            Attach(layout);
            ms.LayoutId = layout.ObjectId;
            CurrentSpaceId = ms.ObjectId;
        }

        internal void Attach(DBObject o)
        {
            if (o.Database == this) return;
            o.Database = this;
            o.HandleValue = _nextHandle++;
            _objects[o.HandleValue] = o;
            Tracked(o, TrackKind.Added);
            if (o is BlockReference br) br.AttachAttributes();
            if (o is Polyline3d p3) p3.AttachVertices();
        }

        internal void Detach(DBObject o)
        {
            if (o.Owner is BlockTableRecord btr && o is Entity e) btr.Entities.Remove(e);
            if (o.Owner is SymbolTable st && o is SymbolTableRecord r) st.Records.Remove(r);
            _objects.Remove(o.HandleValue);
            o.Owner = null;
            o.Database = null;
        }

        internal void Tracked(DBObject o, TrackKind kind) => TransactionManager.TopTransaction?.Log.Add(new KeyValuePair<DBObject, TrackKind>(o, kind));

        internal IEnumerable<BlockTableRecord> BlockRecords() => _blocks.Records.OfType<BlockTableRecord>().Where(b => !b.IsErased);

        public ObjectId BlockTableId => _blocks.ObjectId;
        public ObjectId LayerTableId => _layers.ObjectId;
        public ObjectId LinetypeTableId => _linetypes.ObjectId;
        public ObjectId TextStyleTableId => _styles.ObjectId;
        public ObjectId DimStyleTableId => _dimStyles.ObjectId;
        public ObjectId CurrentSpaceId { get; set; }
        public ObjectId Clayer { get; set; }
        public ObjectId Textstyle { get; set; }
        public ObjectId Dimstyle { get; set; }
        public string Filename { get; private set; } = "";
        /// <summary>
        /// A plain property in this stub: reading a drawing never fills it. The host instead
        /// returns the preview image stored in the file.
        /// </summary>
        public System.Drawing.Bitmap ThumbnailBitmap { get; set; }
        /// <summary>
        /// Recomputed on every read from the model space entities. The host instead returns the
        /// stored EXTMIN and EXTMAX header values, which UpdateExt refreshes.
        /// </summary>
        public Point3d Extmin => Extents().MinPoint;
        public Point3d Extmax => Extents().MaxPoint;

        internal BlockTableRecord ModelSpaceRecord => (BlockTableRecord)_blocks.Find(BlockTableRecord.ModelSpace);

        Extents3d Extents()
        {
            var ext = new Extents3d();
            bool any = false;
            foreach (var e in ModelSpaceRecord.Entities)
            {
                if (e.IsErased) continue;
                try { var x = e.GeometricExtents; if (any) ext.AddExtents(x); else { ext = x; any = true; } } catch { }
            }
            return ext;
        }

        /// <summary>
        /// Empty in this stub. The host recomputes the stored drawing extents.
        /// </summary>
        public void UpdateExt(bool bestEffort) { }

        /// <summary>
        /// Empty in this stub. The host releases the underlying native database.
        /// </summary>
        public void Dispose() { }

        /// <summary>
        /// Empty in this stub, because Read takes in the whole file at once. The host loads every
        /// object and then lets go of the file.
        /// </summary>
        public void CloseInput(bool closeFile) { }

        public void LoadLineTypeFile(string linetypeName, string fileName)
        {
            if (_linetypes.Has(linetypeName)) throw new Exception(ErrorStatus.DuplicateRecordName, linetypeName);
            // A definition is "*NAME,description" followed by its dash pattern line.
            var def = File.ReadAllLines(fileName).FirstOrDefault(l => l.StartsWith("*" + linetypeName + ",", StringComparison.OrdinalIgnoreCase))
                ?? throw new Exception(ErrorStatus.KeyNotFound, linetypeName);
            _linetypes.Add(new LinetypeTableRecord { Name = linetypeName, AsciiDescription = def.Substring(def.IndexOf(',') + 1) });
        }

        /// <summary>
        /// preserveSourceDatabase is ignored here: entities are always cloned and the source is
        /// left as it was. In the host, passing false lets objects be moved out of the source.
        /// </summary>
        public ObjectId Insert(string blockName, Database source, bool preserveSourceDatabase)
        {
            var btr = (BlockTableRecord)_blocks.Find(blockName);
            if (btr == null) { btr = new BlockTableRecord { Name = blockName }; _blocks.Add(btr); }
            else foreach (var old in btr.Entities.ToList()) Detach(old);
            btr.Origin = Point3d.Origin;
            var map = new Dictionary<BlockTableRecord, BlockTableRecord>();
            foreach (var e in source.ModelSpaceRecord.Entities.Where(x => !x.IsErased))
                btr.AppendEntity(CopyAcross(e, source, map));
            return btr.ObjectId;
        }

        /// <summary>Copies an entity from another database, bringing over the layers, styles and blocks it names.</summary>
        Entity CopyAcross(Entity e, Database source, Dictionary<BlockTableRecord, BlockTableRecord> map)
        {
            var c = (Entity)e.Clone();
            EnsureLayer(e.Layer, source);
            if (e is BlockReference br && br.BlockRecord != null)
            {
                if (!map.TryGetValue(br.BlockRecord, out var target))
                {
                    var existing = (BlockTableRecord)_blocks.Find(br.BlockRecord.Name);
                    if (existing != null) target = existing;
                    else
                    {
                        target = new BlockTableRecord { Name = br.BlockRecord.Name, Origin = br.BlockRecord.Origin, IsDynamicBlock = br.BlockRecord.IsDynamicBlock };
                        _blocks.Add(target);
                        foreach (var sub in br.BlockRecord.Entities.Where(x => !x.IsErased)) target.AppendEntity(CopyAcross(sub, source, map));
                    }
                    map[br.BlockRecord] = target;
                }
                ((BlockReference)c).BlockTableRecord = target.ObjectId;
            }
            c.RemapIds(id => MapRecord(id));
            return c;
        }

        ObjectId MapRecord(ObjectId id)
        {
            if (!(id.Obj is SymbolTableRecord r) || id.Database == this) return id;
            var table = TableFor(r);
            var mine = table.Find(r.Name);
            if (mine == null) { mine = (SymbolTableRecord)r.Clone(); table.Add(mine); }
            return mine.ObjectId;
        }

        SymbolTable TableFor(SymbolTableRecord r) =>
            r is LayerTableRecord ? _layers : r is LinetypeTableRecord ? _linetypes : r is TextStyleTableRecord ? _styles :
            r is DimStyleTableRecord ? _dimStyles : (SymbolTable)_blocks;

        void EnsureLayer(string name, Database source)
        {
            if (string.IsNullOrEmpty(name) || _layers.Has(name)) return;
            var src = source._layers.Find(name) as LayerTableRecord;
            _layers.Add(src != null ? (LayerTableRecord)src.Clone() : new LayerTableRecord { Name = name });
        }

        internal void EnsureLayer(string name) => EnsureLayer(name, this);

        // ------------------------------------------------------------ the stand-in's drawing format

        public void SaveAs(string fileName, DwgVersion version)
        {
            // Writes this stub's tab-separated text rather than the binary DWG format the host
            // writes, and the version argument is not used.
            var sb = new StringBuilder();
            sb.Append(Magic).Append('\n');
            foreach (var t in new SymbolTable[] { _linetypes, _layers, _styles, _dimStyles })
                foreach (var r in t.Records.Where(x => !x.IsErased)) sb.Append(Line(r)).Append('\n');
            sb.Append("HEADER\tClayer=").Append(RefName(Clayer)).Append("\tTextstyle=").Append(RefName(Textstyle))
              .Append("\tDimstyle=").Append(RefName(Dimstyle)).Append('\n');
            foreach (var b in BlockRecords())
            {
                sb.Append(Line(b)).Append('\n');
                foreach (var e in b.Entities.Where(x => !x.IsErased)) sb.Append(Line(e)).Append('\n');
                sb.Append("ENDBLOCK\n");
            }
            File.WriteAllText(fileName, sb.ToString(), new UTF8Encoding(false));
            Filename = fileName;
        }

        /// <summary>
        /// Only the file name is used here. The mode, allowCPConversion and password arguments are
        /// ignored, and only this stub's text format can be read, where the host reads real DWG
        /// files.
        /// </summary>
        public void ReadDwgFile(string fileName, FileOpenMode mode, bool allowCPConversion, string password) => Read(fileName);
        public void ReadDwgFile(string fileName, FileShare share, bool allowCPConversion, string password) => Read(fileName);

        void Read(string fileName)
        {
            if (!File.Exists(fileName)) throw new Exception(ErrorStatus.FileNotFound, fileName);
            var lines = File.ReadAllLines(fileName, Encoding.UTF8);
            if (lines.Length == 0 || lines[0].Trim() != Magic) throw new Exception(ErrorStatus.InvalidInput, "not a stand-in drawing: " + fileName);
            Filename = fileName;
            if (!_blocks.Has(BlockTableRecord.ModelSpace)) BuildDefaults();
            var pending = new List<KeyValuePair<DBObject, Dictionary<string, string>>>();
            BlockTableRecord current = null;
            foreach (var raw in lines.Skip(1))
            {
                if (raw.Trim().Length == 0 || raw.StartsWith("#")) continue;
                var parts = raw.Split('\t');
                string tag = parts[0].Trim();
                var props = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                foreach (var p in parts.Skip(1))
                {
                    int eq = p.IndexOf('=');
                    if (eq <= 0) continue;
                    string key = p.Substring(0, eq).Trim();
                    while (props.ContainsKey(key)) key += "#"; // repeated keys (a polyline's V=) are all kept, in order
                    props[key] = Unescape(p.Substring(eq + 1));
                }
                if (tag == "ENDBLOCK") { current = null; continue; }
                if (tag == "HEADER") { pending.Add(new KeyValuePair<DBObject, Dictionary<string, string>>(null, props)); continue; }
                Type type = Entity.TypeForDxf(tag) ?? throw new Exception(ErrorStatus.InvalidInput, "unknown object type " + tag);
                if (type == typeof(BlockTableRecord))
                {
                    props.TryGetValue("Name", out var name);
                    current = (BlockTableRecord)_blocks.Find(name);
                    if (current == null) { current = new BlockTableRecord { Name = name }; _blocks.Add(current); }
                    pending.Add(new KeyValuePair<DBObject, Dictionary<string, string>>(current, props));
                    continue;
                }
                var obj = (DBObject)Activator.CreateInstance(type, true);
                if (obj is SymbolTableRecord rec)
                {
                    props.TryGetValue("Name", out var name);
                    var table = TableFor(rec);
                    var existing = table.Find(name);
                    if (existing != null) obj = existing;
                    else { rec.Name = name; table.Add(rec); }
                }
                else if (obj is Entity ent)
                {
                    if (current == null) current = ModelSpaceRecord;
                    current.AppendEntity(ent);
                }
                pending.Add(new KeyValuePair<DBObject, Dictionary<string, string>>(obj, props));
            }
            // Second pass, once every record exists, so that references by name resolve.
            foreach (var kv in pending)
            {
                if (kv.Key == null)
                {
                    foreach (var p in kv.Value) typeof(Database).GetProperty(p.Key)?.SetValue(this, ParseRef(p.Value));
                    continue;
                }
                foreach (var p in kv.Value)
                {
                    if (p.Key == "Name") continue;
                    if (kv.Key is Entity e && e.ReadSpecial(p.Key, p.Value)) continue;
                    var prop = kv.Key.GetType().GetProperty(p.Key, BindingFlags.Public | BindingFlags.Instance);
                    if (prop == null || !prop.CanWrite) continue;
                    prop.SetValue(kv.Key, prop.PropertyType == typeof(ObjectId) ? FindRecordByName(prop.Name, p.Value) : ParseValue(prop.PropertyType, p.Value));
                }
                if (kv.Key is Entity en) en.EnsureLayerExists();
            }
        }

        static readonly HashSet<string> NotSaved = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        { "Name", "LayerId", "LinetypeId", "ColorIndex", "Database", "ObjectId", "Handle", "LayoutId", "Normal", "SecondPoint", "Justify" };

        string Line(DBObject o)
        {
            var sb = new StringBuilder(Entity.DxfNameOf(o.GetType()));
            if (o is SymbolTableRecord r) sb.Append("\tName=").Append(Escape(r.Name));
            foreach (var p in o.GetType().GetProperties(BindingFlags.Public | BindingFlags.Instance).OrderBy(x => x.MetadataToken))
            {
                if (!p.CanWrite || !p.CanRead || p.GetIndexParameters().Length > 0 || NotSaved.Contains(p.Name) || p.GetSetMethod() == null) continue;
                // Derived from the geometry saved beside them (a line alone keeps its ends as such).
                if ((p.Name == "StartPoint" || p.Name == "EndPoint" || p.Name == "Closed") && !(o is Line) && !(o is Polyline && p.Name == "Closed")) continue;
                string v = FormatValue(p.GetValue(o));
                if (v != null) sb.Append('\t').Append(p.Name).Append('=').Append(Escape(v));
            }
            if (o is Entity e) e.WriteSpecial(sb);
            return sb.ToString();
        }

        internal static string Fmt(double d) => d.ToString("R", CultureInfo.InvariantCulture);

        string FormatValue(object v)
        {
            switch (v)
            {
                case null: return null;
                case double d: return Fmt(d);
                case Point3d p: return Fmt(p.X) + "," + Fmt(p.Y) + "," + Fmt(p.Z);
                case Point2d p: return Fmt(p.X) + "," + Fmt(p.Y);
                case Vector3d p: return Fmt(p.X) + "," + Fmt(p.Y) + "," + Fmt(p.Z);
                case Scale3d s: return Fmt(s.X) + "," + Fmt(s.Y) + "," + Fmt(s.Z);
                case ObjectId id: return id.IsNull ? null : RefName(id);
                case Colors.Color c: return c.ToString();
                case string s: return s;
                case bool b: return b ? "1" : "0";
                case Enum en: return en.ToString();
                case int _: case short _: case long _: case byte _: return Convert.ToString(v, CultureInfo.InvariantCulture);
                default: return null;
            }
        }

        static string RefName(ObjectId id) => id.Obj is SymbolTableRecord r ? r.Name : null;

        object ParseRef(string v) => _layers.Find(v)?.ObjectId ?? _styles.Find(v)?.ObjectId ?? _dimStyles.Find(v)?.ObjectId ?? ObjectId.Null;

        object ParseValue(Type t, string v)
        {
            var ci = CultureInfo.InvariantCulture;
            if (t == typeof(string)) return v;
            if (t == typeof(double)) return double.Parse(v, ci);
            if (t == typeof(bool)) return v == "1" || v.Equals("true", StringComparison.OrdinalIgnoreCase);
            if (t == typeof(int)) return int.Parse(v, ci);
            if (t == typeof(short)) return short.Parse(v, ci);
            if (t.IsEnum) return Enum.Parse(t, v, true);
            if (t == typeof(Colors.Color)) return Colors.Color.Parse(v);
            var n = v.Split(',').Select(x => double.Parse(x, ci)).ToArray();
            if (t == typeof(Point3d)) return new Point3d(n[0], n[1], n.Length > 2 ? n[2] : 0);
            if (t == typeof(Point2d)) return new Point2d(n[0], n[1]);
            if (t == typeof(Vector3d)) return new Vector3d(n[0], n[1], n[2]);
            if (t == typeof(Scale3d)) return new Scale3d(n[0], n[1], n[2]);
            throw new Exception(ErrorStatus.InvalidInput, "cannot read " + t.Name);
        }

        ObjectId FindRecordByName(string n, string v)
        {
            SymbolTable t = n.Contains("Layer") ? _layers : n.Contains("Linetype") ? _linetypes : n.Contains("TextStyle") || n == "Dimtxsty" ? _styles :
                n.Contains("Dim") ? (SymbolTable)_dimStyles : n.Contains("Block") ? _blocks : _styles;
            return t.Find(v)?.ObjectId ?? ObjectId.Null;
        }

        static string Escape(string s) => s.Replace("\\", "\\\\").Replace("\t", "\\t").Replace("\n", "\\n").Replace("\r", "");
        static string Unescape(string s)
        {
            var sb = new StringBuilder();
            for (int i = 0; i < s.Length; i++)
            {
                if (s[i] == '\\' && i + 1 < s.Length)
                {
                    char n = s[++i];
                    sb.Append(n == 't' ? '\t' : n == 'n' ? '\n' : n);
                }
                else sb.Append(s[i]);
            }
            return sb.ToString();
        }
    }

    public static class SymbolUtilityServices
    {
        public static ObjectId GetBlockModelSpaceId(Database db) => db.ModelSpaceRecord.ObjectId;
    }

    public enum DwgVersion { Current = 0, AC1027 = 27, AC1032 = 33, Newest = 34 }
}
