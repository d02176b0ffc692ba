using CommunityToolkit.Mvvm.ComponentModel;

namespace ElbeRen.ViewModels.Pages.MassProduction
{
    /// <summary>The SPC1185 platform page keeps no state yet.</summary>
    public partial class SPC1185PlatformViewModel : ObservableObject
    {
    }
}
