using System.Reflection;
using System.Windows.Controls;

namespace ElbeRen.Views.Pages
{
    /// <summary>The Settings page: it shows the program's version.</summary>
    public partial class SettingsPage : Page
    {
        public SettingsPage()
        {
            InitializeComponent();

            VersionText.Text = "ElbeRen " + Assembly.GetExecutingAssembly().GetName().Version;
        }
    }
}
