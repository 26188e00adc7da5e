// Stand-in for AutoCAD: an in-memory drawing database. A new database holds layer "0", the
// linetypes ByBlock, ByLayer and Continuous, the text style Standard, model space and the named
// objects dictionary.
using System.Collections.Generic;

namespace Autodesk.AutoCAD.DatabaseServices
{
    public class Database
    {
        internal readonly List<DBObject> Objects = new List<DBObject>();

        /// <summary>
        /// Both arguments are ignored, so the defaults below are always built; in AutoCAD
        /// buildDefaultDrawing false gives an empty database that is then filled by reading a file.
        /// </summary>
        public Database(bool buildDefaultDrawing, bool noDocument)
        {
            NamedObjectsDictionaryId = AddObject(new DBDictionary(), ObjectId.Null);
            var linetypes = new LinetypeTable();
            LinetypeTableId = AddObject(linetypes, ObjectId.Null);
            foreach (var name in new[] { "ByBlock", "ByLayer", "Continuous" })
                linetypes.Add(new LinetypeTableRecord { Name = name });
            var layers = new LayerTable();
            LayerTableId = AddObject(layers, ObjectId.Null);
            Clayer = layers.Add(new LayerTableRecord { Name = "0" });
            var styles = new TextStyleTable();
            TextStyleTableId = AddObject(styles, ObjectId.Null);
            styles.Add(new TextStyleTableRecord { Name = "Standard" });
            var blocks = new BlockTable();
            BlockTableId = AddObject(blocks, ObjectId.Null);
            blocks.Add(new BlockTableRecord { Name = BlockTableRecord.ModelSpace });
        }

        public TransactionManager TransactionManager { get; } = new TransactionManager();
        public ObjectId NamedObjectsDictionaryId { get; }
        public ObjectId LayerTableId { get; }
        public ObjectId LinetypeTableId { get; }
        public ObjectId TextStyleTableId { get; }
        public ObjectId BlockTableId { get; }
        public ObjectId Clayer { get; set; }

        internal ObjectId AddObject(DBObject obj, ObjectId ownerId)
        {
            obj.Database = this;
            obj.ObjectId = new ObjectId(obj);
            obj.OwnerId = ownerId;
            obj.SetDefaults();
            Objects.Add(obj);
            return obj.ObjectId;
        }
    }
}
