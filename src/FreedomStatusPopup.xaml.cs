using System.Windows.Controls;

namespace FreedomPlatform
{
    /// <summary>
    /// Balloon shown by the tray icon when a session starts or ends.
    /// </summary>
    public partial class FreedomStatusPopup : UserControl
    {
        public FreedomStatusPopup()
        {
            InitializeComponent();
        }
    }
}
