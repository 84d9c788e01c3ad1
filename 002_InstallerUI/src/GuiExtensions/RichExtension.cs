/*
 * Loads RTF strings into WPF RichTextBox controls and checks whether the result shows anything.
 * SetRtf replaces the document through a memory stream, and IsEmptyContent judges the loaded
 * document. HasTextRtfContent runs both on a throwaway box. LoadLicense chains them, trying the
 * caller's text, then the license service's text, then a packaged license.rtf, and logs each
 * outcome through the engine wrapper.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using InstallerAPI.Common;
using InstallerAPI.Extensions;
using InstallerAPI.MefImpl;

namespace InstallerUI.GuiExtensions
{
    public static class RichExtension
    {
        public static bool HasTextRtfContent(this string text)
        {
            // Whitespace or null text returns false before any RichTextBox is created.
            return text.IsNotNullOrWhiteSpace() && !IsEmptyContent(new RichTextBox().SetRtf(text));
        }

        /// <summary>
        /// Sets the Rtf value for the RichTextBox
        /// </summary>
        public static RichTextBox SetRtf(this RichTextBox rtb, string document)
        {
            // Clearing first means an empty or whitespace document leaves the box blank instead of
            // keeping earlier content.
            rtb.Document.Blocks.Clear();
            if (string.IsNullOrWhiteSpace(document))
            {
                return rtb;
            }
            using (var stream = new MemoryStream(Encoding.Default.GetBytes(document)))
            {
                stream.Position = 0;
                rtb.SelectAll();
                rtb.Selection.Load(stream, DataFormats.Rtf);
            }
            return rtb;
        }

        /// <summary>
        /// Returns true if the contents of the richtextbox are empty
        /// </summary>
        public static bool IsEmptyContent(this RichTextBox rtb)
        {
            // Believe it or not there is no easy way to check if the document is empty
            var textRange = new TextRange(rtb.Document.ContentStart, rtb.Document.ContentEnd);
            // A picture-only document counts as content, because any Image inside a
            // BlockUIContainer makes it non-empty even with no text.
            return !(textRange.Text.IsNotNullOrWhiteSpace()
                || rtb.Document.Blocks.OfType<BlockUIContainer>().Select(c => c.Child).OfType<Image>().Any());
        }

        internal static bool LoadLicense(this RichTextBox rtb, IEngineWrapper engine = null, IEndUserAgreementLicense eula = null, string text = null)
        {
            bool loaded = true;
            engine = engine ?? Mef.GetService<IEngineWrapper>();
            engine.LogVerbose("Start loading license...");
            if (string.IsNullOrWhiteSpace(text))
            {
                eula = eula ?? Mef.GetService<IEndUserAgreementLicense>();
                text = eula?.GetText(null, null);
                // The result stays true only when the caller's own text loads non-empty; any
                // fallback source, including the service, reports false.
                loaded = false;
            }
            rtb.SetRtf(text);
            if (rtb.IsEmptyContent())
            {
                loaded = false;
                engine.LogVerbose("License wasn't found in resources. Used default.");
                // If this resource stream is missing, text keeps its earlier value, so the second
                // SetRtf gives the same empty document and the failure branch below runs.
                var streamResource = Application.GetResourceStream(new Uri("InstallerResources;component/documents/license.rtf", UriKind.Relative));
                if (streamResource?.Stream != null)
                {
                    using (StreamReader sr = new StreamReader(streamResource.Stream))
                    {
                        text = sr.ReadToEnd();
                    }
                }
                rtb.SetRtf(text);
            }

            if (!rtb.IsEmptyContent())
            {
                engine.LogVerbose("License was found in resources.");
                engine.LogVerbose("Loading license is finished.");
            }
            else
            {
                loaded = false;
                engine.LogVerbose("Loading license is failed.");
            }
            return loaded;
        }
    }
}
