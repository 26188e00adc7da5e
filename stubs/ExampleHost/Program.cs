// Example host: plays AutoCAD's part on the AutoCAD stand-in: builds a drawing and calls the
// [LispFunction] named on the command line (see README), then lists the drawing.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.ApplicationServices.Core;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;

using ExpressDwgCleaner;


namespace ExampleHost
{
    /// <summary>
    /// Looks up, among the public static methods of the assembly that defines LispException, the
    /// first whose LispFunction global name equals the first argument ignoring case, and prints a
    /// usage line with exit code 2 when there is none or no argument. The drawing is built first
    /// and set as the active document: a locked WALLS layer with a dashed linetype, layer filter
    /// dictionaries, TAG with one variable and one constant attribute definition, a dynamic DOOR
    /// with its anonymous variant *U1, FRAME holding a nested TAG, texts, a data-linked table and
    /// point cloud definitions. Each further argument becomes an Int32 if it parses, the multiline
    /// text's id if it is mtext, else text. The result prints as nil, T or its value; an exception
    /// from the function prints its message, and the listing still follows.
    /// </summary>
    static class Program
    {
        static int Main(string[] args)
        {
            var db = new Database(true, true);
            var mtextId = MakeDrawing(db);
            Application.DocumentManager.MdiActiveDocument = new Document(db);

            var function = typeof(LispException).Assembly.GetTypes()
                .SelectMany(t => t.GetMethods(BindingFlags.Public | BindingFlags.Static))
                .FirstOrDefault(m => args.Length > 0 && string.Equals(
                    m.GetCustomAttribute<LispFunctionAttribute>()?.GlobalName, args[0], StringComparison.OrdinalIgnoreCase));
            if (function == null)
            {
                Console.WriteLine("usage: ExampleHost <function> [argument ...]");
                return 2;
            }

            var rb = new ResultBuffer();
            foreach (var word in args.Skip(1))
                rb.Add(int.TryParse(word, out int i) ? new TypedValue((int)LispDataType.Int32, i)
                    : word == "mtext" ? new TypedValue((int)LispDataType.ObjectId, mtextId)
                    : new TypedValue((int)LispDataType.Text, word));
            try
            {
                var result = function.Invoke(null, new object[] { rb });
                Console.WriteLine("=> " + (result == null ? "nil" : result is true ? "T" : result));
            }
            catch (TargetInvocationException x)
            {
                Console.WriteLine("; erreur: " + x.InnerException.Message);
            }
            using (db.TransactionManager.StartTransaction())
                List(db);
            return 0;
        }

        static ObjectId MakeDrawing(Database db)
        {
            using (var tr = db.TransactionManager.StartTransaction())
            {
                var linetypes = (LinetypeTable)tr.GetObject(db.LinetypeTableId, OpenMode.ForWrite);
                var dashed = linetypes.Add(new LinetypeTableRecord { Name = "DASHED" });
                var layers = (LayerTable)tr.GetObject(db.LayerTableId, OpenMode.ForWrite);
                layers.Add(new LayerTableRecord { Name = "WALLS", IsLocked = true, LinetypeObjectId = dashed });
                layers.Add(new LayerTableRecord { Name = "NOTES" });
                layers.CreateExtensionDictionary();
                var filters = (DBDictionary)tr.GetObject(layers.ExtensionDictionary, OpenMode.ForWrite);
                filters.SetAt("ACAD_LAYERFILTERS", new DBDictionary());
                filters.SetAt("ACLYDICTIONARY", new DBDictionary());
                ((TextStyleTable)tr.GetObject(db.TextStyleTableId, OpenMode.ForWrite)).Add(new TextStyleTableRecord { Name = "ROMANS" });

                var blocks = (BlockTable)tr.GetObject(db.BlockTableId, OpenMode.ForWrite);
                var ms = (BlockTableRecord)tr.GetObject(blocks[BlockTableRecord.ModelSpace], OpenMode.ForWrite);
                var tag = Block(blocks, "TAG");
                tag.AppendEntity(new AttributeDefinition { Tag = "REF", TextString = "?" });
                tag.AppendEntity(new AttributeDefinition { Tag = "KIND", TextString = "porte", Constant = true, Position = new Point3d(0, -3, 0) });
                var door = Block(blocks, "DOOR");
                door.IsDynamicBlock = true;
                var variant = Block(blocks, "*U1");
                variant.DynamicBlockTableRecord = door.ObjectId;
                variant.AppendEntity(new AttributeDefinition { Tag = "WIDTH" });
                var frame = Block(blocks, "FRAME");
                Insert(frame, tag, new Point3d(5, 5, 0), "N1");

                Insert(ms, tag, new Point3d(10, 0, 0), "D1");
                Insert(ms, variant, new Point3d(20, 0, 0), "90");
                Insert(ms, frame, new Point3d(30, 0, 0), null);
                ms.AppendEntity(new DBText { Layer = "WALLS", TextString = "mur", Position = new Point3d(0, 20, 0) });
                var mtextId = ms.AppendEntity(new MText
                {
                    Layer = "NOTES",
                    Contents = "Ligne 1\\PLigne 2\\PLigne 3",
                    Location = new Point3d(0, 50, 0),
                    Attachment = AttachmentPoint.MiddleLeft
                });
                var table = ms.AppendEntity(new Table());
                var scan = new PointCloudDefEx { ActiveFileName = "" };

                var nod = (DBDictionary)tr.GetObject(db.NamedObjectsDictionaryId, OpenMode.ForWrite);
                var links = new DBDictionary();
                nod.SetAt("ACAD_DATALINK", links);
                var tableLink = new DataLink { ConnectionString = "/nowhere/prix.xlsx" };
                links.SetAt("Prix", tableLink);
                tableLink.Targets.Add(table);
                links.SetAt("Orphelin", new DataLink { ConnectionString = typeof(Program).Assembly.Location });
                var clouds = new DBDictionary();
                nod.SetAt("ACAD_POINTCLOUD_EX_DICT", clouds);
                clouds.SetAt("Releve", new PointCloudDefEx { ActiveFileName = "releve.rcp" });
                clouds.SetAt("Scan", scan);
                ms.AppendEntity(new PointCloudEx { PointCloudDefId = scan.ObjectId });
                tr.Commit();
                return mtextId;
            }
        }

