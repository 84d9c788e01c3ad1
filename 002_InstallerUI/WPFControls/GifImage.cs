using System.Windows.Controls;

namespace WPFControls
{
    /// <summary>
    /// The loading image of the main window's pages; the window only shows and hides it.
    /// </summary>
    public class GifImage : Image
    {
    }
}
