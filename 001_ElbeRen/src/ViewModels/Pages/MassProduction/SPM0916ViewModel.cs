using CommunityToolkit.Mvvm.ComponentModel;

namespace ElbeRen.ViewModels.Pages.MassProduction
{
    public partial class SPM0916ViewModel : ObservableObject
    {
        /// <summary>False while the link probe runs.</summary>
        [ObservableProperty]
        private bool _noProgressIsOnTheWay = true;
    }
}
