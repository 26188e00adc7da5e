/*
 * Builds a small drawing in the constructor, which xUnit runs again for each test, then calls the
 * LispFunctions entry points directly with ResultBuffers and checks what they changed. Fields keep
 * the objects the assertions read afterwards, so they are inspected without reopening them by id.
 * The drawing holds a locked WALLS layer with DASHED, three entries in the layers' extension
 * dictionary, TAG with one constant attribute definition, its anonymous record *U1, FRAME holding
 * a rotated TAG, a text, a two-line MText, two data links and two point cloud definitions.
 */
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
        /// <summary>
        /// Explodable is false so the explode test can check the block keeps that setting.
        /// </summary>
        readonly BlockTableRecord tag = new BlockTableRecord { Name = "TAG", Explodable = false };
        readonly BlockTableRecord frame = new BlockTableRecord { Name = "FRAME" };
        readonly AttributeReference att = new AttributeReference { Tag = "REF", TextString = "D1", Height = 3 };
        /// <summary>
        /// Attribute of the *U1 insert, whose record names TAG as its dynamic block.
        /// </summary>
        readonly AttributeReference anonAtt = new AttributeReference();
        readonly DBText text = new DBText { Layer = "WALLS", TextString = "mur" };
        BlockTableRecord ms;
        DBDictionary filters;
        ObjectId mtext;

        public LispFunctionTests()
        {
            Application.DocumentManager.MdiActiveDocument = new Document(db);
            using (var tr = db.TransactionManager.StartTransaction())
            {
                var dashed = Open<LinetypeTable>(tr, db.LinetypeTableId).Add(new LinetypeTableRecord { Name = "DASHED" });
                var layers = Open<LayerTable>(tr, db.LayerTableId);
                layers.Add(new LayerTableRecord { Name = "WALLS", IsLocked = true, LinetypeObjectId = dashed });
                layers.CreateExtensionDictionary();
                filters = Open<DBDictionary>(tr, layers.ExtensionDictionary);
                foreach (var name in new[] { "ACAD_LAYERFILTERS", "ACLYDICTIONARY", "OTHER" })
                    filters.SetAt(name, new DBDictionary());
                Open<TextStyleTable>(tr, db.TextStyleTableId).Add(new TextStyleTableRecord { Name = "ROMANS" });

                var blocks = Open<BlockTable>(tr, db.BlockTableId);
                ms = Open<BlockTableRecord>(tr, blocks[BlockTableRecord.ModelSpace]);
                blocks.Add(tag);
                // The only definition is constant; the REF attribute of the insert below is
                // appended by hand, not derived from definitions.
                tag.AppendEntity(new AttributeDefinition { TextString = "porte", Constant = true, Position = new Point3d(1, 0, 0) });
                Insert(ms, tag, new Point3d(10, 0, 0)).AttributeCollection.AppendAttribute(att);
                var variant = new BlockTableRecord { Name = "*U1", DynamicBlockTableRecord = tag.ObjectId };
                blocks.Add(variant);
                Insert(ms, variant, Point3d.Origin).AttributeCollection.AppendAttribute(anonAtt);
                blocks.Add(frame);
                var nested = Insert(frame, tag, new Point3d(5, 5, 0));
                // Worked example: a quarter turn maps the constant definition's (1,0,0) to
                // (0,1,0), and adding the insertion point (5,5,0) gives the (5,6,0) the explode
                // test expects.
                nested.Rotation = System.Math.PI / 2;
                nested.AttributeCollection.AppendAttribute(new AttributeReference { TextString = "N1", Position = new Point3d(5, 5, 0) });
                ms.AppendEntity(text);
                // \P is the MText paragraph break, so this is two lines; with bottom-left
                // attachment the test expects b at the location (0,10,0) and a 5 units higher.
                mtext = ms.AppendEntity(new MText { Contents = "a\\Pb", Location = new Point3d(0, 10, 0), Attachment = AttachmentPoint.BottomLeft, TextHeight = 3 });

                var nod = Open<DBDictionary>(tr, db.NamedObjectsDictionaryId);
                var links = new DBDictionary();
                nod.SetAt("ACAD_DATALINK", links);
                var linked = new DataLink { ConnectionString = "/nowhere.xlsx" };
                links.SetAt("A", linked);
                // Link A targets the table made here; link B targets nothing and names the file of
                // the assembly that defines Database, which exists.
                linked.Targets.Add(ms.AppendEntity(new Table()));
                links.SetAt("B", new DataLink { ConnectionString = typeof(Database).Assembly.Location });
                var clouds = new DBDictionary();
                nod.SetAt("ACAD_POINTCLOUD_EX_DICT", clouds);
                var used = new PointCloudDefEx { ActiveFileName = "scan.rcp" };
                clouds.SetAt("Used", used);
                // Both definitions name the same file, so they differ only in that a PointCloudEx
                // refers to Used.
                clouds.SetAt("Unused", new PointCloudDefEx { ActiveFileName = "scan.rcp" });
                ms.AppendEntity(new PointCloudEx { PointCloudDefId = used.ObjectId });
                tr.Commit();
            }
        }

        static BlockReference Insert(BlockTableRecord owner, BlockTableRecord definition, Point3d position)
        {
            var br = new BlockReference(position, definition.ObjectId);
            owner.AppendEntity(br);
            return br;
        }

        /// <summary>
        /// An int becomes Int32, an ObjectId stays ObjectId and anything else becomes Text, e.g.
        /// Args("TAG", 1) gives a text then an Int32.
        /// </summary>
        static ResultBuffer Args(params object[] values)
            => new ResultBuffer(values.Select(v => new TypedValue((int)(v is int ? LispDataType.Int32
                : v is ObjectId ? LispDataType.ObjectId : LispDataType.Text), v)).ToArray());

        static T Open<T>(Transaction tr, ObjectId id) where T : DBObject => (T)tr.GetObject(id, OpenMode.ForWrite);

        T[] All<T>(BlockTableRecord btr) where T : DBObject
        {
            // ToArray inside the using block materialises the query before the transaction ends.
            using (db.TransactionManager.StartTransaction())
                return btr.Cast<ObjectId>().Select(id => id.GetObject(OpenMode.ForRead)).OfType<T>().ToArray();
        }

        string Name(ObjectId id)
        {
            using (db.TransactionManager.StartTransaction())
                return ((SymbolTableRecord)id.GetObject(OpenMode.ForRead)).Name;
        }

        [Fact]
        public void AttSyncJobsChangeTheAttributesOfInserts()
        {
            Assert.Equal(true, LispFunctions.AttSyncColor(Args("TAG", 1)));
            LispFunctions.AttSyncScale(Args("tag"));
            LispFunctions.AttSyncTextStyle(Args("TAG", "ROMANS"));
            Assert.Equal(1, att.Color.ColorIndex);
            Assert.Equal(AnnotativeStates.True, att.Annotative);
            Assert.Equal(3, att.Height);
            Assert.Equal("ROMANS", Name(att.TextStyleId));
            // Colour index 256 means ByLayer: the *U1 attribute is left alone while TAG is not
            // marked dynamic.
            Assert.Equal(256, anonAtt.Color.ColorIndex);

            // a dynamic block reaches its attributes through its anonymous records only
            tag.IsDynamicBlock = true;
            LispFunctions.AttSyncColor(Args("TAG", 5));
            Assert.Equal(5, anonAtt.Color.ColorIndex);
            // The REF attribute of the plain TAG insert keeps colour 1 from the first call once
            // TAG is dynamic.
            Assert.Equal(1, att.Color.ColorIndex);
        }

        [Fact]
        public void PurgesCountWhatTheyErase()
        {
            // Each purge returns how many objects it erased, and the calls run in sequence on one
            // drawing, so each count depends on earlier calls.
            Assert.Equal(1, LispFunctions.DxPurge(Args(1)));
            Assert.Equal(1, LispFunctions.DxPurge(Args(3)));
            Assert.Equal(0, LispFunctions.PurgePointCloud(Args(2)));
            Assert.Equal(1, LispFunctions.PurgePointCloud(Args(1)));
            Assert.Equal(1, LispFunctions.PurgePointCloud(Args(4)));
        }

        [Fact]
        public void LayerFilterRemoveAllErasesFilterDictionaries()
        {
            LispFunctions.LayerFilterRemoveAll(Args());
            Assert.Equal(new[] { "OTHER" }, filters.Select(e => e.Key));
        }

        [Fact]
        public void MergeLayersToCnBaseMovesEntitiesFromLockedLayers()
        {
            // WALLS is locked and carries DASHED; its text moves to CN_BASE, which becomes
            // current, and is expected to take DASHED as its own linetype.
            LispFunctions.MergeLayersToCnBase(Args());
            using (var tr = db.TransactionManager.StartTransaction())
            {
                var layers = (LayerTable)tr.GetObject(db.LayerTableId, OpenMode.ForRead);
                Assert.False(layers.Has("WALLS"));
                Assert.Equal(layers["CN_BASE"], db.Clayer);
            }
            Assert.Equal("CN_BASE", text.Layer);
            Assert.Equal("DASHED", Name(text.LinetypeId));
        }

        [Fact]
        public void NestExplodeBlocksTurnsNestedInsertsIntoTexts()
        {
            // Every reference goes, nested one included; its hand-added N1 attribute and the
            // constant porte definition become texts in FRAME, in that order.
            LispFunctions.NestExplodeBlocks(Args());
            Assert.Empty(All<BlockReference>(frame));
            Assert.Empty(All<BlockReference>(ms));
            var texts = All<DBText>(frame);
            Assert.Equal(new[] { "N1", "porte" }, texts.Select(t => t.TextString));
            Assert.Equal("(5,6,0)", texts[1].Position.ToString());
            Assert.False(tag.Explodable);
        }

        [Fact]
        public void MTextToTextWritesOneTextALine()
        {
            // Existing texts come first in model space order, then one DBText per MText line, each
            // at height 3.
            LispFunctions.MTextToText(Args(mtext));
            var texts = All<DBText>(ms);
            Assert.Equal(new[] { "mur", "a", "b" }, texts.Select(t => t.TextString));
            Assert.Equal("(0,15,0)", texts[1].Position.ToString());
            Assert.Equal(3, texts[1].Height);
            Assert.Equal("(0,10,0)", texts[2].Position.ToString());
        }

        [Fact]
        public void ArgumentErrorsGiveTheFrenchMessages()
        {
            // Argument errors give French messages, the wrong-type one naming the expected kind
            // and the value given, as entier x shows; an unknown style and a nil block name are
            // type errors too.
            Assert.Equal("Nombre d'arguments insuffisant", Assert.Throws<TooFewArgsException>(() => LispFunctions.AttSyncColor(Args("TAG"))).Message);
            Assert.Equal("Nombre d'arguments trop important", Assert.Throws<TooManyArgsException>(() => LispFunctions.NestExplodeBlocks(Args(1))).Message);
            Assert.Equal("Type d'argument incorrect: entier x", Assert.Throws<ArgumentTypeException>(() => LispFunctions.DxPurge(Args("x"))).Message);
            Assert.Throws<ArgumentTypeException>(() => LispFunctions.AttSyncTextStyle(Args("TAG", "NONE")));
            Assert.Equal("Type d'argument incorrect: nom de bloc nil",
                Assert.Throws<ArgumentTypeException>(() => LispFunctions.AttSyncScale(new ResultBuffer(new TypedValue((int)LispDataType.Nil, null)))).Message);
        }
    }
}
