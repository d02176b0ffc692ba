/*
 * Code-behind for a navigable page. The constructor stores the injected SPC1185PlatformViewModel
 * and makes the page its own DataContext, so XAML bindings reach it through ViewModel.
 */
using ElbeRen.ViewModels.Pages.MassProduction;

using System.Windows.Controls;

using Wpf.Ui.Controls;


namespace ElbeRen.Views.Pages.MassProduction;

public partial class SPC1185PlatformPage : Page, INavigableView<SPC1185PlatformViewModel>
{
    public SPC1185PlatformViewModel ViewModel
    {
        get;
    }


       public SPC1185PlatformPage (SPC1185PlatformViewModel viewModel)
    {
        ViewModel = viewModel;
        this.DataContext = this;

        InitializeComponent();


    }
    
}
