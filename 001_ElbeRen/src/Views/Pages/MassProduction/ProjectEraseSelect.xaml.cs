using System.Text;
using System.Windows;
using System.Windows.Controls;

namespace ElbeRen.Views.Pages.MassProduction
{
    /// <summary>
    /// Lists the projects of the tool's 0x61 reply, each with a check box. The reply holds 24 bytes per
    /// project: its region address (u32, little-endian), then its name (20 bytes UTF-8, zero-padded). On
    /// Erase the ticked region addresses are added to the caller's list and DialogResult is true.
    /// </summary>
    public partial class ProjectEraseSelect : Window
    {
        private const int EntrySize = 24;
        private const int NameSize = 20;

        // A window cannot keep a ref parameter, so the caller's list object itself is filled.
        private readonly List<uint> _selected;

        public ProjectEraseSelect(List<byte> projInfo, ref List<uint> selected)
        {
            _selected = selected;

            InitializeComponent();

            byte[] info = projInfo.ToArray();
            for (int offset = 0; offset + EntrySize <= info.Length; offset += EntrySize)
            {
                uint address = BitConverter.ToUInt32(info, offset);
                string name = Encoding.UTF8.GetString(info, offset + 4, NameSize).TrimEnd('\0');
                ProjectList.Items.Add(new CheckBox
                {
                    Content = name + "  (0x" + address.ToString("X8") + ")",
                    Tag = address,
                    Margin = new Thickness(0, 2, 0, 2)
                });
            }
        }

        private void btnOK_Click(object sender, RoutedEventArgs e)
        {
            foreach (CheckBox box in ProjectList.Items)
            {
                if (box.IsChecked == true)
                {
                    _selected.Add((uint)box.Tag);
                }
            }
            DialogResult = true;
        }
    }
}
