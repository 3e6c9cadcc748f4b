/*
 * Builds one ribbon panel at startup with a push button for each row of Buttons, each row binding
 * a button to a command class in this same assembly. When Revit shuts down, it runs the CloseMain
 * action if MainCommand has set one. Png loads an image embedded in the assembly for the windows
 * to use.
 */
using System;
using System.Reflection;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Autodesk.Revit.UI;

namespace IxtaTix
{
    /// <summary>
    /// Точка входа надстройки: панель на ленте Revit с кнопкой для каждого окна.
    /// </summary>
    public class App : IExternalApplication
    {
        // имя кнопки, подпись, класс команды (Commands.cs)
        static readonly string[][] Buttons =
        {
            new[] { "Main", "Проверка IDS", "IxtaTix.MainCommand" },
            new[] { "MapCheck", "Проверка маппинга", "IxtaTix.MapCheckCommand" },
            new[] { "Buildings", "Корпуса и секции", "IxtaTix.BuildingsCommand" },
            new[] { "LevelPlans", "Планы по уровню", "IxtaTix.LevelPlansCommand" },
            new[] { "ElemCodes", "Коды МССК элементов", "IxtaTix.ElemCodesCommand" },
            new[] { "RoomCodes", "Коды МССК помещений", "IxtaTix.RoomCodesCommand" },
            new[] { "Sp", "Анализ СтроимПросто", "IxtaTix.SpCommand" },
            new[] { "Tep", "ТЭП", "IxtaTix.TepCommand" },
            new[] { "Update", "Обновления", "IxtaTix.UpdateCommand" },
            new[] { "Help", "Справка", "IxtaTix.HelpCommand" },
        };

        // закрывает сохранённое главное окно при выходе из Revit (задаёт MainCommand)
        internal static Action CloseMain;

        public Autodesk.Revit.UI.Result OnStartup(UIControlledApplication app)
        {
            RibbonPanel panel = app.CreateRibbonPanel("IxtaTix");
            string asm = Assembly.GetExecutingAssembly().Location;
            // Each button points to this assembly's own file path, so the third column of Buttons
            // must match a command class name exactly, namespace included.
            foreach (string[] b in Buttons) panel.AddItem(new PushButtonData(b[0], b[1], asm, b[2]));
            return Autodesk.Revit.UI.Result.Succeeded;
        }

        public Autodesk.Revit.UI.Result OnShutdown(UIControlledApplication app)
        {
            // CloseMain stays null until the main window has been opened once in the session, so
            // shutdown does nothing in that case.
            if (CloseMain != null) CloseMain();
            return Autodesk.Revit.UI.Result.Succeeded;
        }

        /// <summary>
        /// PNG, встроенный в сборку (logo.png, helplogo.png); size — ширина в пикселях, 0 — как есть.
        /// </summary>
        public static ImageSource Png(string name, int size = 0)
        {
            var img = new BitmapImage();
            img.BeginInit();
            img.StreamSource = Assembly.GetExecutingAssembly().GetManifestResourceStream(name);
            // OnLoad reads the whole stream during EndInit, so the image does not depend on the
            // stream afterwards, and Freeze makes it usable from other threads.
            img.CacheOption = BitmapCacheOption.OnLoad;
            // Only the width is set, so WPF keeps the aspect ratio: a 256×128 resource with size
            // 64 decodes to 64×32.
            if (size > 0) img.DecodePixelWidth = size;
            img.EndInit();
            img.Freeze();
            return img;
        }
    }
}
