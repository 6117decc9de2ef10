/*
 * Shows the license agreement in a rich text box and prints it on request. At construction, an RTF
 * file beside the executing assembly is chosen by the current UI culture, then its parent
 * cultures, then a fixed English name; if none exists, the box stays empty. Printing copies the
 * content through an in-memory XAML stream into a FlowDocument, sizes it to the page and printable
 * area reported by the printer the user chooses, and writes it as XPS.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Windows;
using System.Windows.Documents;
using System.Windows.Xps;

namespace Cyteza.Ets4.Setup
{
    public partial class WelcomeAndEulaControl
    {
        #region constructor

        public WelcomeAndEulaControl()
        {
            InitializeComponent();
            LoadEulaFile();
        }

        #endregion

        #region loadEulaFile

        private void LoadEulaFile()
        {
            // EULA files are looked up in the folder of the executing assembly.
            var currentDirectory = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);

            // Look first at requested culture and its parents. If nothing is found, fall back to the invariant culture (which in
            // bootstrappers culture-sensitive content is always en-US).

            for (var cultureInfo = CultureInfo.CurrentUICulture; true; cultureInfo = cultureInfo.Parent) // Safe here, since cultures always end at some point (InvariantCulture)
            {
                // For a UI culture of de-DE this tries "Software License Agreement de-DE_V40.rtf",
                // then the parent de, and then stops because de is neutral.
                var possibleEulaFile = Path.Combine(currentDirectory, "Software License Agreement " + cultureInfo.Name +
                                                                      "_V40.rtf");

                if (File.Exists(possibleEulaFile))
                {
                    LoadEulaFile(possibleEulaFile);
                    return;
                }

                if (cultureInfo.IsNeutralCulture)
                {
                    break;
                }
            }

            // Fallback to en-US
            var eulaFile = Path.Combine(currentDirectory, "Software License Agreement EN_V40.rtf");
            if (File.Exists(eulaFile))
            {
                LoadEulaFile(eulaFile);
            }
        }

        [SuppressMessage("Microsoft.Reliability", "CA2000:Dispose objects before losing scope", Justification = "Object is not owned by method.")]
        private void LoadEulaFile(string path)
        {
            // The range spans the whole document, so Load replaces any existing content rather
            // than appending to it.
            var textRange = new TextRange(EulaText.Document.ContentStart, EulaText.Document.ContentEnd);
            // Opened read-only with shared read access; the using block closes the file as soon as
            // the RTF is parsed.
            using (var fs = new FileStream(path,
                                           FileMode.Open, FileAccess.Read, FileShare.Read))
            {
                textRange.Load(fs, DataFormats.Rtf);
            }
        }

        #endregion

        #region PrintEulaClickHandler
        private void PrintEula_Click(object sender, RoutedEventArgs e)
        {
            // Save the EULA RichTextBox contents into a memory stream
            var textRange = new TextRange(EulaText.Document.ContentStart, EulaText.Document.ContentEnd);
            // The stream is read from its current position, so it is rewound to 0 before the
            // Load below reads it.
            var memoryStream = new MemoryStream();
            textRange.Save(memoryStream, DataFormats.Xaml);
            memoryStream.Position = 0;

            // Load the EULA RichTextBox contents into a FlowDocument because RichTextBox itself doesn't support
            // printing
            var eulaFlowDocument = new FlowDocument();
            var flowDocumentRange = new TextRange(eulaFlowDocument.ContentStart, eulaFlowDocument.ContentEnd);
            // Loading into this copy leaves the displayed document untouched when the page size
            // and padding change below.
            flowDocumentRange.Load(memoryStream, DataFormats.Xaml);

            System.Printing.PrintDocumentImageableArea ia = null;
            // Shows the print dialog. If the user cancels, the writer or the area is null and
            // nothing is printed.
            var xpsDocumentWriter = System.Printing.PrintQueue.CreateXpsDocumentWriter(ref ia);
            if (xpsDocumentWriter != null && ia != null)
            {
                var paginator = ((IDocumentPaginatorSource)eulaFlowDocument).DocumentPaginator;
                // The page takes the full media size; the margins come from the padding set below.
                paginator.PageSize = new Size(ia.MediaSizeWidth, ia.MediaSizeHeight);
                var pagePadding = eulaFlowDocument.PagePadding;
                // Each side gets at least the printer's unprintable margin. With media width 816,
                // origin 48 and extent 720, the right side gets max(816 - 768, padding), which is
                // 48 or more.
                eulaFlowDocument.PagePadding = new Thickness(Math.Max(ia.OriginWidth, pagePadding.Left),
                                                             Math.Max(ia.OriginHeight, pagePadding.Top),
                                                             Math.Max(
                                                                 ia.MediaSizeWidth -
                                                                 (ia.OriginWidth + ia.ExtentWidth), pagePadding.Right),
                                                             Math.Max(
                                                                 ia.MediaSizeHeight -
                                                                 (ia.OriginHeight + ia.ExtentHeight), pagePadding.Bottom));
                // An infinite column width keeps the text in one column spanning the page.
                eulaFlowDocument.ColumnWidth = double.PositiveInfinity;
                xpsDocumentWriter.Write(paginator);
            }
        }
        #endregion

    }
}
