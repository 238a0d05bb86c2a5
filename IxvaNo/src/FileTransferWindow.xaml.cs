using System;
using System.Windows;
using core.Module.FileTransfer;

namespace IxvaNo
{
    /// <summary>A file transfer session with one device's user.</summary>
    public partial class FileTransferWindow : Window
    {
        public FileTransferSession Session { get; private set; }

        public string Serial
        {
            get { return tbSerial.Text; }
            set { tbSerial.Text = value; }
        }

        public FileTransferWindow(Guid id)
        {
            InitializeComponent();
            Session = new FileTransferSession(id);
            tbSession.Text = id.ToString();
        }

        private void CloseClick(object sender, RoutedEventArgs e)
        {
            Close();
        }
    }
}
