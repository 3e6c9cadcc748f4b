/*
 * Holds the command classes behind the ribbon buttons, each of which opens one window from the
 * Revit application it is given and then reports success. Most of them open a new modal window
 * every time, and Execute returns only after the user closes it. MainCommand keeps a single main
 * window in a static field for the whole session and refreshes it on later calls. SpCommand keeps
 * a single modeless window in SpWindow.Current and brings it to the front instead of opening a
 * second one.
 */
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
            // ShowDialog blocks until the window closes, so Succeeded is returned only afterwards.
            new HelpWindow().ShowDialog();
            return Autodesk.Revit.UI.Result.Succeeded;
        }
    }

    [Transaction(TransactionMode.Manual)]
    public class UpdateCommand : IExternalCommand
    {
        public Autodesk.Revit.UI.Result Execute(ExternalCommandData data, ref string message, ElementSet elements)
        {
            // The window receives the version string of the running Revit rather than the whole
            // application object.
            new UpdateWindow(data.Application.Application.VersionNumber).ShowDialog();
            return Autodesk.Revit.UI.Result.Succeeded;
        }
    }

    [Transaction(TransactionMode.Manual)]
    public class MapCheckCommand : IExternalCommand
    {
        public Autodesk.Revit.UI.Result Execute(ExternalCommandData data, ref string message, ElementSet elements)
        {
            new MapCheckWindow(data.Application).ShowDialog();
            return Autodesk.Revit.UI.Result.Succeeded;
        }
    }

    // главное окно одно на сеанс: при повторном вызове обновляется список моделей
    [Transaction(TransactionMode.Manual)]
    public class MainCommand : IExternalCommand
    {
        /// <summary>
        /// The field is static, so the same window instance outlives each command call and is
        /// shared by every call.
        /// </summary>
        static MainWindow kept;

        public Autodesk.Revit.UI.Result Execute(ExternalCommandData data, ref string message, ElementSet elements)
        {
            if (kept == null)
            {
                kept = new MainWindow(data.Application);
                // The lambda reads the static field when it runs, so at shutdown it closes
                // whatever window kept holds at that moment.
                App.CloseMain = () => { kept.ForceClose = true; kept.Close(); };
            }
            else kept.Reopen(data.Application);
            kept.ShowDialog();
            return Autodesk.Revit.UI.Result.Succeeded;
        }
    }

    [Transaction(TransactionMode.Manual)]
    public class TepCommand : IExternalCommand
    {
        public Autodesk.Revit.UI.Result Execute(ExternalCommandData data, ref string message, ElementSet elements)
        {
            new TepWindow(data.Application).ShowDialog();
            return Autodesk.Revit.UI.Result.Succeeded;
        }
    }

    // окно отчёта немодальное и одно: действия в Revit идут через ExternalEvent
    [Transaction(TransactionMode.Manual)]
    public class SpCommand : IExternalCommand
    {
        public Autodesk.Revit.UI.Result Execute(ExternalCommandData data, ref string message, ElementSet elements)
        {
            // This check depends on Current being null whenever no report window is open, because
            // a non-null value only activates the existing window and never opens a new one.
            if (SpWindow.Current != null) { SpWindow.Current.Activate(); return Autodesk.Revit.UI.Result.Succeeded; }
            SpWindow.Current = new SpWindow(data.Application);
            // Show returns at once, so Execute finishes while the window stays open.
            SpWindow.Current.Show();
            return Autodesk.Revit.UI.Result.Succeeded;
        }
    }

    [Transaction(TransactionMode.Manual)]
    public class BuildingsCommand : IExternalCommand
    {
        public Autodesk.Revit.UI.Result Execute(ExternalCommandData data, ref string message, ElementSet elements)
        {
            // The building, level-plan, element-code and room-code commands all open a fresh modal
            // window on each call and keep no state between calls.
            new BuildingsWindow(data.Application).ShowDialog();
            return Autodesk.Revit.UI.Result.Succeeded;
        }
    }

    [Transaction(TransactionMode.Manual)]
    public class LevelPlansCommand : IExternalCommand
    {
        public Autodesk.Revit.UI.Result Execute(ExternalCommandData data, ref string message, ElementSet elements)
        {
            new LevelPlansWindow(data.Application).ShowDialog();
            return Autodesk.Revit.UI.Result.Succeeded;
        }
    }

    [Transaction(TransactionMode.Manual)]
    public class ElemCodesCommand : IExternalCommand
    {
        public Autodesk.Revit.UI.Result Execute(ExternalCommandData data, ref string message, ElementSet elements)
        {
            new ElemCodesWindow(data.Application).ShowDialog();
            return Autodesk.Revit.UI.Result.Succeeded;
        }
    }

    [Transaction(TransactionMode.Manual)]
    public class RoomCodesCommand : IExternalCommand
    {
        public Autodesk.Revit.UI.Result Execute(ExternalCommandData data, ref string message, ElementSet elements)
        {
            new RoomCodesWindow(data.Application).ShowDialog();
            return Autodesk.Revit.UI.Result.Succeeded;
        }
    }
}
