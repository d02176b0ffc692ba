using System.Windows.Media;
using CommunityToolkit.Mvvm.ComponentModel;

namespace ElbeRen.ViewModels.Pages.MassProduction
{
    /// <summary>The message flyout of a page or window: its colour (by severity), whether it shows, and its text.</summary>
    public partial class FlyoutMessageViewModel : ObservableObject
    {
        [ObservableProperty]
        private Brush _userDataFileSelectFlyoutBackgroundColor = Brushes.Blue;

        [ObservableProperty]
        private bool _isUserDataFileSelectFlyoutOpen;

        [ObservableProperty]
        private string _userDataFileSelectFlyoutContent = string.Empty;
    }
}
