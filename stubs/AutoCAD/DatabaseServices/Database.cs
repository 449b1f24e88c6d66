// Stands in for AutoCAD's .NET API (Database, transactions, layouts, HostApplicationServices).
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Autodesk.AutoCAD.Geometry;

namespace Autodesk.AutoCAD.DatabaseServices
{
    public enum FileOpenMode { OpenForReadAndReadShare = 1, OpenForReadAndWriteNoShare = 2, OpenForReadAndAllShare = 3, OpenTryForReadShare = 4 }

    public enum DuplicateRecordCloning { NotApplicable = 0, Ignore = 1, Replace = 2, XrefMangleName = 3, MangleName = 4 }

    /// <summary>The INSUNITS codes.</summary>
    public enum UnitsValue
    {
        Undefined, Inches, Feet, Miles, Millimeters, Centimeters, Meters, Kilometers, MicroInches, Mils, Yards, Angstroms,
        Nanometers, Microns, Decimeters, Dekameters, Hectometers, Gigameters, Astronomical, LightYears, Parsecs
    }

    public abstract class HostApplicationServices
    {
        /// <summary>The database commands work on; the document manager sets it.</summary>
        public static Database WorkingDatabase { get; set; }
    }

    public sealed class Database : IDisposable
    {
        private Dictionary<long, DBObject> objects = new Dictionary<long, DBObject>();
        private long nextHandle = 1;
        internal string currentLayout = "Model";

        /// <summary>
        /// Always holds what a new drawing of the metric template has: Insunits Millimeters, *Model_Space, layouts
        /// "Model" and "Layout1" (*Paper_Space), layer 0, linetypes ByBlock/ByLayer/Continuous, text style Standard.
        /// ReadDwgFile adds a file's contents to that.
        /// </summary>
        public Database(bool buildDefaultDrawing, bool noDocument)
        {
            TransactionManager = new TransactionManager(this);
            NamedObjectsDictionaryId = Add(new DBDictionary(), ObjectId.Null);
            LayoutDictionaryId = Dictionary(NamedObjectsDictionaryId).SetAt("ACAD_LAYOUT", new DBDictionary());
            BlockTableId = Add(new BlockTable(), ObjectId.Null);
            LayerTableId = Add(new LayerTable(), ObjectId.Null);
            LinetypeTableId = Add(new LinetypeTable(), ObjectId.Null);
            TextStyleTableId = Add(new TextStyleTable(), ObjectId.Null);
            AddLayout("Model", Table(BlockTableId).Add(new BlockTableRecord { Name = BlockTableRecord.ModelSpace }));
            AddLayout("Layout1", Table(BlockTableId).Add(new BlockTableRecord { Name = BlockTableRecord.PaperSpace }));
            Table(LayerTableId).Add(new LayerTableRecord { Name = "0" });
            foreach (string name in new[] { "ByBlock", "ByLayer", "Continuous" })
                Table(LinetypeTableId).Add(new LinetypeTableRecord { Name = name });
            Textstyle = Table(TextStyleTableId).Add(new TextStyleTableRecord { Name = "Standard" });
            Insunits = UnitsValue.Millimeters;
        }

        public TransactionManager TransactionManager { get; }
        public ObjectId BlockTableId { get; }
        public ObjectId LayerTableId { get; }
        public ObjectId LinetypeTableId { get; }
        public ObjectId TextStyleTableId { get; }
        public ObjectId NamedObjectsDictionaryId { get; }
        public ObjectId LayoutDictionaryId { get; }
        public UnitsValue Insunits { get; set; }
        /// <summary>The current text style.</summary>
        public ObjectId Textstyle { get; set; }

        /// <summary>The space of the current layout: model space until LayoutManager makes a paper-space layout current.</summary>
        public ObjectId CurrentSpaceId => ((Layout)Dictionary(LayoutDictionaryId).GetAt(currentLayout).Object).BlockTableRecordId;

        internal SymbolTable Table(ObjectId id) => (SymbolTable)id.Object;
        internal DBDictionary Dictionary(ObjectId id) => (DBDictionary)id.Object;
        internal BlockTableRecord Block(string name) => (BlockTableRecord)Table(BlockTableId)[name].Object;

