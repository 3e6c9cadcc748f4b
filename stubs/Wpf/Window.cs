// Stands in for WPF (PresentationFramework) in tests under Mono: the base class of AgrWindow and the
// WPF types of its fields (its lambda cache included), so its static helpers (ParamFor, Find, Str,
// Augment, Flat, TextOf, NumOf, BoolOf) can run in a test. Nothing here draws or does anything.
namespace System.Windows
{
    public class Window
    {
        public string Title { get; set; }
    }

    public class Style { }
}

namespace System.Windows.Controls
{
    public class DataGrid { }
    public class DataGridColumn { }
}
