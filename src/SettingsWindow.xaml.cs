/*
 * Shows two option check boxes set from ApplicationSettings and writes each one back to its
 * setting as soon as it is clicked.
 */
using System.Windows;

namespace ADeLe
{
    /// <summary>
    /// Interaction logic for SettingsWindow.xaml
    /// </summary>
    public partial class SettingsWindow : Window
    {
        public SettingsWindow()
        {
            InitializeComponent();
            unpublishBeforeRemove.IsChecked = ApplicationSettings.UnpublishBeforeRemove;
            launchChildrenAsNonAdmin.IsChecked = ApplicationSettings.LaunchChildrenAsNonAdmin;
        }

        //The main window saves the settings when it closes
        private void UnpublishBeforeRemoveClicked(object sender, RoutedEventArgs e)
        {
            // IsChecked is a nullable bool; comparing it with true turns an undetermined state
            // into false.
            ApplicationSettings.UnpublishBeforeRemove = unpublishBeforeRemove.IsChecked == true;
        }

        private void LaunchChildrenAsNonAdminClicked(object sender, RoutedEventArgs e)
        {
            ApplicationSettings.LaunchChildrenAsNonAdmin = launchChildrenAsNonAdmin.IsChecked == true;
        }
    }
}
