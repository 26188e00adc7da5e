// Stand-in for AutoCAD: runtime classes, errors and the LispFunction attribute.
using System;
using System.Collections.Generic;

using Autodesk.AutoCAD.DatabaseServices;

namespace Autodesk.AutoCAD.Runtime
{
    public enum ErrorStatus
    {
        NullObjectId,
        WasErased,
        NotOpenForWrite,
        OnLockedLayer,
        KeyNotFound,
        DuplicateRecordName,
        CannotExplodeEntity,
        NoActiveTransactions
    }

    public class Exception : System.Exception
    {
        public Exception(ErrorStatus errorStatus)
            : base("e" + errorStatus)
        {
            ErrorStatus = errorStatus;
        }

        public ErrorStatus ErrorStatus { get; }
    }

    public class RXClass
    {
        internal RXClass(Type type)
        {
            Name = "AcDb" + type.Name;
            // DxfName is the upper-cased type name except for BlockReference, so DBText gives
            // DBTEXT and the name AcDbDBText, where AutoCAD gives TEXT and AcDbText.
            DxfName = type == typeof(BlockReference) ? "INSERT" : type.Name.ToUpperInvariant();
        }

        public string Name { get; }
        public string DxfName { get; }
    }

    public static class RXObject
    {
        static readonly Dictionary<Type, RXClass> classes = new Dictionary<Type, RXClass>();

        public static RXClass GetClass(Type type)
        {
            if (!classes.TryGetValue(type, out var rxClass))
                classes[type] = rxClass = new RXClass(type);
            return rxClass;
        }
    }

    [AttributeUsage(AttributeTargets.Method)]
    public class LispFunctionAttribute : Attribute
    {
        public LispFunctionAttribute(string globalName)
        {
            GlobalName = globalName;
        }

        public string GlobalName { get; }
    }
}
