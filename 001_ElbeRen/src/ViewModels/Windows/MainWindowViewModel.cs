/*
 * Builds the main window's title and three menus once, in the constructor: the navigation menu, a
 * footer menu holding Settings, and a tray menu. Navigation entries are WPF-UI NavigationViewItem
 * objects. Top-level entries such as Mass Production, Download, Debug and BitForge group
 * sub-entries through MenuItems, and TargetPageType names the page type each entry opens. The
 * generated observable properties expose the collections to the window.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using Wpf.Ui.Common;
using Wpf.Ui.Controls;
using ElbeRen.Views.Pages;
using ElbeRen.Views.Pages.MassProduction;

namespace ElbeRen.ViewModels.Windows
{
    public partial class MainWindowViewModel : ObservableObject
    {
        /// <summary>
        /// [ObservableProperty] makes the toolkit generate ApplicationTitle from this field, with
        /// change notification on set.
        /// </summary>
        [ObservableProperty]
        private string _applicationTitle;

        /// <summary>
        /// Typed as object because the menu mixes NavigationViewItem entries and a SplitButton.
        /// </summary>
        [ObservableProperty]
        private ObservableCollection<object> _menuItems;

        [ObservableProperty]
        private ObservableCollection<object> _footerMenuItems;

        [ObservableProperty]
        private ObservableCollection<MenuItem> _trayMenuItems;

        /// <summary>
        /// Constructs WPF controls, which belong to the thread that creates them, so this view
        /// model must be created on the UI thread.
        /// </summary>
        public MainWindowViewModel()
        {
            // Assigning the fields directly skips the generated setters, so no change notification
            // fires here; no listener can be attached before construction ends.
            _applicationTitle = "ElbeRen";

            // Items appear in collection order: Home, then a SplitButton 320 wide and 1 high, then
            // the four group entries.
            _menuItems = new ObservableCollection<object>
            {
                new NavigationViewItem()
                {
                    // Home is the only top-level entry with its own TargetPageType and no
                    // sub-entries.
                    Content = "Home",
                    Icon = new SymbolIcon { Symbol = SymbolRegular.Home24 },
                    TargetPageType = typeof(DashboardPage)
                },
                new SplitButton()
                {
                    Width = 320,
                    Height = 1,
                },
                new NavigationViewItem()
                {
                    Content = "Mass Production",
                    Icon = new SymbolIcon { Symbol = SymbolRegular.ProductionFilter24 },
                    MenuItems = new object[]
                    {
                        new NavigationViewItem()
                        {
                            // Each platform entry opens its own page; the tool entries, which
                            // have no page, navigate to DataPage. The ToolTip lists the devices
                            // that the entry covers.
                            Content = "SPC1168 Platform",
                            TargetPageType = typeof(SPC1168PlatformPage),
                            ToolTip = "Devices : SPC1168/SPD1148/SPC1158/SPD1163/SPM1173/SPD1178/SPD1188"
                        },
                        new NavigationViewItem()
                        {
                            Content = "SPC1169 Platform",
                            TargetPageType = typeof(SPC1169PlatformPage),
                            ToolTip = "Devices : SPC1169/SPD1179/SPD1176"
                        },
                        new NavigationViewItem()
                        {
                            Content = "SPC1185 Platform",
                            TargetPageType = typeof(SPC1185PlatformPage),
                            ToolTip = "Devices : SPC1185"
                        },
                        new NavigationViewItem()
                        {
                            Content = "SPC2168 Platform",
                            TargetPageType = typeof(SPC2168PlatformPage),
                            ToolTip = "Devices : SPC2168"
                        },
                        new NavigationViewItem()
                        {
                            Content = "SPC2188 Platform",
                            TargetPageType = typeof(SPC2188PlatformPage),
                            ToolTip = "Devices : SPC2188"
                        },
                        new NavigationViewItem()
                        {
                            Content = "SPM0916",
                            TargetPageType = typeof(SPM0916Page),
                            ToolTip = "Devices : SPM0916"
                        }
                    }
                },
                new NavigationViewItem()
                {
                    Content = "Download",
                    Icon = new SymbolIcon { Symbol = SymbolRegular.Board24 },
                    MenuItems = new object[]
                    {
                        new NavigationViewItem()
                        {
                            // This is the single sub-entry under Download; the parent itself sets
                            // no TargetPageType.
                            Content = "Serial Tool",
                            TargetPageType = typeof(DataPage)
                        }
                    }
                },
                new NavigationViewItem()
                {
                    Content = "Debug",
                    Icon = new SymbolIcon { Symbol = SymbolRegular.BugSearch20 },
                    MenuItems = new object[]
                    {
                        new NavigationViewItem()
                        {
                            // Debug has one sub-entry; its icon uses a 20 size suffix, where the
                            // other top-level icons use 24.
                            Content = "Motor Tool",
                            TargetPageType = typeof(DataPage)
                        }
                    }
                },
                new NavigationViewItem()
                {
                    Content = "BitForge",
                    Icon = new SymbolIcon { Symbol = SymbolRegular.ChatSupport24 },
                    MenuItems = new object[]
                    {
                        new NavigationViewItem()
                        {
                            // CAU Tool and SIO Tool both target DataPage, so they open the same
                            // page type and differ only in Content.
                            Content = "CAU Tool",
                            TargetPageType = typeof(DataPage)
                        },
                        new NavigationViewItem()
                        {
                            Content = "SIO Tool",
                            TargetPageType = typeof(DataPage)
                        }
                    }
                }
            };

            // Kept apart from _menuItems so that Settings sits in the footer collection rather
            // than the main list.
            _footerMenuItems = new ObservableCollection<object>
            {
                new NavigationViewItem()
                {
                    Content = "Settings",
                    Icon = new SymbolIcon { Symbol = SymbolRegular.Settings24 },
                    TargetPageType = typeof(SettingsPage)
                }
            };

            // Tray entries are MenuItem, not NavigationViewItem, so they carry no TargetPageType;
            // Home is tagged with the string "tray_home" for code that reads Tag to tell which
            // item was picked.
            _trayMenuItems = new ObservableCollection<MenuItem>
            {
                new MenuItem { Header = "Home", Tag = "tray_home" }
            };
        }
    }
}
