using CommunityToolkit.Mvvm.ComponentModel;

namespace ElbeRen.ViewModels.Pages.MassProduction
{
    /// <summary>State of the SecuritySetting window (the export of a protected production HEX file).</summary>
    public partial class SecuritySettingViewModel : FlyoutMessageViewModel
    {
        [ObservableProperty]
        private bool _oTPFileExist;

        [ObservableProperty]
        private bool _file1IsBinaryFile;

        [ObservableProperty]
        private bool _file2IsBinaryFile;

        [ObservableProperty]
        private bool _file3IsBinaryFile;

        [ObservableProperty]
        private bool _file4IsBinaryFile;

        [ObservableProperty]
        private bool _oTPFileisBinaryFile;

        /// <summary>The Security Setting button is enabled once a program file is loaded.</summary>
        [ObservableProperty]
        private bool _configButtonEn;
    }
}
