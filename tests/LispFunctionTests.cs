using System.Linq;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.ApplicationServices.Core;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using ExpressDwgCleaner;
using Xunit;

namespace Tests
{
    public class LispFunctionTests
    {
        readonly Database db = new Database(true, true);
        BlockTableRecord ms, tag;
        AttributeReference att;

        public LispFunctionTests()
        {
            Application.DocumentManager.MdiActiveDocument = new Document(db);
            Edit(tr =>
            {
                var blocks = Open<BlockTable>(tr, db.BlockTableId);
                ms = (BlockTableRecord)tr.GetObject(blocks[BlockTableRecord.ModelSpace], OpenMode.ForWrite);
                tag = new BlockTableRecord { Name = "TAG" };
                blocks.Add(tag);
                tag.AppendEntity(new AttributeDefinition { Tag = "KIND", TextString = "porte", Constant = true, Position = new Point3d(1, 0, 0) });
                var br = new BlockReference(new Point3d(10, 0, 0), tag.ObjectId);
                ms.AppendEntity(br);
                att = new AttributeReference { Tag = "REF", TextString = "D1", Height = 3 };
                br.AttributeCollection.AppendAttribute(att);
                ((TextStyleTable)tr.GetObject(db.TextStyleTableId, OpenMode.ForWrite)).Add(new TextStyleTableRecord { Name = "ROMANS" });
            });
        }

        static ResultBuffer Args(params object[] values)
            => new ResultBuffer(values.Select(v => new TypedValue((int)(v is int ? LispDataType.Int32
                : v is ObjectId ? LispDataType.ObjectId : LispDataType.Text), v)).ToArray());

        static T Open<T>(Transaction tr, ObjectId id) where T : DBObject => (T)tr.GetObject(id, OpenMode.ForWrite);

        void Edit(System.Action<Transaction> edit)
        {
            using (var tr = db.TransactionManager.StartTransaction())
            {
                edit(tr);
                tr.Commit();
            }
        }

        T[] All<T>(BlockTableRecord btr) where T : DBObject
        {
            using (db.TransactionManager.StartTransaction())
                return btr.Cast<ObjectId>().Select(id => id.GetObject(OpenMode.ForRead)).OfType<T>().ToArray();
        }

        [Fact]
        public void AttSyncJobsChangeTheAttributesOfInserts()
        {
            AttributeReference anonAtt = null;
            Edit(tr =>
            {
                var variant = new BlockTableRecord { Name = "*U1", DynamicBlockTableRecord = tag.ObjectId };
                Open<BlockTable>(tr, db.BlockTableId).Add(variant);
                var br = new BlockReference(Point3d.Origin, variant.ObjectId);
                ms.AppendEntity(br);
                br.AttributeCollection.AppendAttribute(anonAtt = new AttributeReference());
            });
            Assert.Equal(true, LispFunctions.AttSyncColor(Args("TAG", 1)));
            tag.IsDynamicBlock = true;
            LispFunctions.AttSyncColor(Args("TAG", 5));
            Assert.Equal(5, anonAtt.Color.ColorIndex);
            Assert.Equal(true, LispFunctions.AttSyncScale(Args("tag")));
            Assert.Equal(true, LispFunctions.AttSyncTextStyle(Args("TAG", "ROMANS")));
            Assert.Equal(1, att.Color.ColorIndex);
            Assert.Equal(AnnotativeStates.True, att.Annotative);
            Assert.Equal(3, att.Height);
            using (db.TransactionManager.StartTransaction())
                Assert.Equal("ROMANS", ((TextStyleTableRecord)att.TextStyleId.GetObject(OpenMode.ForRead)).Name);
        }

        [Fact]
        public void PurgesCountWhatTheyErase()
        {
            Edit(tr =>
            {
                var nod = Open<DBDictionary>(tr, db.NamedObjectsDictionaryId);
                var links = new DBDictionary();
                nod.SetAt("ACAD_DATALINK", links);
                var linked = new DataLink { ConnectionString = "/nowhere.xlsx" };
                links.SetAt("A", linked);
                linked.Targets.Add(ms.AppendEntity(new Table()));
                links.SetAt("B", new DataLink { ConnectionString = typeof(Database).Assembly.Location });
                var clouds = new DBDictionary();
                nod.SetAt("ACAD_POINTCLOUD_EX_DICT", clouds);
                var used = new PointCloudDefEx { ActiveFileName = "scan.rcp" };
                clouds.SetAt("Used", used);
                clouds.SetAt("Unused", new PointCloudDefEx { ActiveFileName = "scan.rcp" });
                ms.AppendEntity(new PointCloudEx { PointCloudDefId = used.ObjectId });
            });
            Assert.Equal(1, LispFunctions.DxPurge(Args(1)));
            Assert.Equal(1, LispFunctions.DxPurge(Args(3)));
            Assert.Equal(0, LispFunctions.PurgePointCloud(Args(2)));
            Assert.Equal(1, LispFunctions.PurgePointCloud(Args(1)));
            Assert.Equal(1, LispFunctions.PurgePointCloud(Args(4)));
        }

