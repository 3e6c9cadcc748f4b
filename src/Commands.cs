using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;

namespace IxtaTix
{
    // Команды кнопок ленты: каждая открывает своё окно.

    [Transaction(TransactionMode.Manual)]
    public class HelpCommand : IExternalCommand
    {
        public Result Execute(ExternalCommandData data, ref string message, ElementSet elements)
        {
            new HelpWindow().ShowDialog();
            return Result.Succeeded;
        }
    }
}
