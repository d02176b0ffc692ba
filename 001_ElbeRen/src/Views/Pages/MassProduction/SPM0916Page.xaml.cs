/*
 * Drives a serial-port page. The constructor starts a background thread that probes the device
 * once and colours a status ellipse, and it binds two routed commands: one toggles the port and
 * one opens the settings dialog. The toggle configures the shared SerialPortClass.currentPort,
 * records its state in MainWindow.deviceManager, and mirrors it into the ShareParam the markup
 * binds to. The probe reads the port name from that same ShareParam.
 */
using ElbeRen.ViewModels.Pages.MassProduction;
using ElbeRen.SerialPort;

using System.Windows.Controls;
using System.Windows;
using Wpf.Ui.Controls;
using System.Windows.Media;
using ElbeRen.Boot;
using ElbeRen.FuncStatus;
using ElbeRen.GenDataStruct;
using ElbeRen.Views.Windows;
using System.Windows.Input;
using System.Threading;


namespace ElbeRen.Views.Pages.MassProduction;

public partial class SPM0916Page : Page, INavigableView<SPM0916ViewModel>
{

    /// <summary>
    /// Static, so every page instance shares one command object, and each instance attaches its own
    /// handlers through CommandBindings.
    /// </summary>
    public static RoutedCommand SPM0916SerialPortCommand = new RoutedCommand();
    public static RoutedCommand SPM0916SerialPortSettingCommand = new RoutedCommand();
    /// <summary>
    /// Runs workerStatusMethod a single time, because the method has no loop, so the ellipse
    /// reflects the port state at construction only.
    /// </summary>
    private Thread workerStatusThread;
    private Thread workerThread;
    public SPM0916ViewModel ViewModel
    {
        get;
    }
    public ShareParam SPM0916SerialShareParam
    {
        get;
    }
    /// <summary>
    /// Process-local mutex that keeps probe runs from overlapping. It is released on the same
    /// worker thread that acquires it.
    /// </summary>
    private Mutex mutex = new Mutex();
    public SPM0916Page(SPM0916ViewModel viewModel, ShareParam serialShare)
    {
        ViewModel = viewModel;
        SPM0916SerialShareParam = serialShare;
        this.DataContext = this;
        InitializeComponent();
        // Started after InitializeComponent because the worker writes to Ellipse_ConnectStatus,
        // which exists only once the markup is loaded.
        workerStatusThread = new Thread(this.workerStatusMethod);
        workerStatusThread.Start();
        CommandBindings.Add(new CommandBinding(SPM0916SerialPortCommand, OpenSerialPort_Executed, OpenSerialPort_Enabled));
        CommandBindings.Add(new CommandBinding(SPM0916SerialPortSettingCommand, SerialPortSetting_Executed, SerialPortSetting_Enabled));

    }

    /// <summary>
    /// Toggles the port named in SPC1169PlatformSerialPortName. If there are no known devices or
    /// the name is invalid, it only unchecks the toggle. Otherwise deviceManager's open state
    /// decides whether the port is opened or closed.
    /// </summary>
    private void OpenSerialPort_Executed(object sender, ExecutedRoutedEventArgs e)
    {
        if (MainWindow.deviceManager.DeviceCount == 0)
        {
            SPM0916SerialShareParam.SerialPortIsChecked = false;
            return;
        }

        var currentPortName = SPC1169PlatformSerialPortName.Text;
        if (!MainWindow.deviceManager.IsDeviceValid(currentPortName))
        {
            SPM0916SerialShareParam.SerialPortIsChecked = false;
            return;
        }

        if (!MainWindow.deviceManager.IsDeviceOpen(currentPortName))
        {
            try
            {
                // Settings are copied from serialGlobalSetting just before Open, so the values in
                // force at that moment are the ones used.
                SerialPortClass.currentPort.PortName = currentPortName;
                SerialPortClass.currentPort.BaudRate = SerialPortClass.serialGlobalSetting.baudRate;
                SerialPortClass.currentPort.DataBits = SerialPortClass.serialGlobalSetting.dataBits;
                SerialPortClass.currentPort.Parity = SerialPortClass.serialGlobalSetting.parity;
                SerialPortClass.currentPort.StopBits = SerialPortClass.serialGlobalSetting.stopBits;
                SerialPortClass.currentPort.Open();

                // Registering the port as Open makes the next toggle take the close branch.
                MainWindow.deviceManager.CurrentDeviceName = currentPortName;
                MainWindow.deviceManager.AddDevice(currentPortName, DeviceStatus.Open);

                SPM0916SerialShareParam.CurrentSerialPortName = currentPortName;
                // Selection and settings stay locked while the port is open. SerialPortStatus
                // shows the action the toggle will perform next, hence "Close".
                SPM0916SerialShareParam.SerialPortSelectEnabled = false;
                SPM0916SerialShareParam.SerialPortSettingEnabled = false;
                SPM0916SerialShareParam.SerialPortIsChecked = true;
                SPM0916SerialShareParam.SerialPortStatus = "Close";

                SPM0916SerialShareParam.SerialPortIsChecked = true;
            }
            catch (Exception)
            {
                // If a setter or Open throws, the UI is reset to the closed state with an empty
                // port name. deviceManager is left unchanged because AddDevice runs only after
                // Open.
                SPM0916SerialShareParam.SerialPortSelectEnabled = true;
                SPM0916SerialShareParam.SerialPortSettingEnabled = true;
                SPM0916SerialShareParam.SerialPortIsChecked = false;
                SPM0916SerialShareParam.SerialPortStatus = "Open";
                SPM0916SerialShareParam.CurrentSerialPortName = String.Empty;

                SPM0916SerialShareParam.SerialPortIsChecked = false;
            }//try catch
        }//!MainWindow.deviceManager.IsDeviceOpen(currentPortName)
        else
        {
            // AddDevice with DeviceStatus.Close updates the stored state, then the closed-port UI
            // is restored.
            SerialPortClass.currentPort.Close();
            MainWindow.deviceManager.AddDevice(currentPortName, DeviceStatus.Close);

            SPM0916SerialShareParam.CurrentSerialPortName = String.Empty;
            SPM0916SerialShareParam.SerialPortSelectEnabled = true;
            SPM0916SerialShareParam.SerialPortSettingEnabled = true;
            SPM0916SerialShareParam.SerialPortIsChecked = false;
            SPM0916SerialShareParam.SerialPortStatus = "Open";

            SPM0916SerialShareParam.SerialPortIsChecked = false;
        }

    }

