/*
 * Lisp entry points that check the argument count and types, then run a job on the active
 * document's database inside one committed transaction. Arguments checks the exact count, and
 * GetText, GetInt and GetBlock turn each TypedValue into a string, an integer or an opened block
 * definition. A wrong value throws ArgumentTypeException with a French label. InTransaction starts
 * the transaction that the helpers' GetObject calls need, so GetBlock and the table lookups work
 * only inside its job. Most functions return true (T to Lisp), while the two purges return the
 * count their job gives.
 */
using Autodesk.AutoCAD.ApplicationServices.Core;
using Autodesk.AutoCAD.Colors;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Runtime;


namespace ExpressDwgCleaner
{
    /// <summary>
    /// The functions that AutoCAD exposes to Lisp. Each one works on the active document's
    /// database and returns the job's count, or T.
    /// </summary>
    public static class LispFunctions
    {
        /// <summary>
        /// Read on each use, so it follows whichever document is active at that moment.
        /// </summary>
        static Database ActiveDatabase => Application.DocumentManager.MdiActiveDocument.Database;

        [LispFunction("AttSyncColor")]
        public static object AttSyncColor(ResultBuffer args)
        {
            var values = Arguments(args, 2);
            // Both values are read inside the job, with the block name first, so a bad block name
            // is reported before a bad color. The color index may be a 16-bit or a 32-bit integer
            // and is narrowed to short.
            return InTransaction(db => GetBlock(values[0])
                .AttSyncColor(Color.FromColorIndex(ColorMethod.ByAci, (short)GetInt(values[1], "indice de couleur"))));
        }

        [LispFunction("AttSyncScale")]
        public static object AttSyncScale(ResultBuffer args)
        {
            var values = Arguments(args, 1);
            return InTransaction(db => GetBlock(values[0]).AttSyncScale());
        }

        [LispFunction("AttSyncTextStyle")]
        public static object AttSyncTextStyle(ResultBuffer args)
        {
            var values = Arguments(args, 2);
            return InTransaction(db =>
            {
                var btr = GetBlock(values[0]);
                var styleName = GetText(values[1], "nom de style de texte");
                var styles = db.TextStyleTableId.GetObject<TextStyleTable>();
                // An unknown style name is reported as a wrong argument before any attribute is
                // changed.
                if (!styles.Has(styleName))
                    throw new ArgumentTypeException("nom de style de texte", values[1]);
                btr.AttSyncTextStyle(styles[styleName]);
            });
        }

        [LispFunction("DxPurge")]
        public static object DxPurge(ResultBuffer args)
            => Purge(args, (db, flags) => db.DxPurge(flags));

        [LispFunction("LayerFilterRemoveAll")]
        public static object LayerFilterRemoveAll(ResultBuffer args)
        {
            // Called only to reject any argument. This job and the one in MergeLayersToCnBase are
            // run without a transaction started here.
            Arguments(args, 0);
            ActiveDatabase.LayerFilterRemoveAll();
            return true;
        }

        [LispFunction("MergeLayersToCnBase")]
        public static object MergeLayersToCnBase(ResultBuffer args)
        {
            Arguments(args, 0);
            ActiveDatabase.MergeLayersToCnBase();
            return true;
        }

        [LispFunction("NestExplodeBlocks")]
        public static object NestExplodeBlocks(ResultBuffer args)
        {
            Arguments(args, 0);
            return InTransaction(db => db.NestExplodeBlocks());
        }

        [LispFunction("PurgePointCloud")]
        public static object PurgePointCloud(ResultBuffer args)
            => Purge(args, (db, flag) => db.PurgePointCloud(flag));

        [LispFunction("MTextToText")]
        public static object MTextToText(ResultBuffer args)
        {
            var values = Arguments(args, 1);
            // The || stops before the cast when the value is not an entity name. Checking the
            // class first makes another entity type give a Lisp argument error rather than the
            // InvalidCastException of GetObject<MText>.
            if (values[0].TypeCode != (int)LispDataType.ObjectId
                || ((ObjectId)values[0].Value).ObjectClass.Name != "AcDbMText")
                throw new ArgumentTypeException("nom d'entité MText", values[0]);
            return InTransaction(db => ((ObjectId)values[0].Value).GetObject<MText>().ConvertToText());
        }

        /// <summary>
        /// Runs a job on the active database in a transaction that is committed when the job ends.
        /// </summary>
        static object InTransaction(System.Action<Database> job)
        {
            using (var tr = ActiveDatabase.TransactionManager.StartTransaction())
            {
                job(ActiveDatabase);
                // Commit runs only if the job returns. On an exception the using block disposes
                // the uncommitted transaction, which aborts it and undoes the job's changes.
                tr.Commit();
            }
            return true;
        }

        /// <summary>
        /// Runs a purge with the flags given as the one argument and returns its count.
        /// </summary>
        static object Purge(ResultBuffer args, System.Func<Database, int, int> purge)
        {
            // The flags are read before any transaction starts, so a wrong argument starts none.
            // InTransaction always returns true, so the lambda stores the job's count in count
            // instead; a purge that removes 3 objects gives 3 to Lisp.
            var flags = GetInt(Arguments(args, 1)[0], "entier");
            int count = 0;
            InTransaction(db => count = purge(db, flags));
            return count;
        }

        static TypedValue[] Arguments(ResultBuffer args, int count)
        {
            // A call with no arguments gives a null buffer, taken as zero values. With count 1,
            // two values throw TooManyArgsException and none throws TooFewArgsException.
            var values = args == null ? new TypedValue[0] : args.AsArray();
            if (values.Length < count)
                throw new TooFewArgsException();
            if (values.Length > count)
                throw new TooManyArgsException();
            return values;
        }

        static string GetText(TypedValue tv, string expected)
        {
            if (tv.TypeCode != (int)LispDataType.Text)
                throw new ArgumentTypeException(expected, tv);
            return (string)tv.Value;
        }

        static int GetInt(TypedValue tv, string expected)
        {
            // A Lisp integer can arrive as a 16-bit or a 32-bit value; both are widened to int.
            if (tv.TypeCode == (int)LispDataType.Int16)
                return (short)tv.Value;
            if (tv.TypeCode != (int)LispDataType.Int32)
                throw new ArgumentTypeException(expected, tv);
            return (int)tv.Value;
        }

        /// <summary>
        /// The block definition named by the argument, opened in the current transaction.
        /// </summary>
        static BlockTableRecord GetBlock(TypedValue tv)
        {
            var name = GetText(tv, "nom de bloc");
            // Opens through the top transaction, so this works only inside InTransaction's job;
            // the record it returns is open for read.
            var blocks = ActiveDatabase.BlockTableId.GetObject<BlockTable>();
            if (!blocks.Has(name))
                throw new ArgumentTypeException("nom de bloc", tv);
            return blocks[name].GetObject<BlockTableRecord>();
        }
    }
}
