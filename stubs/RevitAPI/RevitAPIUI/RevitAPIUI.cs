// STAND-IN for Autodesk's RevitAPIUI.dll (Revit 2026): only the members the Torvilor add-in and its
// scripts call. RaiseIdling is the stand-in's own: the host stand-in calls it where Revit would
// raise Idling.
using Autodesk.Revit.DB;
using Autodesk.Revit.UI.Events;

namespace Autodesk.Revit.UI
{
    public enum Result { Failed = -1, Succeeded = 0, Cancelled = 1 }

    public interface IExternalCommand
    {
        Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements);
    }

    public class ExternalCommandData
    {
        public UIApplication Application { get; set; } = new(new ApplicationServices.Application());
    }

    public class UIDocument(Document document)
    {
        public Document Document => document;
    }

    public class UIApplication(ApplicationServices.Application application)
    {
        public ApplicationServices.Application Application => application;
        public UIDocument? ActiveUIDocument { get; set; }
        public event EventHandler<IdlingEventArgs>? Idling;
        public void RaiseIdling() => Idling?.Invoke(this, new IdlingEventArgs());
    }
}

namespace Autodesk.Revit.UI.Events
{
    public class IdlingEventArgs : EventArgs { }
}