        internal ObjectId AddLayout(string name, ObjectId blockId)
        {
            var layout = new Layout { LayoutName = name, BlockTableRecordId = blockId, TabOrder = Dictionary(LayoutDictionaryId).Count };
            return ((BlockTableRecord)blockId.Object).LayoutId = Dictionary(LayoutDictionaryId).SetAt(name, layout);
        }

        /// <summary>Puts the object in under its own handle when that is set and free, else under a new one.</summary>
        internal ObjectId Add(DBObject obj, ObjectId ownerId)
        {
            if (obj.handle == 0 || objects.ContainsKey(obj.handle))
                obj.handle = nextHandle;
            nextHandle = Math.Max(nextHandle, obj.handle + 1);
            obj.db = this;
            obj.OwnerId = ownerId;
            objects[obj.handle] = obj;
            return obj.ObjectId;
        }

        /// <summary>Frees the handles a file uses: objects holding one move above them all.</summary>
        internal void ReserveHandles(ICollection<long> handles)
        {
            nextHandle = Math.Max(nextHandle, handles.DefaultIfEmpty().Max() + 1);
            foreach (DBObject obj in objects.Values.Where(o => handles.Contains(o.handle)).ToList())
            {
                objects.Remove(obj.handle);
                objects[obj.handle = nextHandle++] = obj;
            }
        }

        public ObjectId GetObjectId(bool createIfNotFound, Handle objHandle, int identifier) =>
            objects.TryGetValue(objHandle.Value, out DBObject obj) ? obj.ObjectId : ObjectId.Null;

        /// <summary>Reads an ASCII DXF file (no DWG reader exists here).</summary>
        public void ReadDwgFile(string fileName, FileOpenMode mode, bool allowCPConversion, string password) => Dxf.DxfReader.Read(this, fileName);

        /// <summary>Adds the named linetype (case-insensitive) from its "*name,description" line in a .lin file.</summary>
        public void LoadLineTypeFile(string lineTypeName, string fileName)
        {
            string line = File.ReadAllLines(fileName).Select(l => l.Trim()).FirstOrDefault(l => l.StartsWith("*") && l.IndexOf(',') > 1 &&
                string.Equals(l.Substring(1, l.IndexOf(',') - 1).Trim(), lineTypeName, StringComparison.OrdinalIgnoreCase));
            if (line == null)
                throw new Runtime.Exception("eUndefinedLineType");
            Table(LinetypeTableId).Add(new LinetypeTableRecord { Name = line.Substring(1, line.IndexOf(',') - 1).Trim() });
        }

        /// <summary>
        /// Makes (or redefines) the block blockName from copies of the source's model space; block definitions these use
        /// are copied too, unless this database has them already.
        /// </summary>
        public ObjectId Insert(string blockName, Database source, bool preserveSourceDatabase)
        {
            BlockTableRecord block = DefineBlock(blockName, true);
            block.Units = source.Insunits;
            foreach (ObjectId id in source.Block(BlockTableRecord.ModelSpace))
                CopyEntity((Entity)id.Object, block, new IdMapping());
            return block.ObjectId;
        }

        /// <summary>Copies block definitions (or entities, into the owner block) of this database into the database that holds the owner id.</summary>
        public void WblockCloneObjects(ObjectIdCollection identifiers, ObjectId id, IdMapping mapping, DuplicateRecordCloning cloning, bool deferTranslation)
        {
            foreach (ObjectId source in identifiers)
            {
                if (source.Database != this)
                    throw new Runtime.Exception("eWrongDatabase");
                if (source.Object is BlockTableRecord block)
                    id.Database.CopyBlock(block, cloning, mapping);
                else
                    id.Database.CopyEntity((Entity)source.Object, (BlockTableRecord)id.Object, mapping);
            }
        }

        private BlockTableRecord DefineBlock(string name, bool replace)
        {
            if (!Table(BlockTableId).Has(name))
                Table(BlockTableId).Add(new BlockTableRecord { Name = name });
            BlockTableRecord block = Block(name);
            if (replace)
                block.Clear();
            return block;
        }

