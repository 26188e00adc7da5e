using Autodesk.AutoCAD.DatabaseServices;

namespace ExpressDwgCleaner {
	/// <summary>
	/// Raised when a Lisp-callable command receives fewer arguments than it requires.
	/// </summary>
	public class TooFewArgsException : LispException {
		public TooFewArgsException()
		: base("Nombre d'arguments insuffisant") {
		}
	}

	public class TooManyArgsException : LispException {
		public TooManyArgsException()
		: base("Nombre d'arguments trop important") {
		}
	}

	public class ArgumentTypeException : LispException {
		public ArgumentTypeException(string s, TypedValue tv)
		: base("Type d'argument incorrect: " + s + " " + (tv.TypeCode == (int)LispDataType.Nil ? "nil" : tv.Value)) {
		}
	}

	/// <summary>
	/// Base of the errors that the Lisp functions throw; AutoCAD shows the message.
	/// </summary>
	public class LispException : System.Exception {
		public LispException(string message)
		: base(message) {
		}
	}
}
