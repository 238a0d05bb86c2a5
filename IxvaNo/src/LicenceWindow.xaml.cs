using System.IO;
using System.Windows;
using System.Windows.Documents;

namespace IxvaNo
{
    /// <summary>
    /// Shows the licence. Only Accept gives a true dialog result; in view mode there is nothing to
    /// accept, and the window only closes.
    /// </summary>
    public partial class LicenceWindow : Window
    {
        public LicenceWindow(bool viewMode)
        {
            InitializeComponent();
            if (viewMode) AcceptButton.Visibility = Visibility.Collapsed;
        }

        public void LoadText(string path)
        {
            using (var stream = File.OpenRead(path))
            {
                new TextRange(LicenceText.Document.ContentStart, LicenceText.Document.ContentEnd).Load(stream, DataFormats.Rtf);
            }
        }

        private void AcceptClick(object sender, RoutedEventArgs e)
        {
            DialogResult = true;
        }
    }
}
