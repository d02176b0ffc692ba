/*
 * Builds the region grid in code: each of the four regions gets a row holding a label, three check
 * boxes and two text boxes. Each of these controls is bound by path to one element of a ViewModel
 * list. The key is shown as text and is parsed back only on OK, which checks the zone addresses
 * first and the key second, and changes the view model only when both checks pass.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using ElbeRen.ViewModels.Pages.MassProduction;

namespace ElbeRen.Views.Pages.MassProduction
{
    /// <summary>
    /// Edits the SPC1168/SPC2168 security options that SecuritySetting exports: per region info lock,
    /// encryption, flash zone and RAM zone (enable and hex address), the 32-byte encryption key, the
    /// watchdog and, on a chip with a cache, the cache.
    /// </summary>
    public partial class SecuritySetting_SPC1168Platform : Window
    {
        private const int RegionCount = 4;
        private const int KeyLength = 32;

        public SecuritySettingSPC1168PlatformViewModel ViewModel { get; set; }

        public SecuritySetting_SPC1168Platform(SecuritySettingSPC1168PlatformViewModel viewmodel)
        {
            ViewModel = viewmodel;
            // The window itself is the DataContext, so every binding path starts with
            // "ViewModel.".
            this.DataContext = this;
            InitializeComponent();

            for (int i = 0; i < RegionCount; i++)
            {
                RegionGrid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
                AddCell(new TextBlock { Text = "Region " + i }, i, 0);
                AddCell(BoundCheckBox("EnableInfoLocks", i), i, 1);
                AddCell(BoundCheckBox("EnableEncrypts", i), i, 2);
                AddCell(BoundCheckBox("EnableFlashZones", i), i, 3);
                AddCell(BoundTextBox("FlashZoneAddrs", i), i, 4);
                AddCell(BoundCheckBox("EnableRamZones", i), i, 5);
                AddCell(BoundTextBox("RamZoneAddrs", i), i, 6);
            }

            // Each key byte is shown as two uppercase hex digits, separated by spaces, which is
            // the form btnOK_Click splits again.
            KeyText.Text = string.Join(" ", ViewModel.EncryptKeys.Select(b => b.ToString("X2")));
        }

        private void AddCell(FrameworkElement element, int region, int column)
        {
            element.Margin = new Thickness(0, 2, 8, 2);
            element.VerticalAlignment = VerticalAlignment.Center;
            // Cells go to row region + 1, so row 0 holds none of them; one row definition is added
            // per region.
            Grid.SetRow(element, region + 1);
            Grid.SetColumn(element, column);
            RegionGrid.Children.Add(element);
        }

        private static CheckBox BoundCheckBox(string list, int index)
        {
            var box = new CheckBox();
            // An indexed path such as "ViewModel.EnableEncrypts[2]" binds the box to element 2 of
            // that list.
            box.SetBinding(ToggleButton.IsCheckedProperty, new Binding("ViewModel." + list + "[" + index + "]"));
            return box;
        }

        private static TextBox BoundTextBox(string list, int index)
        {
            var box = new TextBox { MinWidth = 90 };
            box.SetBinding(TextBox.TextProperty, new Binding("ViewModel." + list + "[" + index + "]"));
            return box;
        }

        /// <summary>Takes the key only as exactly 32 hex bytes and the zone addresses only as hex numbers.</summary>
        private void btnOK_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                foreach (string addr in ViewModel.FlashZoneAddrs.Concat(ViewModel.RamZoneAddrs))
                {
                    // The parsed value is discarded. The call only throws on text that is not hex
                    // or does not fit 32 bits, and the catch turns that into the error message.
                    Convert.ToUInt32(addr, 16);
                }

                // A null separator array splits on whitespace, and empty entries are dropped, so
                // repeated spaces or line breaks are accepted.
                string[] keyWords = KeyText.Text.Split((char[])null, StringSplitOptions.RemoveEmptyEntries);
                if (keyWords.Length != KeyLength)
                {
                    ErrorText.Text = "The encrypt key must be " + KeyLength + " hex bytes.";
                    return;
                }
                // ToList parses every byte before Clear runs, so a word such as "1G" or "100"
                // throws while the old key is still in place. The list object itself is kept and
                // refilled.
                List<byte> keys = keyWords.Select(word => Convert.ToByte(word, 16)).ToList();
                ViewModel.EncryptKeys.Clear();
                ViewModel.EncryptKeys.AddRange(keys);
                // The window closes only after both checks pass; on an error it stays open with
                // ErrorText set.
                this.Close();
            }
            catch (Exception)
            {
                ErrorText.Text = "Zone addresses and key bytes must be hex numbers.";
            }
        }
    }
}
