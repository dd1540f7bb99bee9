using System.Collections.Generic;
using System.Windows;

namespace FreedomPlatform
{
    /// <summary>
    /// Lists the sites blocked by the running session.
    /// </summary>
    public partial class BlockedSitesWindow : Window
    {
        public BlockedSitesWindow()
        {
            InitializeComponent();
        }

        public void SetBlockedSitesList(List<string> blockedSites)
        {
            blockedSitesListBox.ItemsSource = blockedSites;
        }
    }
}
