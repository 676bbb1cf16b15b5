// Stand-in for the CAD host's drawing database (Autodesk.AutoCAD.DatabaseServices): object ids,
// transactions, symbol tables and the database itself, all in memory. Not the host: only what
// TORLERO calls.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;
using Autodesk.AutoCAD.GraphicsInterface;
using Exception = Autodesk.AutoCAD.Runtime.Exception;

namespace Autodesk.AutoCAD.DatabaseServices
{
    public enum OpenMode { ForRead = 0, ForWrite = 1, ForNotify = 2 }
    public enum FileOpenMode { OpenForReadAndReadShare = 1, OpenForReadAndWriteNoShare = 2, OpenForReadAndAllShare = 3, OpenTryForReadShare = 4 }

    public struct Handle
    {
        public long Value { get; }
        public Handle(long value) { Value = value; }
        public override string ToString() => Value.ToString("X");
    }

    public struct ObjectId : IComparable<ObjectId>
    {
        internal readonly DBObject Obj;
        internal ObjectId(DBObject obj) { Obj = obj; }
        public static readonly ObjectId Null = new ObjectId(null);
        public bool IsNull => Obj == null;
        public bool IsValid => Obj != null;
        public bool IsErased => Obj != null && Obj.IsErased;
        public bool IsEffectivelyErased => Obj != null && (Obj.IsErased || (Obj.Owner != null && Obj.Owner.IsErased));
        public RXClass ObjectClass => Obj == null ? null : RXClass.GetClass(Obj.GetType());
        public Database Database => Obj?.Database;
        /// <summary>
        /// Holds the object's handle value in this stub, where the host gives a native object
        /// pointer.
        /// </summary>
        public long OldIdPtr => Obj == null ? 0 : Obj.Handle.Value;
        /// <summary>
        /// Returns the object directly in this stub, ignoring mode and needing no transaction. The
        /// host opens it through the top transaction and throws when none is active.
        /// </summary>
        public DBObject GetObject(OpenMode mode) => Obj;
        public static bool operator ==(ObjectId a, ObjectId b) => ReferenceEquals(a.Obj, b.Obj);
        public static bool operator !=(ObjectId a, ObjectId b) => !ReferenceEquals(a.Obj, b.Obj);
        public override bool Equals(object o) => o is ObjectId id && id == this;
        public override int GetHashCode() => Obj == null ? 0 : Obj.GetHashCode();
        public int CompareTo(ObjectId other) => OldIdPtr.CompareTo(other.OldIdPtr);
        public override string ToString() => "(" + (Obj == null ? "0" : Obj.Handle.Value.ToString()) + ")";
    }

    public class ObjectIdCollection : IEnumerable<ObjectId>
    {
        readonly List<ObjectId> _ids = new List<ObjectId>();
        public ObjectIdCollection() { }
        public ObjectIdCollection(ObjectId[] ids) { _ids.AddRange(ids); }
        public int Count => _ids.Count;
        public int Add(ObjectId id) { _ids.Add(id); return _ids.Count - 1; }
        public IEnumerator<ObjectId> GetEnumerator() => _ids.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => _ids.GetEnumerator();
    }

    public class DBObjectCollection : IEnumerable<DBObject>, IDisposable
    {
        readonly List<DBObject> _items = new List<DBObject>();
        public int Add(DBObject o) { _items.Add(o); return _items.Count - 1; }
        public void Dispose() { }
        public IEnumerator<DBObject> GetEnumerator() => _items.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => _items.GetEnumerator();
    }

    /// <summary>Base of every object that can live in a database.</summary>
    public abstract class DBObject : Drawable
    {
        public Database Database { get; internal set; }
        internal DBObject Owner;
        internal long HandleValue;
        bool _erased;
        public ObjectId ObjectId => Database == null ? ObjectId.Null : new ObjectId(this);
        public Handle Handle => new Handle(HandleValue);
        public bool IsErased => _erased;
        /// <summary>
        /// Every object starts write-enabled and stays so, whatever mode it was opened in. In the
        /// host, an object opened ForRead is not write-enabled until UpgradeOpen.
        /// </summary>
        public bool IsWriteEnabled { get; internal set; } = true;
        public bool IsDisposed { get; private set; }

