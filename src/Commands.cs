using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;

namespace IxtaTix
{
    // Команды кнопок ленты: каждая открывает своё окно.

    [Transaction(TransactionMode.Manual)]
    public class HelpCommand : IExternalCommand
    {
        public Autodesk.Revit.UI.Result Execute(ExternalCommandData data, ref string message, ElementSet elements)
        {
            new HelpWindow().ShowDialog();
            return Autodesk.Revit.UI.Result.Succeeded;
        }
    }

    [Transaction(TransactionMode.Manual)]
    public class UpdateCommand : IExternalCommand
    {
        public Autodesk.Revit.UI.Result Execute(ExternalCommandData data, ref string message, ElementSet elements)
        {
            new UpdateWindow(data.Application.Application.VersionNumber).ShowDialog();
            return Autodesk.Revit.UI.Result.Succeeded;
        }
    }
}
