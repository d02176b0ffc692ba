// Stand-in for WPF-UI's Flyout: its content is shown in a popup beside it while IsOpen is true. A click
// elsewhere closes the popup, and IsOpen is then written back as false (to a TwoWay binding too), so setting
// it true again opens it again.
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;

namespace Wpf.Ui.Controls
{
    public class Flyout : ContentControl
    {
        public static readonly DependencyProperty IsOpenProperty = DependencyProperty.Register(
            nameof(IsOpen), typeof(bool), typeof(Flyout),
            new FrameworkPropertyMetadata(false, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault,
                (d, e) => ((Flyout)d)._popup.IsOpen = (bool)e.NewValue));

        public static readonly DependencyProperty PlacementProperty = DependencyProperty.Register(
            nameof(Placement), typeof(PlacementMode), typeof(Flyout),
            new PropertyMetadata(PlacementMode.Top, (d, e) => ((Flyout)d)._popup.Placement = (PlacementMode)e.NewValue));

        private readonly Popup _popup;

        public Flyout()
        {
            // Nothing is drawn in place: the content is presented only inside the popup.
            Template = new ControlTemplate(typeof(Flyout));
            var presenter = new ContentPresenter();
            presenter.SetBinding(ContentPresenter.ContentProperty, new Binding(nameof(Content)) { Source = this });
            var border = new Border { Child = presenter };
            border.SetBinding(Border.BackgroundProperty, new Binding(nameof(Background)) { Source = this });
            _popup = new Popup
            {
                Child = border,
                PlacementTarget = this,
                Placement = PlacementMode.Top,
                StaysOpen = false
            };
            _popup.SetBinding(DataContextProperty, new Binding(nameof(DataContext)) { Source = this });
            _popup.Closed += (s, e) => SetCurrentValue(IsOpenProperty, false);
        }

        public bool IsOpen
        {
            get => (bool)GetValue(IsOpenProperty);
            set => SetValue(IsOpenProperty, value);
        }

        public PlacementMode Placement
        {
            get => (PlacementMode)GetValue(PlacementProperty);
            set => SetValue(PlacementProperty, value);
        }
    }
}
