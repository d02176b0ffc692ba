/*
 * Code-behind that takes its SPC2188PlatformViewModel from the constructor, exposes it as
 * ViewModel, and sets the page itself as DataContext before InitializeComponent.
 */
using ElbeRen.ViewModels.Pages.MassProduction;

using System.Windows.Controls;

using Wpf.Ui.Controls;


namespace ElbeRen.Views.Pages.MassProduction;

public partial class SPC2188PlatformPage : Page, INavigableView<SPC2188PlatformViewModel>
{
    public SPC2188PlatformViewModel ViewModel
    {
        get;
    }


    public SPC2188PlatformPage(SPC2188PlatformViewModel viewModel)
    {
        ViewModel = viewModel;
        this.DataContext = this;

        InitializeComponent();


    }

}