        static BlockTableRecord Block(BlockTable blocks, string name)
        {
            var btr = new BlockTableRecord { Name = name };
            blocks.Add(btr);
            return btr;
        }

        static void Insert(BlockTableRecord owner, BlockTableRecord definition, Point3d position, string value)
        {
            var br = new BlockReference(position, definition.ObjectId);
            owner.AppendEntity(br);
            foreach (var attDef in definition.Cast<ObjectId>().Select(id => id.GetObject(OpenMode.ForRead)).OfType<AttributeDefinition>())
                if (!attDef.Constant && value != null)
                    br.AttributeCollection.AppendAttribute(new AttributeReference
                    {
                        Tag = attDef.Tag,
                        TextString = value,
                        Position = attDef.Position.TransformBy(br.BlockTransform)
                    });
        }

        static void List(Database db)
        {
            string Name(ObjectId id) => ((SymbolTableRecord)id.GetObject(OpenMode.ForRead)).Name;
            IEnumerable<T> Open<T>(IEnumerable ids) => ids.Cast<ObjectId>().Select(id => id.GetObject(OpenMode.ForRead)).OfType<T>();
            string Describe(Entity ent) => $"{ent.GetType().Name} on {ent.Layer} {Name(ent.LinetypeId)} colour {ent.Color.ColorIndex}"
                + (ent is BlockReference br ? $" {Name(br.BlockTableRecord)} {br.Position}" : "")
                + (ent is MText mtext ? " " + mtext.Contents : "")
                + (ent is DBText text ? $" \"{text.TextString}\" {text.Position} {text.Justify} {Name(text.TextStyleId)} annotative {text.Annotative}" : "");
            var layers = (LayerTable)db.LayerTableId.GetObject(OpenMode.ForRead);
            foreach (var layer in Open<LayerTableRecord>(layers))
                Console.WriteLine($"layer {layer.Name} {Name(layer.LinetypeObjectId)}"
                    + (layer.IsLocked ? " locked" : "") + (layer.ObjectId == db.Clayer ? " current" : ""));
            foreach (var btr in Open<BlockTableRecord>((BlockTable)db.BlockTableId.GetObject(OpenMode.ForRead)))
            {
                Console.WriteLine("block " + btr.Name);
                foreach (var ent in Open<Entity>(btr))
                {
                    Console.WriteLine("  " + Describe(ent));
                    foreach (var att in Open<Entity>((ent as BlockReference)?.AttributeCollection ?? (IEnumerable)new ObjectId[0]))
                        Console.WriteLine("    " + Describe(att));
                }
            }
            foreach (var dic in ((DBDictionary)db.NamedObjectsDictionaryId.GetObject(OpenMode.ForRead))
                .Append(new DBDictionaryEntry("layer filters", layers.ExtensionDictionary)))
                Console.WriteLine($"{dic.Key}: "
                    + string.Join(", ", ((DBDictionary)dic.Value.GetObject(OpenMode.ForRead)).Select(e => e.Key)));
        }
    }
}
