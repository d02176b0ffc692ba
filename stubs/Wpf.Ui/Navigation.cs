// Stand-in for WPF-UI's navigation types: INavigableView<T>, INavigationAware, NavigationViewItem, SymbolIcon
// and SymbolRegular. A NavigationViewItem is a TreeViewItem here, so a plain TreeView shows an item with its
// icon and text and its sub-items; the host window does the navigation to TargetPageType.
using System.Collections;
using System.Windows;
using System.Windows.Controls;

namespace Wpf.Ui.Controls
{
    /// <summary>A page that is shown with a view model.</summary>
    public interface INavigableView<out T>
    {
        T ViewModel { get; }
    }

    /// <summary>A view model that is told when its page is navigated to and away from.</summary>
    public interface INavigationAware
    {
        void OnNavigatedTo();

        void OnNavigatedFrom();
    }

    /// <summary>The icons the menus name (WPF-UI draws them from its own font).</summary>
    public enum SymbolRegular
    {
        Home24,
        ProductionFilter24,
        Board24,
        BugSearch20,
        ChatSupport24,
        Settings24
    }

    /// <summary>
    /// An icon: the glyph art of WPF-UI's icon font is not here, so it is a blank 16 x 16 placeholder that
    /// keeps the symbol it stands for.
    /// </summary>
    public class SymbolIcon : FrameworkElement
    {
        public SymbolIcon()
        {
            Width = 16;
            Height = 16;
        }

        public SymbolRegular Symbol { get; set; }
    }

    /// <summary>A menu entry: its text, icon, the page it opens and its sub-entries.</summary>
    public class NavigationViewItem : TreeViewItem
    {
        private object _content;
        private SymbolIcon _icon;

        public object Content
        {
            get => _content;
            set { _content = value; UpdateHeader(); }
        }

        public SymbolIcon Icon
        {
            get => _icon;
            set { _icon = value; UpdateHeader(); }
        }

        /// <summary>The page that choosing this entry opens; null for a group.</summary>
        public Type TargetPageType { get; set; }

        public IList MenuItems
        {
            get => (IList)ItemsSource;
            set => ItemsSource = value;
        }

        private void UpdateHeader()
        {
            if (_icon == null)
            {
                Header = _content;
                return;
            }
            var header = new StackPanel { Orientation = Orientation.Horizontal };
            header.Children.Add(_icon);
            header.Children.Add(new TextBlock { Text = _content?.ToString(), Margin = new Thickness(6, 0, 0, 0) });
            Header = header;
        }
    }
}
