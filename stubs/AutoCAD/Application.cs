// Stand-in for AutoCAD: the application, its active document, the editor's command line,
// colours and Lisp values.
using System;
using System.Collections.Generic;

using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;

namespace Autodesk.AutoCAD.ApplicationServices
{
    public class Document
    {
        public Document(Database database)
        {
            Database = database;
        }

        public Database Database { get; }
        public Editor Editor { get; } = new Editor();
    }

    public class DocumentCollection
    {
        public Document MdiActiveDocument { get; set; }
    }
}

namespace Autodesk.AutoCAD.ApplicationServices.Core
{
    public static class Application
    {
        public static DocumentCollection DocumentManager { get; } = new DocumentCollection();
    }
}

namespace Autodesk.AutoCAD.EditorInput
{
    public class Editor
    {
        /// <summary>
        /// Messages are written to the console here, not to AutoCAD's command line.
        /// </summary>
        public void WriteMessage(string message) => Console.Write(message);
    }
}

namespace Autodesk.AutoCAD.Colors
{
    public enum ColorMethod
    {
        ByLayer = 192,
        ByAci = 195
    }

    public sealed class Color
    {
        public short ColorIndex { get; private set; }

        /// <summary>
        /// The color method is dropped here, so every color acts as an ACI index, whereas AutoCAD's
        /// Color keeps its method.
        /// </summary>
        public static Color FromColorIndex(ColorMethod colorMethod, short colorIndex) => new Color { ColorIndex = colorIndex };
    }
}

namespace Autodesk.AutoCAD.DatabaseServices
{
    public enum LispDataType
    {
        Int16 = 5003,
        Text = 5005,
        ObjectId = 5006,
        Int32 = 5010,
        Nil = 5019
    }

    public struct TypedValue
    {
        public TypedValue(int typeCode, object value)
        {
            TypeCode = (short)typeCode;
            Value = value;
        }

        public short TypeCode { get; }
        public object Value { get; }
    }

    public class ResultBuffer
    {
        readonly List<TypedValue> values = new List<TypedValue>();

        public ResultBuffer(params TypedValue[] values)
        {
            this.values.AddRange(values);
        }

        public void Add(TypedValue value) => values.Add(value);
        public TypedValue[] AsArray() => values.ToArray();
    }
}
