using System.Windows;
using System.Windows.Threading;
using ElbeRen.SerialPort;
using ElbeRen.ViewModels.Windows;
using Microsoft.Extensions.DependencyInjection;
using Wpf.Ui.Controls;

namespace ElbeRen.Views.Windows
{
    /// <summary>
    /// The main window: the menus of MainWindowViewModel on the left, the chosen page on the right. It also
    /// keeps the device manager filled with the machine's serial ports.
    /// </summary>
    public partial class MainWindow : Window
    {
        /// <summary>The serial ports of this machine, with the open one marked; the pages' port lists show it.</summary>
        public static DeviceManager deviceManager = new DeviceManager();

        /// <summary>Raised when the open serial port disappears (its USB adapter is unplugged), after it is closed.</summary>
        public event Action SerialUSBUnplugged;

        public MainWindowViewModel ViewModel { get; }

        private readonly IServiceProvider _services;
        private readonly DispatcherTimer _portTimer;
        private object _currentPage;
        private NavigationViewItem _selectedItem;

        public MainWindow(MainWindowViewModel viewModel, IServiceProvider services)
        {
            ViewModel = viewModel;
            _services = services;
            DataContext = this;

            InitializeComponent();

            // The port list is read again every second: that is how a plugged or unplugged adapter is seen.
            UpdateSerialPorts();
            _portTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
            _portTimer.Tick += (s, e) => UpdateSerialPorts();
            _portTimer.Start();

            // Start on the first menu entry (Home).
            Loaded += (s, e) => ((NavigationViewItem)ViewModel.MenuItems[0]).IsSelected = true;
        }

        private void UpdateSerialPorts()
        {
            string[] portNames = System.IO.Ports.SerialPort.GetPortNames();
            foreach (string name in portNames)
            {
                if (!deviceManager.IsDeviceValid(name))
                {
                    deviceManager.AddDevice(name, DeviceStatus.Close);
                }
            }
            foreach (string name in deviceManager.DeviceNames.Except(portNames).ToList())
            {
                bool wasOpen = deviceManager.IsDeviceOpen(name);
                if (wasOpen)
                {
                    try
                    {
                        SerialPortClass.currentPort.Close();
                    }
                    catch (System.IO.IOException)
                    {
                        // The device is gone already; the port object is closed all the same.
                    }
                    deviceManager.AddDevice(name, DeviceStatus.Close);
                }
                deviceManager.RemoveDevice(name);
                if (wasOpen)
                {
                    SerialUSBUnplugged?.Invoke();
                }
            }
        }

        /// <summary>An entry with a TargetPageType opens that page; a group entry opens or folds its sub-entries.</summary>
        private void NavigationItem_Selected(object sender, RoutedPropertyChangedEventArgs<object> e)
        {
            if (e.NewValue is not NavigationViewItem item)
            {
                return;
            }
            // The menu and the footer are two trees: only one entry stays selected, so that it can be chosen again.
            if (_selectedItem != null && _selectedItem != item)
            {
                _selectedItem.IsSelected = false;
            }
            _selectedItem = item;

            if (item.TargetPageType == null)
            {
                item.IsExpanded = !item.IsExpanded;
                return;
            }
            Navigate(item.TargetPageType);
        }

        /// <summary>Shows the page of the given type from the container and tells the view models about it.</summary>
        public void Navigate(Type pageType)
        {
            object page = _services.GetRequiredService(pageType);
            if (page == _currentPage)
            {
                return;
            }
            ((_currentPage as INavigableView<object>)?.ViewModel as INavigationAware)?.OnNavigatedFrom();
            RootFrame.Navigate(page);
            _currentPage = page;
            ((page as INavigableView<object>)?.ViewModel as INavigationAware)?.OnNavigatedTo();
        }

        private void TrayMenuItem_Click(object sender, RoutedEventArgs e)
        {
            if ((e.OriginalSource as FrameworkElement)?.Tag as string == "tray_home")
            {
                ((NavigationViewItem)ViewModel.MenuItems[0]).IsSelected = true;
            }
        }
    }
}
