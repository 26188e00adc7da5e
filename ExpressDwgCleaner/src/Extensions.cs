/*
 * Static extension methods that clean up an AutoCAD drawing database. They synchronize attribute
 * reference color, annotative scale and text style across block references, purge broken data
 * links and point cloud definitions, and remove layer filter dictionaries. Others move every
 * entity onto a CN_BASE layer, explode block references in place, and turn attributes and MText
 * into single-line DBText. Several methods need the database's top transaction and throw
 * NoActiveTransactions without one. LayerFilterRemoveAll always starts its own transaction, and
 * MergeLayersToCnBase starts one only when none is active.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;

using Autodesk.AutoCAD.ApplicationServices.Core;
using Autodesk.AutoCAD.Colors;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;

using Exception = Autodesk.AutoCAD.Runtime.Exception;


namespace ExpressDwgCleaner
{
    static class Extensions
    {
        /// <summary>
        /// Sync attribute reference's color to attribute definition.
        /// </summary>
        public static void AttSyncColor(this BlockTableRecord btr, Color color)
        {
            // For a dynamic block the work is done on each anonymous block record from
            // GetAnonymousBlockIds; for any other block it is done on btr itself.
            if (btr.IsDynamicBlock)
                btr.GetAnonymousBlockIds()
                    .GetObjects<BlockTableRecord>()
                    .ForEach(dynBtr => dynBtr.SyncColor(color));
            else
                btr.SyncColor(color);
        }
        
        /// <summary>
        /// Takes the references placed directly from this record (directOnly true, forceValidity
        /// false), opens each of their attribute references for write and assigns the color; a
        /// record with no references changes nothing.
        /// </summary>
        static void SyncColor(this BlockTableRecord btr, Color color)
            => btr.GetBlockReferenceIds(true, false)
                .GetObjects<BlockReference>()
                .SelectMany(br => br.AttributeCollection.GetObjects(OpenMode.ForWrite))
                .ForEach(att => att.Color = color);

        
        /// <summary>
        /// Set scale to attribute reference.
        /// Here, attribute reference annotative and text height are 
        /// those of the first which has the same tag as attribute definition.
        /// So if multiple attribute references exist, synchronize them before scaling.
        /// </summary>
        public static void AttSyncScale(this BlockTableRecord btr)
        {
            if (btr.IsDynamicBlock)
                btr.GetAnonymousBlockIds()
                    .GetObjects<BlockTableRecord>()
                    .ForEach(dynBtr => dynBtr.SyncScale());
            else
                btr.SyncScale();
        }

        /// <summary>
        /// Each attribute reference's height is read before the annotative flag is set and written
        /// back afterwards, so the text keeps the size it had before the flag changed.
        /// </summary>
        static void SyncScale(this BlockTableRecord btr)
            => btr.GetBlockReferenceIds(true, false)
                .GetObjects<BlockReference>()
                .SelectMany(br => br.AttributeCollection.GetObjects(OpenMode.ForWrite))
                .ForEach(att =>
                {
                    // keep height
                    var height = att.Height;
                    att.Annotative = AnnotativeStates.True;
                    att.Height = height;
                });

        public static void AttSyncTextStyle(this BlockTableRecord btr, ObjectId id)
        {
            if (btr.IsDynamicBlock)
                btr.GetAnonymousBlockIds()
                    .GetObjects<BlockTableRecord>()
                    .ForEach(dynBtr => dynBtr.SyncTextStyle(id));
            else
                btr.SyncTextStyle(id);
        }
        
        /// <summary>
        /// Same traversal as SyncColor, but the given text style id is assigned to every attribute
        /// reference.
        /// </summary>
        static void SyncTextStyle(this BlockTableRecord btr, ObjectId id)
            => btr.GetBlockReferenceIds(true, false)
                .GetObjects<BlockReference>()
                .SelectMany(br => br.AttributeCollection.GetObjects(OpenMode.ForWrite))
                .ForEach(att => att.TextStyleId = id);

        
        /// <summary>
        /// Purge broken data link, whether points to a table or an external file.
        /// </summary>
        /// <param name="db">A database.</param>
        /// <returns>Purged data link count.</returns>
        public static int DxPurge(this Database db, int flags)
        {
            int purged = 0;

            // Bit 1 purges links whose targets include no table, and bit 2 purges links whose
            // connection string is not an existing file. For example, flags 3 enables both tests,
            // while flags 0 visits the links but erases none and returns 0.
            bool tableLink = (flags & 1) == 1;
            bool externalLink = (flags & 2) == 2;

            var dic = db.GetNOD()
                .TryGetNamedDictionary("ACAD_DATALINK");

            // A drawing without an ACAD_DATALINK dictionary in the named objects dictionary has
            // nothing to purge.
            if (dic == null)
                return 0;

            var dls = dic.GetObjects<DataLink>();
            // Each target's ObjectClass is compared with the runtime class of Table to decide
            // whether the link still feeds a table.
            var tableClass = RXObject.GetClass(typeof(Table));

            foreach (var dl in dls)
            {
                if (tableLink)
                {
                    var ts = dl.GetTargets();
                    // A link with no targets at all gives Any false, so it is treated as
                    // unavailable and erased.
                    var anyAvailable = ts.Cast<ObjectId>().Any(id => id.ObjectClass == tableClass);

                    if (!anyAvailable)
                    {
                        // UpgradeOpen makes the link write-enabled before Erase.
                        dl.UpgradeOpen();
                        dl.Erase();

                        purged++;
                    }
                }

                // The IsErased check stops a link already erased by the table test from being
                // erased and counted a second time, so each link adds at most 1 to purged.
                if (externalLink && !dl.IsErased && !File.Exists(dl.ConnectionString))
                {
                    dl.UpgradeOpen();
                    dl.Erase();

                    purged++;
                }
            }

            return purged;
        }
        /// <summary>
        /// Remove all layer filters in a database.
        /// </summary>
        /// <param name="db">A database.</param>
        public static void LayerFilterRemoveAll(this Database db)
        {
            // Runs in its own transaction, committed at the end; if the layer table has no
            // extension dictionary nothing is erased.
            using (var tr = db.TransactionManager.StartTransaction())
            {
                var ltbl = db.LayerTableId.GetObject<LayerTable>();
                var eDic = ltbl.TryGetExtensionDictionary();
                if (eDic != null)
                {
                    // Each of the two dictionary names is checked separately, and a name that is
                    // absent is skipped.
                    foreach (string name in new string[] { "ACAD_LAYERFILTERS", "ACLYDICTIONARY" })
                        if (eDic.Contains(name))
                            eDic.GetAt(name)
                            .GetObject<DBDictionary>(OpenMode.ForWrite)
                            .Erase();
                }
                tr.Commit();
            }
        }
        
        public static void MergeLayersToCnBase(this Database db)
        {
            // doCommit records whether this method owns the transaction: a caller's top
            // transaction is reused, otherwise a new one is started here and committed and
            // disposed at the end.
            var tr = db.TransactionManager.TopTransaction;
            bool doCommit = false;
            if (tr == null)
            {
                tr = db.TransactionManager.StartTransaction();
                doCommit = true;
            }

            try
            {
                var ltbl = db.LayerTableId.GetObject<LayerTable>();
                // CN_BASE is created when absent; the table is upgraded for write first and the
                // new record is registered with the transaction.
                if (!ltbl.Has("CN_BASE"))
                {
                    ltbl.UpgradeOpen();
                    var ltr = new LayerTableRecord();
                    ltr.Name = "CN_BASE";
                    ltbl.Add(ltr);
                    tr.AddNewlyCreatedDBObject(ltr, true);
                }

                // All layer records are opened for write once and kept in an array, so the same
                // objects are reused for unlocking and for the final erase.
                var layers = ltbl.GetObjects<LayerTableRecord>(OpenMode.ForWrite).ToArray();

                // unlock layers first
                layers.Where(l => l.IsLocked).ForEach(l => l.IsLocked = false);

                // These names are compared case-insensitively, so a layer named defpoints or
                // cn_base is also kept.
                List<string> unerasable = new List<string>() { "0", "DefPoints", "CN_BASE" };

                var linetypeTable = db.LinetypeTableId.GetObject<LinetypeTable>();
                var byLayer = linetypeTable["Bylayer"];
                // Each layer's linetype is captured by name before any entity moves, because the
                // entity loop below still needs the linetypes of the layers the entities came
                // from.
                Dictionary<string, ObjectId> layerLinetypes = ltbl.GetObjects<LayerTableRecord>()
                    .ToDictionary(ltr => ltr.Name, ltr => ltr.LinetypeObjectId);

                // Every entity of every block table record, layouts and block definitions alike,
                // is opened for write.
                db.BlockTableId.GetObject<BlockTable>()
                    .GetObjects<BlockTableRecord>()
                    .SelectMany(btr => btr.GetObjects<Entity>(OpenMode.ForWrite))
                    .ForEach(ent =>
                    {
                        // A ByLayer linetype is replaced by the linetype of the entity's current
                        // layer before the layer is reassigned, so the entity keeps its look. For
                        // example, an entity on WALL whose layer uses DASHED gets DASHED
                        // explicitly and then moves to CN_BASE. Swapping the two steps would look
                        // up CN_BASE instead.
                        if (ent.LinetypeId == byLayer)
                            ent.LinetypeId = layerLinetypes[ent.Layer];

                        if (!unerasable.Contains(ent.Layer, System.StringComparer.OrdinalIgnoreCase))
                            ent.Layer = "CN_BASE";
                    });

                // CN_BASE becomes the current layer before the other layers are erased, so the
                // current layer is not among them.
                db.Clayer = ltbl["CN_BASE"];

                // By now no entity refers to the layers being erased, since all of them were moved
                // to CN_BASE or stayed on a kept layer.
                layers.Where(l => !unerasable.Contains(l.Name, System.StringComparer.OrdinalIgnoreCase))
                    .ForEach(l => l.Erase());

                if (doCommit)
                    tr.Commit();
            }
            catch (System.Exception x)
            {
                // A caller's transaction gets the error back. Else it is only reported on the
                // command line, and the owned transaction is disposed without a commit.
                if (!doCommit)
                    throw;
                // The message goes to the command line of the active document.
                Application.DocumentManager.MdiActiveDocument.Editor.WriteMessage(x.Message);
            }
            finally
            {
                if (doCommit)
                    tr.Dispose();
            }
        }
        

        public static void NestExplodeBlocks(this Database db)
        {
            // Needs a caller's transaction, since every object below is opened through it.
            var tr = db.TransactionManager.TopTransaction;
            if (tr == null)
                throw new Exception(ErrorStatus.NoActiveTransactions);

            var bt = (BlockTable)tr.GetObject(db.BlockTableId, OpenMode.ForRead);

            // Records that depend on or come from external or overlay references are skipped;
            // model space, paper space and ordinary block definitions are processed.
            foreach (var btr in bt.Cast<ObjectId>()
                .Select(id => (BlockTableRecord)tr.GetObject(id, OpenMode.ForRead))
                .Where(btr => !btr.IsDependent
                           && !btr.IsFromExternalReference
                           && !btr.IsFromOverlayReference))
            {
                // The owner is opened for write because exploded entities are appended to it.
                tr.GetObject(btr.ObjectId, OpenMode.ForWrite);

                foreach (var insertId in btr.Cast<ObjectId>()
                    .Where(id => id.ObjectClass.DxfName == "INSERT"))
                {
                    var br = (BlockReference)tr.GetObject(insertId, OpenMode.ForWrite);
                    var refBtr = (BlockTableRecord)tr.GetObject(br.BlockTableRecord, OpenMode.ForRead);

                    bool reExplodable = false;
                    // A block defined as not explodable is made explodable for the duration of
                    // this reference's explosion; if the flag cannot be set, that reference is
                    // left in place.
                    if (!refBtr.Explodable)
                    {
                        try
                        {
                            tr.GetObject(refBtr.ObjectId, OpenMode.ForWrite);
                            refBtr.Explodable = true;
                            reExplodable = true;
                        }
                        catch (System.Exception)
                        {
                            // can't set explodable, skip this reference
                            continue;
                        }
                    }
                    
                    // The exploded parts are added to the same record that held the reference, and
                    // then the reference itself is erased.
                    ExplodeBlockReference(br, btr);
                    br.Erase();

                    // The original Explodable setting of the definition is restored after each
                    // explosion.
                    if (reExplodable)
                        refBtr.Explodable = false;
                }
            }
        }

        /// <summary>
        /// Same as BlockReference.ExplodeToOwnerSpace(), except for erasing exploded block reference.
        /// </summary>
        /// <param name="br">A block reference.</param>
        public static void ExplodeBlockReference(this BlockReference br, BlockTableRecord owner)
        {
            if (br == null)
                throw new System.ArgumentNullException("br");
            if (owner == null)
                throw new System.ArgumentNullException("owner");

            var tr = br.Database.TransactionManager.TopTransaction;
            if (tr == null)
                throw new Exception(ErrorStatus.NoActiveTransactions);

            using (var objCln = new DBObjectCollection())
            {
                // Process each attribute in the AttributeCollection
                foreach (ObjectId id in br.AttributeCollection)
                {
                    // Attribute references are turned into standalone entities before exploding:
                    // multiline ones as their MText, others as DBText through ConvertToText. Each
                    // one is appended to the owner so the values shown on the reference survive.
                    var attRef = (AttributeReference)tr.GetObject(id, OpenMode.ForRead);

                    if (attRef.IsMTextAttribute)
                    {
                        var mtxt = attRef.MTextAttribute;
                        owner.AppendEntity(mtxt);
                        tr.AddNewlyCreatedDBObject(mtxt, true);
                    }
                    else
                    {
                        var txt = attRef.ConvertToText();
                        owner.AppendEntity(txt);
                        tr.AddNewlyCreatedDBObject(txt, true);
                    }
                }

                // Explode fills objCln with new entities that are not yet in the database and are
                // already transformed by the reference.
                br.Explode(objCln);

                foreach (Entity ent in objCln)
                {
                    // Attribute definitions from the block are kept as text only when constant,
                    // because the values of non-constant ones already came from the references
                    // above. Every definition is disposed because it is never added to the
                    // database.
                    if (ent is AttributeDefinition attDef)
                    {
                        if (attDef.Constant)
                        {
                            if (attDef.IsMTextAttributeDefinition)
                            {
                                var mtext = attDef.MTextAttributeDefinition;
                                owner.AppendEntity(mtext);
                                tr.AddNewlyCreatedDBObject(mtext, true);
                            }
                            else
                            {
                                var txt = attDef.ConvertToText();
                                owner.AppendEntity(txt);
                                tr.AddNewlyCreatedDBObject(txt, true);
                            }
                        }
                        attDef.Dispose();
                    }
                    else
                    {
                        owner.AppendEntity(ent);
                        tr.AddNewlyCreatedDBObject(ent, true);
                    }
                }
            }
        }

        /// <summary>
        /// Works for DBText and its subclasses such as attribute references and definitions,
        /// copying the common entity properties and the text geometry into a new DBText that is not
        /// yet in any database.
        /// </summary>
        public static DBText ConvertToText<T>(this T attrib) where T : DBText
        {
            var txt = new DBText();

            txt.SetPropertiesFrom(attrib);
            txt.Height = attrib.Height;
            txt.Justify = attrib.Justify;
            // The alignment point is copied only for justifications other than BaseLeft, where the
            // text is placed by its alignment point rather than its position.
            if (txt.Justify != AttachmentPoint.BaseLeft)
                txt.AlignmentPoint = attrib.AlignmentPoint;
            txt.Normal = attrib.Normal;
            txt.Oblique = attrib.Oblique;
            txt.Position = attrib.Position;
            txt.Rotation = attrib.Rotation;
            txt.TextString = attrib.TextString;
            txt.TextStyleId = attrib.TextStyleId;
            txt.Thickness = attrib.Thickness;

            return txt;
        }


        public static int PurgePointCloud(this Database db, int flag)
        {
            int purged = 0;

            // Needs a caller's transaction for opening definitions for write.
            var tr = db.TransactionManager.TopTransaction;

            if (tr == null)
                throw new Exception(ErrorStatus.NoActiveTransactions);

            var dic = db.GetNOD();
            // A drawing without ACAD_POINTCLOUD_EX_DICT has nothing to purge and returns 0.
            if (dic.Contains("ACAD_POINTCLOUD_EX_DICT"))
            {
                var pointCloudDictId = dic.GetAt("ACAD_POINTCLOUD_EX_DICT");

                foreach (var entry in (DBDictionary)pointCloudDictId.GetObject(OpenMode.ForRead))
                {
                    var id = entry.Value;

                    // Entries are filtered by the runtime class name, so other objects in the
                    // dictionary are never erased.
                    if (id.ObjectClass.Name == "AcDbPointCloudDefEx")
                    {
                        var defEx = id.GetObject<PointCloudDefEx>();

                        // Bit 4 erases every definition, bit 1 erases those with EntityCount 0,
                        // and bit 2 erases those with no active file name. For example, with flag
                        // 3 a definition used by 2 entities but with an empty ActiveFileName is
                        // still erased.
                        if ((flag & 4) == 4
                            || (flag & 1) == 1 && defEx.EntityCount == 0
                            || (flag & 2) == 2 && string.IsNullOrEmpty(defEx.ActiveFileName))
                        {
                            // Reopening the id for write in the same transaction makes defEx
                            // write-enabled before Erase.
                            tr.GetObject(id, OpenMode.ForWrite);
                            defEx.Erase();

                            purged++;
                        }
                    }
                }
            }
            return purged;
        }



        public static void ConvertToText(this MText mtext)
        {
            // Needs a caller's transaction for opening the owner and the MText for write.
            var tr = mtext.Database.TransactionManager.TopTransaction;
            if (tr == null)
                throw new Exception(ErrorStatus.NoActiveTransactions);

            // Split MText to single lines
            var txts = mtext.Text.Split(new char[] { '\r', '\n' }, System.StringSplitOptions.RemoveEmptyEntries);
            // Direction turned by minus a right angle about Normal points down the text. Scaled by
            // LineSpaceDistance it is the step between lines: Direction (1,0,0), Normal Z and
            // spacing 5 give (0,-5,0).
            var offset = mtext.Direction.RotateBy(-System.Math.PI / 2.0, mtext.Normal) * mtext.LineSpaceDistance;
            var pt = mtext.Location;

            var attach = mtext.Attachment;
            // Top attachments keep the location unchanged. The middle and bottom cases shift the
            // point up from the block's reference point to the first line.
            switch (attach)
            {
                case AttachmentPoint.MiddleLeft:
                case AttachmentPoint.MiddleCenter:
                case AttachmentPoint.MiddleRight:
                    // Shifts up by half of the block height minus one line; for example,
                    // ActualHeight 15 and TextHeight 2.5 give a shift of 6.25.
                    pt += mtext.Direction.RotateBy(System.Math.PI / 2.0, mtext.Normal) * ((mtext.ActualHeight - mtext.TextHeight) * 0.5);
                    break;
                case AttachmentPoint.BottomLeft:
                    attach = AttachmentPoint.BaseLeft;
                    // Shifts up by the full block height minus one line to reach the first line's
                    // bottom, which then becomes its baseline with Base justification.
                    pt += mtext.Direction.RotateBy(System.Math.PI / 2.0, mtext.Normal) * (mtext.ActualHeight - mtext.TextHeight);
                    break;
                case AttachmentPoint.BottomCenter:
                    attach = AttachmentPoint.BaseCenter;
                    pt += mtext.Direction.RotateBy(System.Math.PI / 2.0, mtext.Normal) * (mtext.ActualHeight - mtext.TextHeight);
                    break;
                case AttachmentPoint.BottomRight:
                    attach = AttachmentPoint.BaseRight;
                    pt += mtext.Direction.RotateBy(System.Math.PI / 2.0, mtext.Normal) * (mtext.ActualHeight - mtext.TextHeight);
                    break;
            }

            // Each line is added to the record that owns the MText, so the text stays in the same
            // space or block.
            var btr = mtext.OwnerId.GetObject<BlockTableRecord>(OpenMode.ForWrite);

            foreach (string s in txts)
            {
                var txt = new DBText();

                txt.SetPropertiesFrom(mtext);
                txt.TextString = s;
                txt.Height = mtext.TextHeight;
                txt.Position = pt;
                txt.Justify = attach;
                // Position and alignment point are both set to pt, and the alignment point governs
                // for any justification other than BaseLeft.
                if (attach != AttachmentPoint.BaseLeft)
                    txt.AlignmentPoint = pt;
                txt.Rotation = mtext.Rotation;
                txt.TextStyleId = mtext.TextStyleId;

                btr.Add(txt);

                // The next line starts one line spacing further down.
                pt += offset;
            }

            // The MText is erased only after all its lines have been added, and it is opened for
            // write first if needed.
            if (!mtext.IsWriteEnabled)
                tr.GetObject(mtext.ObjectId, OpenMode.ForWrite);
            mtext.Erase();
        }
    }
}