        private ObjectId CopyBlock(BlockTableRecord source, DuplicateRecordCloning cloning, IdMapping mapping)
        {
            bool keep = Table(BlockTableId).Has(source.Name) && cloning != DuplicateRecordCloning.Replace;
            BlockTableRecord block = DefineBlock(source.Name, !keep);
            mapping.Add(new IdPair(source.ObjectId, block.ObjectId));
            if (!keep)
            {
                block.Origin = source.Origin;
                block.Units = source.Units;
                foreach (ObjectId id in source)
                    CopyEntity((Entity)id.Object, block, mapping);
            }
            return block.ObjectId;
        }

        /// <summary>Copies an entity of another database into the block with what it needs: layer, linetype, text style, block definition, attributes, extension dictionary.</summary>
        private void CopyEntity(Entity source, BlockTableRecord target, IdMapping mapping)
        {
            Entity copy = Adopt(source);
            if (copy is BlockReference reference && reference.BlockTableRecord.Object is BlockTableRecord definition)
                reference.BlockTableRecord = CopyBlock(definition, DuplicateRecordCloning.Ignore, mapping);
            target.AppendEntity(copy);
            mapping.Add(new IdPair(source.ObjectId, copy.ObjectId));
            CopyExtensionDictionary(source, copy, mapping);
            foreach (ObjectId attribute in (source as BlockReference)?.AttributeCollection ?? Enumerable.Empty<ObjectId>())
            {
                var attributeCopy = (AttributeReference)Adopt((Entity)attribute.Object);
                ((BlockReference)copy).AttributeCollection.AppendAttribute(attributeCopy);
                mapping.Add(new IdPair(attribute, attributeCopy.ObjectId));
                CopyExtensionDictionary(attribute.Object, attributeCopy, mapping);
            }
        }

        /// <summary>A detached copy whose layer, linetype and text style exist in this database.</summary>
        private Entity Adopt(Entity source)
        {
            var copy = (Entity)source.CloneDetached();
            CopyRecord(LayerTableId, source.Database.LayerTableId, copy.Layer);
            CopyRecord(LinetypeTableId, source.Database.LinetypeTableId, copy.Linetype);
            if (copy is DBText text && !text.TextStyleId.IsNull)
                text.TextStyleId = CopyRecord(TextStyleTableId, source.Database.TextStyleTableId, text.TextStyleName);
            return copy;
        }

        /// <summary>The record of that name, copied from the source table when this one lacks it.</summary>
        private ObjectId CopyRecord(ObjectId tableId, ObjectId sourceTableId, string name)
        {
            if (!Table(tableId).Has(name) && Table(sourceTableId).Has(name))
                Table(tableId).Add((SymbolTableRecord)Table(sourceTableId)[name].Object.CloneDetached());
            return Table(tableId).Has(name) ? Table(tableId)[name] : ObjectId.Null;
        }

        private void CopyExtensionDictionary(DBObject source, DBObject copy, IdMapping mapping)
        {
            if (source.ExtensionDictionary.IsValid && !source.ExtensionDictionary.IsErased)
            {
                copy.CreateExtensionDictionary();
                CopyEntries(Dictionary(source.ExtensionDictionary), Dictionary(copy.ExtensionDictionary), mapping);
            }
        }

        private void CopyEntries(DBDictionary source, DBDictionary target, IdMapping mapping)
        {
            foreach (DBDictionaryEntry entry in source)
            {
                DBObject item = entry.Value.Object.CloneDetached();
                target.SetAt(entry.Key, item);
                mapping.Add(new IdPair(entry.Value, item.ObjectId));
                if (item is DBDictionary dictionary)
                    CopyEntries((DBDictionary)entry.Value.Object, dictionary, mapping);
            }
        }

        /// <summary>What a transaction may change: which objects there are, the state of each, and the database's own settings.</summary>
        internal sealed class State
        {
            internal Dictionary<long, DBObject> Objects;
            internal List<KeyValuePair<DBObject, DBObject>> Copies;
            internal object[] Settings;
        }

        internal State Save() => new State
        {
            Objects = new Dictionary<long, DBObject>(objects),
            Copies = objects.Values.Select(o => new KeyValuePair<DBObject, DBObject>(o, o.Snapshot())).ToList(),
            Settings = new object[] { Insunits, Textstyle, currentLayout }
        };