        public void Erase() { Erase(true); }
        /// <summary>
        /// This stub does no write-open check. The host throws when erasing an object that is not
        /// open for write.
        /// </summary>
        public virtual void Erase(bool erasing)
        {
            if (_erased == erasing) return;
            _erased = erasing;
            Database?.Tracked(this, erasing ? TrackKind.Erased : TrackKind.Unerased);
        }
        public void UpgradeOpen() { IsWriteEnabled = true; }
        /// <summary>
        /// Empty in this stub, so IsWriteEnabled stays true. The host returns the object to
        /// read-only.
        /// </summary>
        public void DowngradeOpen() { }
        public override void Dispose() { IsDisposed = true; }

        /// <summary>A copy not in any database.</summary>
        public virtual object Clone()
        {
            var c = (DBObject)MemberwiseClone();
            c.Database = null; c.Owner = null; c.HandleValue = 0; c._erased = false;
            c.CopyInto(c);
            return c;
        }
        /// <summary>Gives a clone its own copies of mutable lists.</summary>
        internal virtual void CopyInto(DBObject copy) { }
    }

    public enum TrackKind { Added, Erased, Unerased }

    public sealed class TransactionManager
    {
        readonly Database _db;
        internal readonly List<Transaction> Stack = new List<Transaction>();
        internal TransactionManager(Database db) { _db = db; }
        public Transaction StartTransaction() { var t = new Transaction(this); Stack.Add(t); return t; }
        public Transaction TopTransaction => Stack.Count == 0 ? null : Stack[Stack.Count - 1];
        public DBObject GetObject(ObjectId id, OpenMode mode, bool openErased)
        {
            if (id.IsNull) throw new Exception(ErrorStatus.NullObjectId);
            if (id.IsErased && !openErased) throw new Exception(ErrorStatus.WasErased);
            return id.Obj;
        }
    }

    /// <summary>Records what it added and erased, so that Abort (or Dispose without Commit) undoes it.</summary>
    public class Transaction : IDisposable
    {
        readonly TransactionManager _tm;
        internal readonly List<KeyValuePair<DBObject, TrackKind>> Log = new List<KeyValuePair<DBObject, TrackKind>>();
        bool _done;
        internal Transaction(TransactionManager tm) { _tm = tm; }
        public DBObject GetObject(ObjectId id, OpenMode mode) => _tm.GetObject(id, mode, false);
        /// <summary>
        /// mode and forceOpenOnLockedLayer are ignored here, so opening an entity on a locked layer
        /// for write never throws, as it does in the host.
        /// </summary>
        public DBObject GetObject(ObjectId id, OpenMode mode, bool openErased, bool forceOpenOnLockedLayer) => _tm.GetObject(id, mode, openErased);
        /// <summary>
        /// Empty in this stub: a new object is logged with the top transaction when a table or
        /// block attaches it. The host needs this call before the transaction takes charge of a new
        /// object.
        /// </summary>
        public void AddNewlyCreatedDBObject(DBObject obj, bool add) { }

        public void Commit()
        {
            if (_done) return;
            _done = true;
            _tm.Stack.Remove(this);
            var parent = _tm.TopTransaction;
            if (parent != null) parent.Log.AddRange(Log);
        }

        public void Abort()
        {
            if (_done) return;
            _done = true;
            _tm.Stack.Remove(this);
            for (int i = Log.Count - 1; i >= 0; i--)
            {
                var o = Log[i].Key;
                switch (Log[i].Value)
                {
                    case TrackKind.Added: o.Database?.Detach(o); break;
                    case TrackKind.Erased: o.Erase(false); break;
                    case TrackKind.Unerased: o.Erase(true); break;
                }
            }
            Log.Clear();
        }

