// Stand-in for the window enums of WPF's PresentationFramework, which Mono does not have; only
// the members the code sets are listed.
namespace System.Windows
{
    public enum WindowState
    {
        Normal,
        Maximized,
    }

    public enum ResizeMode
    {
        NoResize,
        CanResize,
    }

    public enum WindowStyle
    {
        None,
        SingleBorderWindow,
    }
}
