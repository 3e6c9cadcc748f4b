using System.IO;
using System.Linq;
using Autodesk.Revit.UI;
using Xunit;

namespace IxtaTix.Tests
{
    public class AppTests
    {
        [Fact]
        public void StartupPutsOneButtonPerCommandOnTheRibbon()
        {
            var ui = new UIControlledApplication();
            Assert.Equal(Autodesk.Revit.UI.Result.Succeeded, new App().OnStartup(ui));
            // Cast throws if the ribbon holds anything but push buttons, so this line also
            // requires that every item is one.
            var buttons = ui.GetRibbonPanels().SelectMany(p => p.GetItems()).Cast<PushButton>().ToList();
            Assert.Contains(buttons, b => b.ClassName == "IxtaTix.HelpCommand");
            foreach (PushButton b in buttons)
                Assert.Contains(typeof(IExternalCommand), typeof(App).Assembly.GetType(b.ClassName).GetInterfaces());
            Assert.Equal(Autodesk.Revit.UI.Result.Succeeded, new App().OnShutdown(ui));
        }

        [Fact]
        public void LogosAreEmbeddedPngs()
        {
            // App.Png decodes these with WPF, which Mono lacks; the resources themselves are checked here
            foreach (string name in new[] { "logo.png", "helplogo.png" })
                using (Stream s = typeof(App).Assembly.GetManifestResourceStream(name))
                {
                    var sig = new byte[8];
                    s.Read(sig, 0, 8);
                    Assert.Equal(new byte[] { 0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A }, sig);
                }
        }
    }
}
