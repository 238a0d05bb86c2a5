using System.Windows.Controls;

namespace IxvaNo.Classes
{
    /// <summary>The balloon that shows a chat message while its window is not active.</summary>
    public partial class MessageBallon : UserControl
    {
        public MessageBallon()
        {
            InitializeComponent();
        }
    }
}
