// Stands in for AutoCAD's .NET API (DBObject, Entity, ids, handles, symbol tables, dictionaries, xrecords, collections).
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Reflection;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;

namespace Autodesk.AutoCAD.DatabaseServices
{
    /// <summary>
    /// An in-memory imitation of AutoCAD's object model, in which an ObjectId holds a reference to
    /// its object and two ids are equal only when they hold the same object. A database hands out
    /// the handles. Symbol tables, block records and dictionaries keep lists of ids and leave
    /// erased entries out of lookups and enumeration. Snapshot and Restore copy every field found
    /// by reflection, with List fields copied as new lists, so a transaction can put objects back
    /// as they were when it started.
    /// </summary>
    public enum OpenMode { ForRead = 0, ForWrite = 1, ForNotify = 2 }

    /// <summary>
    /// Only a few of AutoCAD's group codes are defined here, so any other code has to be passed as
    /// a plain number.
    /// </summary>
    public enum DxfCode { Start = 0, Text = 1, BlockName = 2, Handle = 5, LinetypeName = 6, TextStyleName = 7, LayerName = 8, Real = 40, Int16 = 70, Int32 = 90 }

    public struct Handle
    {
        public Handle(long value) { Value = value; }
        public long Value { get; }
        /// <summary>Upper-case hex, as DXF writes it.</summary>
        public override string ToString() => Value.ToString("X");
    }

    /// <summary>Names one object of a database; here it holds the object itself.</summary>
    public struct ObjectId : IEquatable<ObjectId>
    {
        internal ObjectId(DBObject obj) { Object = obj; }
        internal DBObject Object { get; }
        public static ObjectId Null => default;
        public bool IsNull => Object == null;
        /// <summary>False for the null id and for an object taken out of its database again (an undone add).</summary>
        public bool IsValid => Object?.Database != null;
        public bool IsErased => Object != null && Object.IsErased;
        public Database Database => Object?.Database;
        public Handle Handle => Object?.Handle ?? default;
        public RXClass ObjectClass => Object == null ? null : RXObject.GetClass(Object.GetType());

        /// <summary>Opens the object through the top transaction of its database.</summary>
        public DBObject GetObject(OpenMode mode) =>
            (Database?.TransactionManager.TopTransaction ?? throw new Runtime.Exception("eNoActiveTransactions")).GetObject(this, mode);

        public bool Equals(ObjectId other) => ReferenceEquals(Object, other.Object);
        public override bool Equals(object obj) => obj is ObjectId id && Equals(id);
        public override int GetHashCode() => Object == null ? 0 : System.Runtime.CompilerServices.RuntimeHelpers.GetHashCode(Object);
        public static bool operator ==(ObjectId a, ObjectId b) => a.Equals(b);
        public static bool operator !=(ObjectId a, ObjectId b) => !a.Equals(b);
        public override string ToString() => "(" + Handle + ")";
    }

    public abstract class DBObject : RXObject
    {
        private static readonly Dictionary<Type, FieldInfo[]> FieldCache = new Dictionary<Type, FieldInfo[]>();
        internal Database db;
        internal long handle;
        private bool erased;

        public ObjectId ObjectId => db == null ? ObjectId.Null : new ObjectId(this);
        public ObjectId Id => ObjectId;
        public ObjectId OwnerId { get; internal set; }
        public Database Database => db;
        public Handle Handle => new Handle(handle);
        public ObjectId ExtensionDictionary { get; internal set; }
        public bool IsErased => erased;
        /// <summary>Only the open mode is tracked (set by opening for write or upgrading, cleared when the transaction ends): every object can be changed.</summary>
        public bool IsWriteEnabled { get; internal set; }
        /// <summary>Throws for an object that is open for write already, as AutoCAD does.</summary>
        public void UpgradeOpen() => IsWriteEnabled = IsWriteEnabled ? throw new Runtime.Exception("eWasOpenForWrite") : true;
        public void DowngradeOpen() => IsWriteEnabled = false;

        /// <summary>Needs the object in a database; an existing dictionary is kept.</summary>
        public void CreateExtensionDictionary()
        {
            if (!ExtensionDictionary.IsValid)
                ExtensionDictionary = db.Add(new DBDictionary(), ObjectId);
        }

        public void Erase() => Erase(true);
        public virtual void Erase(bool erasing) => erased = erasing;

        internal static FieldInfo[] Fields(Type type)
        {
            lock (FieldCache)
            {
                if (!FieldCache.TryGetValue(type, out FieldInfo[] fields))
                {
                    var list = new List<FieldInfo>();
                    for (Type t = type; t != typeof(RXObject); t = t.BaseType)
                        list.AddRange(t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly));
                    FieldCache[type] = fields = list.ToArray();
                }
                return fields;
            }
        }