        public void Dispose() { if (!_done) Abort(); }
    }

    public enum DxfCode { Operator = -4, Start = 0, Text = 1, BlockName = 2, LayerName = 8, Color = 62 }

    public struct TypedValue
    {
        public short TypeCode { get; }
        public object Value { get; }
        public TypedValue(int typeCode, object value) { TypeCode = (short)typeCode; Value = value; }
    }

    public static class HostApplicationServices
    {
        public static Database WorkingDatabase { get; set; }
        public static HostServices Current { get; } = new HostServices();
    }

    public enum FindFileHint { Default = 0, FontFile = 1, CompiledShapeFile = 2, TrueTypeFontFile = 3, EmbeddedImageFile = 4, XRefDrawing = 5, PatternFile = 6, ARXApplication = 7, FontMapFile = 8, UnderlayFile = 9 }

    public class HostServices
    {
        /// <summary>Finds a file by name: as given, beside the working drawing, in the current folder or the folders of the host's support path.</summary>
        public string FindFile(string fileName, Database db, FindFileHint hint)
        {
            // The hint argument is ignored here, so every kind of file is searched the same way.
            // The host uses the hint to choose where to look.
            if (System.IO.File.Exists(fileName)) return System.IO.Path.GetFullPath(fileName);
            var support = ((ApplicationServices.HostPreferences)ApplicationServices.Application.Preferences).Files.SupportPath.Split(';');
            foreach (var dir in new[] { System.IO.Path.GetDirectoryName(db?.Filename ?? "") ?? "", Environment.CurrentDirectory }.Concat(support))
            {
                if (dir == "") continue;
                string p = System.IO.Path.Combine(dir, fileName);
                if (System.IO.File.Exists(p)) return p;
            }
            throw new Exception(ErrorStatus.FileNotFound, fileName);
        }
    }

    // ---------------------------------------------------------------- symbol tables

    public abstract class SymbolTableRecord : DBObject
    {
        string _name = "";
        public string Name
        {
            get => _name;
            set
            {
                if (Owner is SymbolTable t && t.Records.Any(r => r != this && !r.IsErased && string.Equals(r.Name, value, StringComparison.OrdinalIgnoreCase)))
                    throw new Exception(ErrorStatus.DuplicateRecordName);
                _name = value;
            }
        }
    }

    public abstract class SymbolTable : DBObject, IEnumerable<ObjectId>
    {
        internal readonly List<SymbolTableRecord> Records = new List<SymbolTableRecord>();

        internal SymbolTableRecord Find(string name) =>
            Records.FirstOrDefault(r => !r.IsErased && string.Equals(r.Name, name, StringComparison.OrdinalIgnoreCase));

        public bool Has(string key) => Find(key) != null;

        public ObjectId this[string key]
        {
            get
            {
                var r = Find(key);
                if (r == null) throw new Exception(ErrorStatus.KeyNotFound, key);
                return r.ObjectId;
            }
        }

        public ObjectId Add(SymbolTableRecord rec)
        {
            if (Has(rec.Name)) throw new Exception(ErrorStatus.DuplicateRecordName, rec.Name);
            rec.Owner = this;
            Records.Add(rec);
            Database.Attach(rec);
            return rec.ObjectId;
        }

        public IEnumerator<ObjectId> GetEnumerator() => Records.Where(r => !r.IsErased).Select(r => r.ObjectId).ToList().GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public sealed class BlockTable : SymbolTable { }
    public sealed class LayerTable : SymbolTable { }
    public sealed class LinetypeTable : SymbolTable { }
    public sealed class TextStyleTable : SymbolTable { }
    public sealed class DimStyleTable : SymbolTable { }

    public sealed class LayerTableRecord : SymbolTableRecord
    {
        public Colors.Color Color { get; set; } = Colors.Color.FromColorIndex(Colors.ColorMethod.ByAci, 7);
        public ObjectId LinetypeObjectId { get; set; }
        public bool IsOff { get; set; }
        public bool IsFrozen { get; set; }
    }

