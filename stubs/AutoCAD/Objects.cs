// Stand-in for AutoCAD: object ids, database objects, dictionaries and symbol tables of the
// in-memory drawing. Erased objects stay in memory but drop out of every table and dictionary.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

using Autodesk.AutoCAD.Runtime;

using Exception = Autodesk.AutoCAD.Runtime.Exception;

namespace Autodesk.AutoCAD.DatabaseServices
{
    public struct ObjectId
    {
        internal readonly DBObject Object;

        internal ObjectId(DBObject obj)
        {
            Object = obj;
        }

        public static ObjectId Null => default(ObjectId);
        public bool IsNull => Object == null;
        public Database Database => Object?.Database;
        public RXClass ObjectClass => RXObject.GetClass(Object.GetType());

        public DBObject GetObject(OpenMode mode) => Database.TransactionManager.TopTransaction.GetObject(this, mode);

        public override bool Equals(object obj) => obj is ObjectId id && id.Object == Object;
        public override int GetHashCode() => Object?.GetHashCode() ?? 0;
        public static bool operator ==(ObjectId a, ObjectId b) => a.Object == b.Object;
        public static bool operator !=(ObjectId a, ObjectId b) => a.Object != b.Object;
    }

    public class ObjectIdCollection : IEnumerable
    {
        readonly List<ObjectId> ids = new List<ObjectId>();

        public void Add(ObjectId id) => ids.Add(id);
        public IEnumerator GetEnumerator() => ids.GetEnumerator();
    }

    public class DBObjectCollection : List<DBObject>, IDisposable
    {
        public void Dispose() => Clear();
    }

    public abstract class DBObject : IDisposable
    {
        public ObjectId ObjectId { get; internal set; }
        public ObjectId OwnerId { get; internal set; }
        public Database Database { get; internal set; }
        public ObjectId ExtensionDictionary { get; private set; }
        public bool IsErased { get; private set; }
        public bool IsWriteEnabled { get; internal set; }

        /// <summary>
        /// UpgradeOpen here only sets the flag, whereas AutoCAD throws eOnLockedLayer for an entity
        /// on a locked layer.
        /// </summary>
        public void UpgradeOpen() => IsWriteEnabled = true;

        public void Erase()
        {
            if (!IsWriteEnabled)
                throw new Exception(ErrorStatus.NotOpenForWrite);
            IsErased = true;
        }

        public void CreateExtensionDictionary()
        {
            if (ExtensionDictionary.IsNull)
                ExtensionDictionary = Database.AddObject(new DBDictionary(), ObjectId);
        }

        /// <summary>
        /// Dispose does nothing here, whereas in AutoCAD it releases the native object and deletes
        /// one that was never added to a database.
        /// </summary>
        public void Dispose() { }

        internal virtual void SetDefaults() { }

        internal virtual DBObject Clone()
        {
            var copy = (DBObject)MemberwiseClone();
            copy.ObjectId = copy.OwnerId = copy.ExtensionDictionary = ObjectId.Null;
            copy.Database = null;
            copy.IsErased = copy.IsWriteEnabled = false;
            return copy;
        }
    }

    public struct DBDictionaryEntry
    {
        public DBDictionaryEntry(string key, ObjectId value)
        {
            Key = key;
            Value = value;
        }

        public string Key { get; }
        public ObjectId Value { get; }
    }

    public class DBDictionary : DBObject, IEnumerable<DBDictionaryEntry>
    {
        readonly List<DBDictionaryEntry> entries = new List<DBDictionaryEntry>();

        public bool Contains(string key) => !Find(key).IsNull;

        public ObjectId GetAt(string key)
        {
            var id = Find(key);
            return id.IsNull ? throw new Exception(ErrorStatus.KeyNotFound) : id;
        }

        /// <summary>
        /// Each call appends a new entry, so a key set twice is listed twice and Find returns the
        /// first, whereas AutoCAD's SetAt replaces the entry under an existing key.
        /// </summary>
        public ObjectId SetAt(string key, DBObject value)
        {
            entries.Add(new DBDictionaryEntry(key, Database.AddObject(value, ObjectId)));
            return value.ObjectId;
        }

        ObjectId Find(string key)
            => this.FirstOrDefault(e => string.Equals(e.Key, key, StringComparison.OrdinalIgnoreCase)).Value;