    private void OpenSerialPort_Enabled(object sender, CanExecuteRoutedEventArgs e)
    {
        e.CanExecute = true;
    }

    private void SerialPortSetting_Executed(object sender, ExecutedRoutedEventArgs e)
    {
        // ShowDialog blocks this handler until the 400 by 200 window closes.
        SerialPortSetting st = new SerialPortSetting();
        st.Width = 400;
        st.Height = 200;
        st.ShowDialog();
    }

    private void SerialPortSetting_Enabled(object sender, CanExecuteRoutedEventArgs e)
    {
        e.CanExecute = true;
    }


    /// <summary>
    /// Clears NoProgressIsOnTheWay while probing. It counts the device as connected only when three
    /// things hold: the port is open, EnterDownloadMode does not return ERROR, and a two-byte
    /// request answers ACK.
    /// </summary>
    private void workerStatusMethod()
    {
        byte[] buff = null;
        byte rsp = 0x0;
        bool connected = true;
        mutex.WaitOne();
        {
            ViewModel.NoProgressIsOnTheWay = false;
            if(!MainWindow.deviceManager.IsDeviceOpen(SPM0916SerialShareParam.CurrentSerialPortName))
            {
                connected = false;
            }
            else
            {
                // Enter Progress Mode First
                FunctionStatus.FuncStatus funcStatus = Progress.EnterDownloadMode();
                if (funcStatus == FunctionStatus.FuncStatus.ERROR)
                {
                    connected = false;
                }
                else
                {
                    // Read Chip Info
                    buff = new byte[] { 0x31, 0xCE };
                    // Dispatch receives the buffer and 2000, and returns one response byte that is
                    // checked against Responses.ACK.
                    rsp = SerialPortClass.Dispatch(buff, 2000);
                    if(rsp != (byte)Responses.ACK)
                    {
                        connected = false;
                    }
                }
            }
            // The brush must be set on the UI thread. Dispatcher.Invoke waits for that change
            // before NoProgressIsOnTheWay is set back to true.
            Dispatcher.Invoke(() =>
            {
                if(connected)
                {
                    Ellipse_ConnectStatus.Fill = new SolidColorBrush(System.Windows.Media.Colors.Green);
                }
                else
                {
                    Ellipse_ConnectStatus.Fill = new SolidColorBrush(System.Windows.Media.Colors.Gray);
                }

            });
            ViewModel.NoProgressIsOnTheWay = true;
        }

        mutex.ReleaseMutex();
    }
    /// <summary>
    /// Whitens the selected tab and resets the other two to AliceBlue. The selected tab is
    /// identified by its TabIndex property, but the others are fetched by positions 0 to 2, so
    /// TabIndex must match position. A TabIndex outside 0 to 2 only whitens the selected tab.
    /// </summary>
    private void TabControl_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        TabItem tabItem = SPM0916TabControl.SelectedItem as TabItem;

        if (tabItem != null)
        {
            // 修改选中Tab的背景颜色
            tabItem.Background = new SolidColorBrush(System.Windows.Media.Colors.White);

            // 将未选中Tab的背景颜色调整为原来颜色
            if (tabItem.TabIndex.ToString() == "0")
            {
                ((TabItem)SPM0916TabControl.Items[1]).Background = new SolidColorBrush(System.Windows.Media.Colors.AliceBlue);
                ((TabItem)SPM0916TabControl.Items[2]).Background = new SolidColorBrush(System.Windows.Media.Colors.AliceBlue);
            }
            else if (tabItem.TabIndex.ToString() == "1")
            {
                ((TabItem)SPM0916TabControl.Items[0]).Background = new SolidColorBrush(System.Windows.Media.Colors.AliceBlue);
                ((TabItem)SPM0916TabControl.Items[2]).Background = new SolidColorBrush(System.Windows.Media.Colors.AliceBlue);
            }
            else if (tabItem.TabIndex.ToString() == "2")
            {
                ((TabItem)SPM0916TabControl.Items[0]).Background = new SolidColorBrush(System.Windows.Media.Colors.AliceBlue);
                ((TabItem)SPM0916TabControl.Items[1]).Background = new SolidColorBrush(System.Windows.Media.Colors.AliceBlue);
            }            
        }
    }
}
