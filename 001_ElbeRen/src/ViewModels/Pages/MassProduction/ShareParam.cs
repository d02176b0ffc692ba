using CommunityToolkit.Mvvm.ComponentModel;

namespace ElbeRen.ViewModels.Pages.MassProduction
{
    /// <summary>
    /// The serial port bar's state. One instance is shared by every platform page, as the port
    /// (SerialPortClass.currentPort) is one for the whole program. It starts closed: nothing selected,
    /// the selector and the Setting button enabled, the toggle showing "Open".
    /// </summary>
    public partial class ShareParam : ObservableObject
    {
        [ObservableProperty]
        private string _currentSerialPortName = string.Empty;

        [ObservableProperty]
        private bool _serialPortSelectEnabled = true;

        [ObservableProperty]
        private bool _serialPortSettingEnabled = true;

        [ObservableProperty]
        private bool _serialPortIsChecked;

        [ObservableProperty]
        private string _serialPortStatus = "Open";
    }
}
