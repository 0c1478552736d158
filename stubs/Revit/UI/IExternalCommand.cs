// Stands in for the Revit API (Autodesk.Revit.UI): the command interface Revit calls when a user runs a plug-in command.
using Autodesk.Revit.DB;

namespace Autodesk.Revit.UI
{
    public enum Result
    {
        Succeeded = 0,
        Cancelled = 1,
    }

    /// <summary>What the host hands a command; the stand-in's commands read nothing from it.</summary>
    public class ExternalCommandData
    {
    }

    public interface IExternalCommand
    {
        Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements);
    }
}
