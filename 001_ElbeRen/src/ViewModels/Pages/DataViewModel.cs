/*
 * Fills Colors with ten random brushes the first time its page is navigated to, and keeps that
 * same list on every later visit.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using ElbeRen.Models;
using Wpf.Ui.Controls;

namespace ElbeRen.ViewModels.Pages
{
    public partial class DataViewModel : ObservableObject, INavigationAware
    {
        private bool _isInitialized = false;

        [ObservableProperty]
        private IEnumerable<DataColor> _colors;

        public void OnNavigatedTo()
        {
            if (!_isInitialized)
                InitializeViewModel();
        }

        public void OnNavigatedFrom() { }

        private void InitializeViewModel()
        {
            var random = new Random();
            var colorCollection = new List<DataColor>();

            for (int i = 0; i < 10; i++)
            {
                // Alpha 200 leaves each brush slightly transparent, and Next(0, 250) yields 0 to
                // 249, so no channel reaches 250; draws of 12, 130 and 249, for example, give ARGB
                // 200,12,130,249.
                colorCollection.Add(new DataColor
                {
                    Color = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromArgb(200, (byte)random.Next(0, 250), (byte)random.Next(0, 250), (byte)random.Next(0, 250)))
                });
            }

            Colors = colorCollection;

            _isInitialized = true;
        }
    }
}
