// Stand-in for AutoCAD: transactions of the in-memory drawing. There is no rollback: every change
// stands at once, and Commit or Dispose only closes the objects that the transaction opened.
using System;
using System.Collections.Generic;

using Autodesk.AutoCAD.Runtime;

using Exception = Autodesk.AutoCAD.Runtime.Exception;

namespace Autodesk.AutoCAD.DatabaseServices
{
    /// <summary>
    /// Transactions stack in their manager; each records what it opens and makes it read-only again
    /// when it ends.
    /// </summary>
    public enum OpenMode
    {
        ForRead,
        ForWrite
    }

    public class TransactionManager
    {
        readonly Stack<Transaction> transactions = new Stack<Transaction>();

        public Transaction TopTransaction => transactions.Count == 0 ? null : transactions.Peek();

        public Transaction StartTransaction()
        {
            var tr = new Transaction(this);
            transactions.Push(tr);
            return tr;
        }

        internal void End(Transaction tr)
        {
            if (TopTransaction == tr)
                transactions.Pop();
        }
    }

    public class Transaction : IDisposable
    {
        readonly TransactionManager manager;
        readonly List<DBObject> opened = new List<DBObject>();

        internal Transaction(TransactionManager manager)
        {
            this.manager = manager;
        }

        public DBObject GetObject(ObjectId id, OpenMode mode)
        {
            var obj = id.Object ?? throw new Exception(ErrorStatus.NullObjectId);
            if (obj.IsErased)
                throw new Exception(ErrorStatus.WasErased);
            if (mode == OpenMode.ForWrite)
            {
                if (obj is Entity ent && ent.IsOnLockedLayer)
                    throw new Exception(ErrorStatus.OnLockedLayer);
                obj.IsWriteEnabled = true;
            }
            opened.Add(obj);
            return obj;
        }

        /// <summary>
        /// add is ignored here; in AutoCAD false removes the object from the transaction.
        /// </summary>
        public void AddNewlyCreatedDBObject(DBObject obj, bool add)
        {
            obj.IsWriteEnabled = true;
            opened.Add(obj);
        }

        public void Commit() => Dispose();

        public void Dispose()
        {
            opened.ForEach(obj => obj.IsWriteEnabled = false);
            opened.Clear();
            manager.End(this);
        }
    }
}