        public IEnumerator<DBDictionaryEntry> GetEnumerator() => entries.Where(e => !e.Value.Object.IsErased).GetEnumerator();

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public abstract class SymbolTableRecord : DBObject
    {
        public string Name { get; set; }
    }

    public abstract class SymbolTable : DBObject, IEnumerable
    {
        readonly List<SymbolTableRecord> records = new List<SymbolTableRecord>();

        public bool Has(string name) => Find(name) != null;

        public ObjectId this[string name] => (Find(name) ?? throw new Exception(ErrorStatus.KeyNotFound)).ObjectId;

        public ObjectId Add(SymbolTableRecord record)
        {
            if (Has(record.Name))
                throw new Exception(ErrorStatus.DuplicateRecordName);
            records.Add(record);
            return Database.AddObject(record, ObjectId);
        }

        SymbolTableRecord Find(string name)
            => records.FirstOrDefault(r => !r.IsErased && string.Equals(r.Name, name, StringComparison.OrdinalIgnoreCase));

        public IEnumerator GetEnumerator() => records.Where(r => !r.IsErased).Select(r => r.ObjectId).GetEnumerator();
    }

    public class LayerTable : SymbolTable { }

    public class LinetypeTable : SymbolTable { }

    public class TextStyleTable : SymbolTable { }

    public class BlockTable : SymbolTable { }

    public class LayerTableRecord : SymbolTableRecord
    {
        public bool IsLocked { get; set; }
        public ObjectId LinetypeObjectId { get; set; }

        internal override void SetDefaults()
        {
            if (LinetypeObjectId.IsNull)
                LinetypeObjectId = ((LinetypeTable)Database.LinetypeTableId.Object)["Continuous"];
        }
    }

    public class LinetypeTableRecord : SymbolTableRecord { }

    public class TextStyleTableRecord : SymbolTableRecord { }

    public class BlockTableRecord : SymbolTableRecord, IEnumerable
    {
        public const string ModelSpace = "*Model_Space";

        readonly List<Entity> entities = new List<Entity>();

        public bool IsLayout => Name.StartsWith("*Model_Space", StringComparison.OrdinalIgnoreCase)
            || Name.StartsWith("*Paper_Space", StringComparison.OrdinalIgnoreCase);
        public bool IsDependent => Name.Contains("|");
        public bool IsFromExternalReference { get; set; }
        public bool IsFromOverlayReference { get; set; }
        public bool Explodable { get; set; } = true;
        public bool IsDynamicBlock { get; set; }
        public ObjectId DynamicBlockTableRecord { get; set; }

        /// <summary>
        /// Nothing here checks that the record is open for write, whereas AutoCAD throws
        /// eNotOpenForWrite when it is only open for read.
        /// </summary>
        public ObjectId AppendEntity(Entity entity)
        {
            entities.Add(entity);
            return Database.AddObject(entity, ObjectId);
        }

        public ObjectIdCollection GetAnonymousBlockIds()
            => Collect(Database.Objects.OfType<BlockTableRecord>().Where(btr => btr.DynamicBlockTableRecord == ObjectId));

        /// <summary>
        /// Both arguments are ignored and only references that insert this record directly are
        /// returned, whereas AutoCAD with directOnly false also returns references nested in other
        /// blocks.
        /// </summary>
        public ObjectIdCollection GetBlockReferenceIds(bool directOnly, bool forceValidity)
            => Collect(Database.Objects.OfType<BlockReference>().Where(br => br.BlockTableRecord == ObjectId));

        static ObjectIdCollection Collect(IEnumerable<DBObject> objects)
        {
            var ids = new ObjectIdCollection();
            foreach (var obj in objects.Where(o => !o.IsErased))
                ids.Add(obj.ObjectId);
            return ids;
        }

        public IEnumerator GetEnumerator()
        {
            for (int i = 0; i < entities.Count; i++)
                if (!entities[i].IsErased)
                    yield return entities[i].ObjectId;
        }
    }

    public class DataLink : DBObject
    {
        public string ConnectionString { get; set; }
        public ObjectIdCollection Targets { get; } = new ObjectIdCollection();

        public ObjectIdCollection GetTargets() => Targets;
    }

    public class PointCloudDefEx : DBObject
    {
        public string ActiveFileName { get; set; }

        public int EntityCount
            => Database.Objects.OfType<PointCloudEx>().Count(pc => !pc.IsErased && pc.PointCloudDefId == ObjectId);
    }
}
