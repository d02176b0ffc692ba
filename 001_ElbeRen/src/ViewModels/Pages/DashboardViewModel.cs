/*
 * Empty page view model; ObservableObject supplies change notification, and the constructor does
 * nothing.
 */
using CommunityToolkit.Mvvm.ComponentModel;

namespace ElbeRen.ViewModels.Pages
{
    public partial class DashboardViewModel : ObservableObject
    {
        public DashboardViewModel()
        {

        }
    }
}
