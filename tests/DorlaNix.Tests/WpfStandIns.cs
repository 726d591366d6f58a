// Stand-in for the WPF names that the launcher's WPF-free files use: WPF's assemblies are
// built for Windows and do not load on Linux, so the tests compile these instead.
namespace System.Windows
{
    public enum Visibility
    {
        Visible,
        Hidden,
        Collapsed
    }
}

namespace System.Windows.Controls
{
}
