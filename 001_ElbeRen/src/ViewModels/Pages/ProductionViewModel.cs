/*
 * Lists the supported products the first time its page is navigated to. Each enum entry in
 * _supportProduct becomes a DataContent whose Content is the member name, and the finished list is
 * published once through AllProducts.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using ElbeRen.Models;
using System.Windows.Controls;
using Wpf.Ui.Controls;

namespace ElbeRen.ViewModels.Pages
{
    public partial class ProductionViewModel : ObservableObject, INavigationAware
    {
        /// <summary>
        /// 支持产品
        /// </summary>
        enum _producttype
        {
            /// <summary>
            /// The explicit numbers 1 to 6 never appear in the output, since ToString returns the
            /// member names.
            /// </summary>
            SPC1168_Platform = 1,
            SPC2168_Platform = 2,
            SPC1169_Platform = 3,
            SPC2188_Platform = 4,
            SPC1185_Platform = 5,
            SPM0916 = 6
        }
        /// <summary>
        /// This array, not the enum numbering, sets the order of AllProducts.
        /// </summary>
        private _producttype[] _supportProduct =
        {
        _producttype.SPC1168_Platform,
        _producttype.SPC2168_Platform,
        _producttype.SPC1169_Platform,
		_producttype.SPC2188_Platform,
		_producttype.SPC1185_Platform,
		_producttype.SPM0916
        };
        private bool _isInitialized = false;

        [ObservableProperty]
        private IEnumerable<DataContent> _allProducts;

        public void OnNavigatedTo()
        {
            if (!_isInitialized)
                InitializeViewModel();
        }


        public void OnNavigatedFrom() { }

        private void InitializeViewModel()
        {
            var random = new Random();
            var AllProductsCollection = new List<DataContent>();

            for (int i = 0; i < _supportProduct.Length; i++)
            {
                // For example, _producttype.SPC1168_Platform gives the Content "SPC1168_Platform",
                // with the underscore kept.
                AllProductsCollection.Add(new DataContent
                {
                    Content = _supportProduct[i].ToString()
                });
            }

            AllProducts = AllProductsCollection;

            _isInitialized = true;
        }
    }
}
