// Stands in for WPF (PresentationFramework) in tests under Mono: System.Windows.Window only, with
// the members the loaded add-in classes touch outside their UI code.
namespace System.Windows
{
    public class Window
    {
        public string Title { get; set; }
    }
}
