/*
 * Shows the about box, setting its version text from the version of the assembly that holds this
 * code.
 */
using System.Reflection;
using System.Windows;

namespace ADeLe
{
    /// <summary>
    /// Interaction logic for AboutWindow.xaml
    /// </summary>
    public partial class AboutWindow : Window
    {
        public AboutWindow()
        {
            InitializeComponent();
            version.Text = "Version " + Assembly.GetExecutingAssembly().GetName().Version;
        }
    }
}
