using CommunityToolkit.Mvvm.ComponentModel;

namespace ElbeRen.ViewModels.Pages.MassProduction
{
    public partial class SPC1169PlatformViewModel : FlyoutMessageViewModel
    {
        /// <summary>False while a transfer runs; the page's buttons are bound to it.</summary>
        [ObservableProperty]
        private bool _noProgressIsOnTheWay = true;

        [ObservableProperty]
        private bool _userDataSelected;

        [ObservableProperty]
        private string _printInfoContent = string.Empty;

        /// <summary>The random-number protection code, as hex text.</summary>
        [ObservableProperty]
        private string _rNDCodeContent = string.Empty;
    }
}