        [Fact]
        public void LayerFilterRemoveAllErasesFilterDictionaries()
        {
            DBDictionary ext = null;
            Edit(tr =>
            {
                var layers = Open<LayerTable>(tr, db.LayerTableId);
                layers.CreateExtensionDictionary();
                ext = (DBDictionary)tr.GetObject(layers.ExtensionDictionary, OpenMode.ForWrite);
                ext.SetAt("ACAD_LAYERFILTERS", new DBDictionary());
                ext.SetAt("ACLYDICTIONARY", new DBDictionary());
                ext.SetAt("OTHER", new DBDictionary());
            });
            LispFunctions.LayerFilterRemoveAll(Args());
            Assert.Equal(new[] { "OTHER" }, ext.Select(e => e.Key));
        }

        [Fact]
        public void MergeLayersToCnBaseMovesEntitiesFromLockedLayers()
        {
            DBText text = null;
            Edit(tr =>
            {
                var dashed = (Open<LinetypeTable>(tr, db.LinetypeTableId)).Add(new LinetypeTableRecord { Name = "DASHED" });
                Open<LayerTable>(tr, db.LayerTableId)
                    .Add(new LayerTableRecord { Name = "WALLS", IsLocked = true, LinetypeObjectId = dashed });
                text = new DBText { Layer = "WALLS", TextString = "mur" };
                ms.AppendEntity(text);
            });
            LispFunctions.MergeLayersToCnBase(Args());
            using (var tr = db.TransactionManager.StartTransaction())
            {
                var layers = (LayerTable)tr.GetObject(db.LayerTableId, OpenMode.ForRead);
                Assert.False(layers.Has("WALLS"));
                Assert.Equal(layers["CN_BASE"], db.Clayer);
                Assert.Equal("CN_BASE", text.Layer);
                Assert.Equal("DASHED", ((LinetypeTableRecord)text.LinetypeId.GetObject(OpenMode.ForRead)).Name);
            }
        }

        [Fact]
        public void NestExplodeBlocksTurnsNestedInsertsIntoTexts()
        {
            BlockTableRecord frame = null;
            Edit(tr =>
            {
                frame = new BlockTableRecord { Name = "FRAME", Explodable = true };
                Open<BlockTable>(tr, db.BlockTableId).Add(frame);
                var br = new BlockReference(new Point3d(5, 5, 0), tag.ObjectId) { Rotation = System.Math.PI / 2 };
                frame.AppendEntity(br);
                br.AttributeCollection.AppendAttribute(new AttributeReference { TextString = "N1", Position = new Point3d(5, 5, 0) });
                ((BlockTableRecord)tr.GetObject(tag.ObjectId, OpenMode.ForWrite)).Explodable = false;
            });
            LispFunctions.NestExplodeBlocks(Args());
            Assert.Empty(All<BlockReference>(frame));
            var texts = All<DBText>(frame);
            Assert.Equal(new[] { "N1", "porte" }, texts.Select(t => t.TextString));
            Assert.Equal(new Point3d(5, 6, 0).ToString(), texts[1].Position.ToString());
            Assert.False(tag.Explodable);
        }

        [Fact]
        public void MTextToTextWritesOneTextALine()
        {
            var id = ObjectId.Null;
            Edit(tr =>
            {
                id = ms.AppendEntity(new MText { Contents = "a\\Pb", Location = new Point3d(0, 10, 0), Attachment = AttachmentPoint.BottomLeft, TextHeight = 3 });
            });
            LispFunctions.MTextToText(Args(id));
            var texts = All<DBText>(ms);
            Assert.Equal(new[] { "a", "b" }, texts.Select(t => t.TextString));
            Assert.Equal("(0,15,0)", texts[0].Position.ToString());
            Assert.Equal("(0,10,0)", texts[1].Position.ToString());
        }

        [Fact]
        public void ArgumentErrorsGiveTheFrenchMessages()
        {
            Assert.Equal("Nombre d'arguments insuffisant", Assert.Throws<TooFewArgsException>(() => LispFunctions.AttSyncColor(Args("TAG"))).Message);
            Assert.Equal("Nombre d'arguments trop important", Assert.Throws<TooManyArgsException>(() => LispFunctions.NestExplodeBlocks(Args(1))).Message);
            Assert.Equal("Type d'argument incorrect: entier x", Assert.Throws<ArgumentTypeException>(() => LispFunctions.DxPurge(Args("x"))).Message);
            Assert.Throws<ArgumentTypeException>(() => LispFunctions.AttSyncTextStyle(Args("TAG", "NONE")));
            Assert.Equal("Type d'argument incorrect: nom de bloc nil",
                Assert.Throws<ArgumentTypeException>(() => LispFunctions.AttSyncScale(new ResultBuffer(new TypedValue((int)LispDataType.Nil, null)))).Message);
        }
    }
}
