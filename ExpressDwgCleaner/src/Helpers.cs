/*
 * Extension methods that open database objects through the top transaction of the object's
 * database. A transaction must therefore already be started, as LispFunctions.InTransaction does,
 * and each object opened here belongs to that transaction. Id collections, dictionaries and
 * attribute collections are mapped to opened objects lazily, so each object is opened only when
 * the sequence is enumerated. The other helpers read the named objects dictionary and named or
 * extension dictionaries, and add new entities to a block.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

using Autodesk.AutoCAD.DatabaseServices;


namespace ExpressDwgCleaner
{
    static class Helpers
    {
        /// <summary>
        /// Opens each id of a collection, a symbol table or a block table record through the
        /// top transaction.
        /// </summary>
        public static IEnumerable<T> GetObjects<T>(this IEnumerable ids, OpenMode mode = OpenMode.ForRead) where T : DBObject
            => ids.Cast<ObjectId>().Select(id => id.GetObject<T>(mode));

        /// <summary>
        /// Opens the object of each entry of a dictionary.
        /// </summary>
        public static IEnumerable<T> GetObjects<T>(this DBDictionary dic, OpenMode mode = OpenMode.ForRead) where T : DBObject
            => dic.Select(entry => entry.Value.GetObject<T>(mode));

        public static IEnumerable<AttributeReference> GetObjects(this AttributeCollection atts, OpenMode mode)
            => atts.GetObjects<AttributeReference>(mode);

        public static void ForEach<T>(this IEnumerable<T> source, Action<T> action)
        {
            foreach (var item in source)
                action(item);
        }

        /// <summary>
        /// The cast throws InvalidCastException when the opened object is not a T.
        /// </summary>
        public static T GetObject<T>(this ObjectId id, OpenMode mode = OpenMode.ForRead) where T : DBObject
            => (T)id.Database.TransactionManager.TopTransaction.GetObject(id, mode);

        public static DBDictionary GetNOD(this Database db)
            => db.NamedObjectsDictionaryId.GetObject<DBDictionary>();

        /// <summary>
        /// Gives null when the key is missing or when its object is not a dictionary.
        /// </summary>
        public static DBDictionary TryGetNamedDictionary(this DBDictionary dic, string name)
            => dic.Contains(name) ? dic.GetAt(name).GetObject(OpenMode.ForRead) as DBDictionary : null;

        /// <summary>
        /// Gives null for an object that has no extension dictionary, instead of opening a null id.
        /// </summary>
        public static DBDictionary TryGetExtensionDictionary(this DBObject obj)
            => obj.ExtensionDictionary.IsNull ? null : obj.ExtensionDictionary.GetObject<DBDictionary>();

        public static void Add(this BlockTableRecord btr, Entity ent)
        {
            btr.AppendEntity(ent);
            // AddNewlyCreatedDBObject must follow AppendEntity so that the transaction takes
            // charge of the new entity.
            btr.Database.TransactionManager.TopTransaction.AddNewlyCreatedDBObject(ent, true);
        }
    }
}
