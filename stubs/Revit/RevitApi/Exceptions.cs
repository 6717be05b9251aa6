// Stand-in for Revit's exception classes (not the real RevitAPI).
namespace Autodesk.Revit.Exceptions
{
    public partial class ApplicationException : System.ApplicationException
    {
        public ApplicationException(string message) : base(message) { }
    }

    public partial class ArgumentException : ApplicationException
    {
        public ArgumentException(string message) : base(message) { }
    }

    public partial class ArgumentsInconsistentException : ArgumentException
    {
        public ArgumentsInconsistentException(string message) : base(message) { }
    }

    public partial class InvalidOperationException : ApplicationException
    {
        public InvalidOperationException(string message) : base(message) { }
    }

    public partial class ModificationOutsideTransactionException : InvalidOperationException
    {
        public ModificationOutsideTransactionException()
            : base("Attempt to modify the model outside of transaction.") { }
    }

    public partial class InvalidObjectException : InvalidOperationException
    {
        public InvalidObjectException() : base("The referenced object is not valid, possibly because it has been deleted from the database, or its creation was undone.") { }
    }
}

namespace Autodesk.Revit.Exceptions
{
    public partial class ArgumentNullException : ArgumentException
    {
        public ArgumentNullException(string name) : base("The input argument \"" + name + "\" of function is null.") { }
    }
}
