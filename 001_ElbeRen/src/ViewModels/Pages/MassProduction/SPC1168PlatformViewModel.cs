using System.Windows.Media;
using CommunityToolkit.Mvvm.ComponentModel;

namespace ElbeRen.ViewModels.Pages.MassProduction
{
    public partial class SPC1168PlatformViewModel : ObservableObject
    {
        /// <summary>False while a transfer runs; the page's buttons are bound to it.</summary>
        [ObservableProperty]
        private bool _noProgressIsOnTheWay = true;

        [ObservableProperty]
        private bool _userDataSelected;

        [ObservableProperty]
        private Brush _flyoutBackgroundColor = Brushes.Blue;

        [ObservableProperty]
        private bool _isUserDataFileSelectFlyoutOpen;

        [ObservableProperty]
        private string _userDataFileSelectFlyoutContent = string.Empty;

        [ObservableProperty]
        private string _printInfoContent = string.Empty;

        [ObservableProperty]
        private bool _isRNDCodeProtectEn;

        /// <summary>The random-number protection code, as hex text.</summary>
        [ObservableProperty]
        private string _rNDCodeContent = string.Empty;
    }
}
