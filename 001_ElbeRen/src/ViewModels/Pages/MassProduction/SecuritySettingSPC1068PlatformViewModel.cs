using CommunityToolkit.Mvvm.ComponentModel;

namespace ElbeRen.ViewModels.Pages.MassProduction
{
    /// <summary>SPC1068 security options. No dialog edits them, so the export writes these defaults: all off.</summary>
    public partial class SecuritySettingSPC1068PlatformViewModel : ObservableObject
    {
        [ObservableProperty]
        private bool _enableDebugLock;

        [ObservableProperty]
        private byte[] _debugLockKeys = new byte[16];

        [ObservableProperty]
        private bool _enableEncrypt;

        [ObservableProperty]
        private byte[] _encryptKeys = new byte[32];

        [ObservableProperty]
        private bool _enableRandomNumProtect;

        [ObservableProperty]
        private uint _randomNumAddr;
    }
}
