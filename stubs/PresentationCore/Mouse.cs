// Stand-in for WPF's PresentationCore (Mono has none): the mouse cursor override the plug-in sets
// while a driver loads. No window shows it here.
namespace System.Windows.Input
{
    /// <summary>A mouse cursor.</summary>
    public sealed class Cursor
    {
    }

    /// <summary>The cursors the plug-in uses.</summary>
    public static class Cursors
    {
        /// <summary>The wait cursor.</summary>
        public static Cursor Wait { get; } = new Cursor();
    }

    /// <summary>The mouse device.</summary>
    public static class Mouse
    {
        /// <summary>The cursor shown over the whole application, or null for none.</summary>
        public static Cursor OverrideCursor { get; set; }
    }
}
