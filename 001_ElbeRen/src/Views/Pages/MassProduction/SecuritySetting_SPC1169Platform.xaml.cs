/*
 * A dialog for entering an eight-byte key. It can generate a random key from the first half of a
 * new GUID. On OK it parses the space-separated hex text into ViewModel.Password, padding with
 * zero bytes up to eight. All feedback goes through the view model's flyout properties, which
 * PrintInfo sets.
 */
using ElbeRen.ViewModels.Pages.MassProduction;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Management;
using System.Windows;
using Wpf.Ui.Controls;

namespace ElbeRen.Views.Pages.MassProduction
{
    /// <summary>
    /// SecuritySetting_SPC1169Platform.xaml 的互動邏輯
    /// </summary>
    public partial class SecuritySetting_SPC1169Platform : Window
    {
        public SecuritySettingSPC1169PlatformViewModel ViewModel { get; set; }

        /// <summary>
        /// ViewModel is assigned before InitializeComponent, and DataContext is the window itself,
        /// so XAML bindings reach the view model through the ViewModel path when they are first
        /// resolved.
        /// </summary>
        public SecuritySetting_SPC1169Platform(SecuritySettingSPC1169PlatformViewModel viewmodel)
        {
            ViewModel = viewmodel;
            this.DataContext = this;
            InitializeComponent();
        }

        /// <summary>
        /// Color Format
        /// Blue -> Information
        /// Green -> Success
        /// Red -> Fatal
        /// </summary>
        /// <param name="level"></param>
        /// <param name="mesg"></param>
        private void PrintInfo(InfoBarSeverity level, string mesg)
        {
            // Only these three severities change the flyout colour; any other, such as Warning,
            // keeps whatever colour was set last.
            if (level == InfoBarSeverity.Success)
            {
                ViewModel.UserDataFileSelectFlyoutBackgroundColor = System.Windows.Media.Brushes.Green;
            }
            else if (level == InfoBarSeverity.Error)
            {
                ViewModel.UserDataFileSelectFlyoutBackgroundColor = System.Windows.Media.Brushes.Red;
            }
            else if (level == InfoBarSeverity.Informational)
            {
                ViewModel.UserDataFileSelectFlyoutBackgroundColor = System.Windows.Media.Brushes.Blue;
            }

            ViewModel.IsUserDataFileSelectFlyoutOpen = true;
            ViewModel.UserDataFileSelectFlyoutContent = mesg;
        }

        private void btnGenPassword_Click(object sender, EventArgs e)
        {
            ViewModel.PasswordContent = string.Empty;
            List<byte> keyByteList = [];
            Guid keyGUID = Guid.NewGuid();
            keyByteList.AddRange(keyGUID.ToByteArray());
            string keyWord = string.Empty;
            // Takes the first 8 of the GUID's 16 bytes, each as two uppercase hex digits plus a
            // space, and the trailing space is trimmed afterwards.
            for (int i = 0; i < 8; i++)
            {
                keyWord += keyByteList[i].ToString("X2") + " ";
            }
            ViewModel.PasswordContent = keyWord.Trim();
        }

        private void btnOK_Click(object sender, EventArgs e)
        {
            try
            {
                if (ViewModel.IsPasswordUnlock == true)
                {
                    List<string> keyWords = ViewModel.PasswordContent.Trim().Split([" "], StringSplitOptions.RemoveEmptyEntries).ToList();
                    if (keyWords.Count() > 8 || keyWords.Count() == 0)
                    {
                        PrintInfo(InfoBarSeverity.Error, "Encrypt key number is null or bigger than 8.");
                        return;
                    }
                    // Tokens are parsed in base 16, so text that is not hex or exceeds FF throws
                    // into the catch. That leaves Password holding only the bytes added so far,
                    // with the window still open. Fewer than 8 tokens are padded with zeros, e.g.
                    // "1A 2B 3C" becomes 1A 2B 3C 00 00 00 00 00.
                    ViewModel.Password.Clear();
                    for (int i = 0; i < keyWords.Count(); i++)
                    {
                        ViewModel.Password.Add(Convert.ToByte(keyWords[i], 16));
                    }
                    for (int i = 0; i < (8 - keyWords.Count()); i++)
                    {
                        ViewModel.Password.Add(Convert.ToByte("00", 16));
                    }
                }
                // When IsPasswordUnlock is false, the window closes without touching Password.
                this.Close();

            }
            catch
            {
                PrintInfo(InfoBarSeverity.Error, "Setting Fail.");
            }
        }
    }
}
