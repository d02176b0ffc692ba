using System.Windows.Controls;
using ElbeRen.ViewModels.Pages;
using Wpf.Ui.Controls;

namespace ElbeRen.Views.Pages
{
    /// <summary>Shows the colour swatches of DataViewModel, which it builds when navigated to.</summary>
    public partial class DataPage : Page, INavigableView<DataViewModel>
    {
        public DataViewModel ViewModel { get; }

        public DataPage(DataViewModel viewModel)
        {
            ViewModel = viewModel;
            DataContext = this;

            InitializeComponent();
        }
    }
}
