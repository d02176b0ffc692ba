/*
 * Hosts the Home page: the injected DashboardViewModel is kept as ViewModel and the page is its
 * own DataContext, so XAML bindings reach the view model through ViewModel.
 */
using System.Windows.Controls;
using ElbeRen.ViewModels.Pages;
using Wpf.Ui.Controls;

namespace ElbeRen.Views.Pages
{
    /// <summary>The Home page.</summary>
    public partial class DashboardPage : Page, INavigableView<DashboardViewModel>
    {
        public DashboardViewModel ViewModel { get; }

        public DashboardPage(DashboardViewModel viewModel)
        {
            ViewModel = viewModel;
            DataContext = this;

            InitializeComponent();
        }
    }
}
