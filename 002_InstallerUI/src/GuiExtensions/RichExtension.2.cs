/*
 * Replaces the whole content of a WPF RichTextBox with an RTF string, encoded with the system
 * default code page and loaded over a full selection.
 */
using System.IO;
using System.Text;
using System.Windows;
using System.Windows.Controls;

namespace InstallerUI.src.GuiExtensions
{
    public static class RichExtension
    {
        public static void SetRtf(this RichTextBox rtb, string document)
        {
            var memoryStream = new MemoryStream(Encoding.Default.GetBytes(document));
            memoryStream.Position = 0;

            rtb.SelectAll();
            rtb.Selection.Load(memoryStream, DataFormats.Rtf);
        }
    }
}