        /// <summary>A member-wise copy whose lists are copies too: the state a transaction restores on abort.</summary>
        internal DBObject Snapshot()
        {
            var copy = (DBObject)MemberwiseClone();
            copy.CopyLists();
            return copy;
        }

        internal void Restore(DBObject snapshot)
        {
            foreach (FieldInfo field in Fields(GetType()))
                field.SetValue(this, field.GetValue(snapshot));
            CopyLists();
        }

        private void CopyLists()
        {
            foreach (FieldInfo field in Fields(GetType()))
                if (field.FieldType.IsGenericType && field.FieldType.GetGenericTypeDefinition() == typeof(List<>))
                    field.SetValue(this, Activator.CreateInstance(field.FieldType, field.GetValue(this)));
        }

        /// <summary>A copy that belongs to no database and owns nothing.</summary>
        internal virtual DBObject CloneDetached()
        {
            DBObject copy = Snapshot();
            copy.db = null;
            copy.handle = 0;
            copy.erased = copy.IsWriteEnabled = false;
            copy.OwnerId = copy.ExtensionDictionary = ObjectId.Null;
            return copy;
        }
    }

    public abstract class Entity : DBObject
    {
        public string Layer { get; set; } = "0";
        public string Linetype { get; set; } = "ByLayer";

        /// <summary>The box around the entity; an entity without geometry has none.</summary>
        public virtual Extents3d GeometricExtents => throw new Runtime.Exception("eInvalidExtents");

        /// <summary>The box, or null where GeometricExtents throws.</summary>
        public Extents3d? Bounds
        {
            get
            {
                try { return GeometricExtents; }
                catch (Runtime.Exception) { return null; }
            }
        }

        public void SetDatabaseDefaults() => SetDatabaseDefaults(HostApplicationServices.WorkingDatabase);

        /// <summary>
        /// The database argument is ignored and the values are fixed, whereas AutoCAD takes the
        /// entity's layer, linetype and other properties from that database's current settings.
        /// </summary>
        public virtual void SetDatabaseDefaults(Database database)
        {
            Layer = "0";
            Linetype = "ByLayer";
        }

        /// <summary>
        /// An entity type that does not override this stays where it is, whereas AutoCAD moves its
        /// geometry by the matrix.
        /// </summary>
        public virtual void TransformBy(Matrix3d transform) { }

        internal static Extents3d Box(IEnumerable<Point3d> points)
        {
            List<Point3d> list = points.ToList();
            var box = list.Count > 0 ? new Extents3d(list[0], list[0]) : throw new Runtime.Exception("eInvalidExtents");
            foreach (Point3d p in list)
                box.AddPoint(p);
            return box;
        }

        /// <summary>The angle the transform turns the X axis by, and its scale along X.</summary>
        internal static (double Angle, double Scale) RotationAndScale(Matrix3d m)
        {
            Vector3d x = Vector3d.XAxis.TransformBy(m);
            return (Math.Atan2(x.Y, x.X), x.Length);
        }
    }

    public abstract class SymbolTableRecord : DBObject
    {
        public string Name { get; set; } = "";
    }

    public abstract class SymbolTable : DBObject, IEnumerable<ObjectId>
    {
        private List<ObjectId> records = new List<ObjectId>();

        /// <summary>Names are compared case-insensitively, as AutoCAD does.</summary>
        public bool Has(string name) => Find(name) != null;
        public ObjectId this[string name] => Find(name)?.ObjectId ?? throw new Runtime.Exception("eKeyNotFound");

        public ObjectId Add(SymbolTableRecord record)
        {
            if (Has(record.Name))
                throw new Runtime.Exception("eDuplicateRecordName");
            records.Add(db.Add(record, ObjectId));
            return record.ObjectId;
        }

        private SymbolTableRecord Find(string name) => this.Select(id => (SymbolTableRecord)id.Object)
            .FirstOrDefault(r => string.Equals(r.Name, name, StringComparison.OrdinalIgnoreCase));

        public IEnumerator<ObjectId> GetEnumerator() => records.Where(id => !id.IsErased).ToList().GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public class BlockTable : SymbolTable { }
    public class LayerTable : SymbolTable { }
    public class LinetypeTable : SymbolTable { }
    public class TextStyleTable : SymbolTable { }
    public class LayerTableRecord : SymbolTableRecord { }
    public class TextStyleTableRecord : SymbolTableRecord { }
    public class LinetypeTableRecord : SymbolTableRecord { }

    /// <summary>A block definition or a space: an owner of entities.</summary>
    public class BlockTableRecord : SymbolTableRecord, IEnumerable<ObjectId>
    {
        public const string ModelSpace = "*Model_Space";
        public const string PaperSpace = "*Paper_Space";
        private List<ObjectId> entities = new List<ObjectId>();

        public Point3d Origin { get; set; }
        public UnitsValue Units { get; set; }
        public ObjectId LayoutId { get; internal set; }

        /// <summary>
        /// An entity that already belongs to a database is not rejected here; it is added again,
        /// under a new handle if its own is taken. AutoCAD refuses such an entity with
        /// eAlreadyInDb.
        /// </summary>
        public ObjectId AppendEntity(Entity entity)
        {
            entities.Add(db.Add(entity, ObjectId));
            return entity.ObjectId;
        }

        /// <summary>Erases the entities, as redefining a block does.</summary>
        internal void Clear()
        {
            entities.ForEach(id => id.Object.Erase());
            entities.Clear();
        }

        /// <summary>The ids of the entities that are not erased.</summary>
        public IEnumerator<ObjectId> GetEnumerator() => entities.Where(id => !id.IsErased).ToList().GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public struct DBDictionaryEntry
    {
        public DBDictionaryEntry(string key, ObjectId value) { Key = key; Value = value; }
        public string Key { get; }
        public ObjectId Value { get; }
    }

    /// <summary>Keys are compared case-insensitively.</summary>
    public class DBDictionary : DBObject, IEnumerable<DBDictionaryEntry>
    {
        private List<DBDictionaryEntry> entries = new List<DBDictionaryEntry>();

        private int IndexOf(string key) => entries.FindIndex(e => string.Equals(e.Key, key, StringComparison.OrdinalIgnoreCase) && !e.Value.IsErased);
        public int Count => Enumerable.Count(this);
        public bool Contains(string key) => IndexOf(key) >= 0;
        public ObjectId GetAt(string key) => Contains(key) ? entries[IndexOf(key)].Value : throw new Runtime.Exception("eKeyNotFound");

        /// <summary>Adds the object to the database when it isn't yet; an entry with the same key is replaced (its object erased).</summary>
        public ObjectId SetAt(string searchKey, DBObject newValue)
        {
            if (newValue.Database == null)
                db.Add(newValue, ObjectId);
            newValue.OwnerId = ObjectId;
            // Looked up once: an erased entry no longer counts as present.
            int index = IndexOf(searchKey);
            if (index >= 0)
            {
                if (entries[index].Value != newValue.ObjectId)
                    entries[index].Value.Object.Erase();
                entries.RemoveAt(index);
            }
            entries.Add(new DBDictionaryEntry(searchKey, newValue.ObjectId));
            return newValue.ObjectId;
        }

        internal override DBObject CloneDetached()
        {
            var copy = (DBDictionary)base.CloneDetached();
            copy.entries.Clear();
            return copy;
        }

        public IEnumerator<DBDictionaryEntry> GetEnumerator() => entries.Where(e => !e.Value.IsErased).ToList().GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public struct TypedValue
    {
        public TypedValue(int typeCode, object value) { TypeCode = (short)typeCode; Value = value; }
        public short TypeCode { get; }
        public object Value { get; }
        public override string ToString() => "(" + TypeCode + "," + Value + ")";
    }

    public sealed class ResultBuffer : IEnumerable<TypedValue>, IDisposable
    {
        private readonly List<TypedValue> values;
        public ResultBuffer(params TypedValue[] values) { this.values = values.ToList(); }
        public void Add(TypedValue value) => values.Add(value);
        public TypedValue[] AsArray() => values.ToArray();
        public IEnumerator<TypedValue> GetEnumerator() => values.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
        public void Dispose() { }
    }

    public class Xrecord : DBObject
    {
        private TypedValue[] data;

        /// <summary>A new buffer each time, as AutoCAD hands out.</summary>
        public ResultBuffer Data { get => data == null ? null : new ResultBuffer(data); set => data = value?.AsArray(); }
    }

    public class DBObjectCollection : Collection<DBObject>, IDisposable
    {
        public void Dispose() { }
    }

    public class ObjectIdCollection : Collection<ObjectId>
    {
        public ObjectIdCollection() { }
        public ObjectIdCollection(ObjectId[] ids) : base(ids.ToList()) { }
    }

    public struct IdPair
    {
        internal IdPair(ObjectId key, ObjectId value) { Key = key; Value = value; }
        public ObjectId Key { get; }
        public ObjectId Value { get; }
    }

    /// <summary>Source id to copy id, filled by WblockCloneObjects.</summary>
    public class IdMapping : IEnumerable<IdPair>, IDisposable
    {
        private readonly Dictionary<ObjectId, IdPair> pairs = new Dictionary<ObjectId, IdPair>();
        public IdPair this[ObjectId key] => pairs.TryGetValue(key, out IdPair pair) ? pair : throw new Runtime.Exception("eKeyNotFound");
        public void Add(IdPair pair) => pairs[pair.Key] = pair;
        public IEnumerator<IdPair> GetEnumerator() => pairs.Values.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
        public void Dispose() { }
    }
}
