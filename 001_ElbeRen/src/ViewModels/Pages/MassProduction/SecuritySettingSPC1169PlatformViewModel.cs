using CommunityToolkit.Mvvm.ComponentModel;

namespace ElbeRen.ViewModels.Pages.MassProduction
{
    /// <summary>SPC1169 security options, edited by SecuritySetting_SPC1169Platform.</summary>
    public partial class SecuritySettingSPC1169PlatformViewModel : FlyoutMessageViewModel
    {
        [ObservableProperty]
        private bool _isPasswordUnlock;

        /// <summary>The password as hex bytes separated by spaces, as typed or generated.</summary>
        [ObservableProperty]
        private string _passwordContent = string.Empty;

        /// <summary>The password bytes that the export writes.</summary>
        [ObservableProperty]
        private List<byte> _password = new List<byte>();

        [ObservableProperty]
        private bool _isWdtEnable;

        [ObservableProperty]
        private bool _isDebugLock;
    }
}