        internal void Restore(State state)
        {
            foreach (DBObject added in objects.Values.Except(state.Objects.Values))
                added.db = null;
            objects = new Dictionary<long, DBObject>(state.Objects);
            state.Copies.ForEach(pair => pair.Key.Restore(pair.Value));
            Insunits = (UnitsValue)state.Settings[0];
            Textstyle = (ObjectId)state.Settings[1];
            currentLayout = (string)state.Settings[2];
        }

        public void Dispose() { }
    }

    public class TransactionManager
    {
        private readonly Database database;
        private readonly List<Transaction> active = new List<Transaction>();

        internal TransactionManager(Database database) { this.database = database; }

        public Transaction TopTransaction => active.LastOrDefault();

        /// <summary>Transactions nest; each remembers the database as it was when it started.</summary>
        public Transaction StartTransaction()
        {
            var transaction = new Transaction(this, database.Save());
            active.Add(transaction);
            return transaction;
        }

        internal void End(Transaction transaction, Database.State undo)
        {
            if (undo != null)
                database.Restore(undo);
            active.Remove(transaction);
        }
    }

    public class Transaction : IDisposable
    {
        private readonly TransactionManager manager;
        private Database.State state;
        private readonly HashSet<DBObject> opened = new HashSet<DBObject>();

        internal Transaction(TransactionManager manager, Database.State state)
        {
            this.manager = manager;
            this.state = state;
        }

        public DBObject GetObject(ObjectId id, OpenMode mode) => GetObject(id, mode, false);

        public DBObject GetObject(ObjectId id, OpenMode mode, bool openErased)
        {
            if (id.IsNull)
                throw new Runtime.Exception("eNullObjectId");
            if (!id.IsValid || (id.IsErased && !openErased))
                throw new Runtime.Exception("eWasErased");
            // An object opened for write stays so until the transaction ends, whatever mode it is opened in again.
            id.Object.IsWriteEnabled |= mode == OpenMode.ForWrite;
            opened.Add(id.Object);
            return id.Object;
        }

        /// <summary>AppendEntity, Add, SetAt and AppendAttribute put objects in the database already; an abort takes them out.</summary>
        public void AddNewlyCreatedDBObject(DBObject obj, bool add) { }

        public void Commit() => End(state = null);

        /// <summary>Undoes everything done since the transaction started.</summary>
        public void Abort()
        {
            End(state);
            state = null;
        }

        /// <summary>Ends the transaction (undoing what it did, given the state it started from) and closes what it opened.</summary>
        private void End(Database.State undo)
        {
            manager.End(this, undo);
            foreach (DBObject obj in opened)
                obj.IsWriteEnabled = false;
        }

        public void Dispose() => Abort();
    }

    public class Layout : DBObject
    {
        public string LayoutName { get; set; } = "";
        public ObjectId BlockTableRecordId { get; internal set; }
        public int TabOrder { get; set; }
        /// <summary>(0,0): no paper was ever set up for plotting here.</summary>
        public Point2d PlotPaperSize { get; internal set; }
    }

    public class LayoutManager
    {
        private readonly Database database;

        private LayoutManager(Database database) { this.database = database; }

        /// <summary>The layouts of the working database.</summary>
        public static LayoutManager Current => new LayoutManager(HostApplicationServices.WorkingDatabase);

        private DBDictionary Layouts => database.Dictionary(database.LayoutDictionaryId);

        public string CurrentLayout
        {
            get => database.currentLayout;
            set => database.currentLayout = ((Layout)Layouts.GetAt(value).Object).LayoutName;
        }

        public ObjectId GetLayoutId(string name) => Layouts.Contains(name) ? Layouts.GetAt(name) : ObjectId.Null;

        /// <summary>A new layout with its own paper-space block (*Paper_Space0, *Paper_Space1, ...).</summary>
        public ObjectId CreateLayout(string newName)
        {
            if (Layouts.Contains(newName))
                throw new Runtime.Exception("eDuplicateKey");
            SymbolTable blocks = database.Table(database.BlockTableId);
            int n = 0;
            while (blocks.Has(BlockTableRecord.PaperSpace + n))
                n++;
            return database.AddLayout(newName, blocks.Add(new BlockTableRecord { Name = BlockTableRecord.PaperSpace + n }));
        }
    }
}
