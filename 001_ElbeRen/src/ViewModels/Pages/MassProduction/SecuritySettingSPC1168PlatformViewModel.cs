using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;

namespace ElbeRen.ViewModels.Pages.MassProduction
{
    /// <summary>
    /// SPC1168/SPC2168 security options, edited by SecuritySetting_SPC1168Platform: for each of the 4 regions
    /// info lock, encryption, flash zone and RAM zone (enable and hex address), then the 32-byte AES key, the
    /// watchdog and, where the chip has one (SPC2168), the cache.
    /// </summary>
    public partial class SecuritySettingSPC1168PlatformViewModel : ObservableObject
    {
        /// <summary>Set by SecuritySetting: true for SPC2168, which has a cache.</summary>
        [ObservableProperty]
        [NotifyPropertyChangedFor(nameof(HasCache))]
        private bool _cacheIsExist;

        [ObservableProperty]
        private ObservableCollection<bool> _enableInfoLocks = new() { false, false, false, false };

        [ObservableProperty]
        private ObservableCollection<bool> _enableEncrypts = new() { false, false, false, false };

        [ObservableProperty]
        private ObservableCollection<bool> _enableFlashZones = new() { false, false, false, false };

        [ObservableProperty]
        private ObservableCollection<bool> _enableRamZones = new() { false, false, false, false };

        [ObservableProperty]
        private ObservableCollection<string> _flashZoneAddrs = new() { "00000000", "00000000", "00000000", "00000000" };

        [ObservableProperty]
        private ObservableCollection<string> _ramZoneAddrs = new() { "00000000", "00000000", "00000000", "00000000" };

        /// <summary>The AES-256 key: always 32 bytes.</summary>
        [ObservableProperty]
        private List<byte> _encryptKeys = new List<byte>(new byte[32]);

        [ObservableProperty]
        private bool _isWdtEnable;

        [ObservableProperty]
        private bool _isCacheEnable;

        /// <summary>The export reads the cache word under this name; it is the chip's CacheIsExist.</summary>
        public bool HasCache => CacheIsExist;
    }
}