    public sealed class LinetypeTableRecord : SymbolTableRecord
    {
        public string AsciiDescription { get; set; } = "";
    }

    public sealed class TextStyleTableRecord : SymbolTableRecord
    {
        public string FileName { get; set; } = "txt";
    }

    /// <summary>A view: direction, target and twist (the stand-in's current view is the plan view, so DCS = WCS).</summary>
    public sealed class ViewTableRecord : SymbolTableRecord
    {
        public Vector3d ViewDirection { get; set; } = Vector3d.ZAxis;
        public Point3d Target { get; set; } = Point3d.Origin;
        public double ViewTwist { get; set; }
    }

    public sealed class DimStyleTableRecord : SymbolTableRecord
    {
        public double Dimasz { get; set; } = 2.5;
        public double Dimtxt { get; set; } = 2.5;
        public double Dimscale { get; set; } = 1;
        public double Dimgap { get; set; } = 0.625;
        public double Dimexo { get; set; } = 0.625;
        public double Dimexe { get; set; } = 1.25;
        public double Dimdli { get; set; } = 3.75;
        public double Dimtsz { get; set; }
        public double Dimfxlen { get; set; } = 1;
        public bool DimfxlenOn { get; set; }
        public bool Dimtix { get; set; }
        public bool Dimtih { get; set; }
        public int Dimtad { get; set; } = 1;
        public int Dimjust { get; set; }
        public int Dimdec { get; set; } = 2;
        public ObjectId Dimtxsty { get; set; }
        public Colors.Color Dimclrt { get; set; } = Colors.Color.FromColorIndex(Colors.ColorMethod.ByBlock, 0);
        public Colors.Color Dimclre { get; set; } = Colors.Color.FromColorIndex(Colors.ColorMethod.ByBlock, 0);
        public Colors.Color Dimclrd { get; set; } = Colors.Color.FromColorIndex(Colors.ColorMethod.ByBlock, 0);
    }

    public sealed class BlockTableRecord : SymbolTableRecord, IEnumerable<ObjectId>
    {
        public const string ModelSpace = "*Model_Space";
        public const string PaperSpace = "*Paper_Space";
        internal readonly List<Entity> Entities = new List<Entity>();
        public Point3d Origin { get; set; } = Point3d.Origin;
        public bool IsLayout => Name.StartsWith("*Model_Space", StringComparison.OrdinalIgnoreCase) || Name.StartsWith("*Paper_Space", StringComparison.OrdinalIgnoreCase);
        public bool IsAnonymous => Name.StartsWith("*") && !IsLayout;
        /// <summary>Dynamic when it carries parameters; a stand-in drawing marks that with the block's Dynamic flag.</summary>
        public bool IsDynamicBlock { get; set; }
        public ObjectId LayoutId { get; set; }

        public ObjectId AppendEntity(Entity ent)
        {
            if (ent.Owner != null) throw new Exception(ErrorStatus.InvalidInput, "already owned");
            ent.Owner = this;
            Entities.Add(ent);
            Database.Attach(ent);
            return ent.ObjectId;
        }

        public ObjectIdCollection GetBlockReferenceIds(bool directOnly, bool forceValidity)
        {
            // directOnly and forceValidity are ignored here. Only references placed directly in
            // some block are collected, as the host does only when directOnly is true.
            var ids = new ObjectIdCollection();
            if (Database == null) return ids;
            foreach (var btr in Database.BlockRecords())
                foreach (var e in btr.Entities)
                    if (!e.IsErased && e is BlockReference br && br.BlockRecord == this) ids.Add(br.ObjectId);
            return ids;
        }

        public IEnumerator<ObjectId> GetEnumerator() => Entities.Where(e => !e.IsErased).Select(e => e.ObjectId).ToList().GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }
}

namespace Autodesk.AutoCAD.DatabaseServices.Filters
{
    /// <summary>Base of the host's spatial and layer filters (none are used by the add-in).</summary>
    public abstract class Filter : DBObject { }
}
