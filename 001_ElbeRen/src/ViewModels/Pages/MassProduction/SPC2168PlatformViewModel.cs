using CommunityToolkit.Mvvm.ComponentModel;

namespace ElbeRen.ViewModels.Pages.MassProduction
{
    /// <summary>The SPC2168 platform page keeps no state yet.</summary>
    public partial class SPC2168PlatformViewModel : ObservableObject
    {
    }
}
