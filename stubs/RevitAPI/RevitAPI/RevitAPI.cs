// STAND-IN for Autodesk's RevitAPI.dll (Revit 2026): only the members the Torvilor add-in and its
// scripts call, so the add-in builds and runs without Revit. It models no real document.
namespace Autodesk.Revit.ApplicationServices
{
    public class Application
    {
        public string VersionNumber { get; set; } = "2026";
    }
}

namespace Autodesk.Revit.DB
{
    public class Document
    {
        public string Title { get; set; } = "";
    }

    public class ElementSet { }
}

namespace Autodesk.Revit.Attributes
{
    public enum TransactionMode { Manual, ReadOnly }

    [AttributeUsage(AttributeTargets.Class)]
    public sealed class TransactionAttribute(TransactionMode mode) : Attribute
    {
        public TransactionMode Mode => mode;
    }
}
