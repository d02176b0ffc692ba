using CommunityToolkit.Mvvm.ComponentModel;

namespace ElbeRen.ViewModels.Pages.MassProduction
{
    /// <summary>The SPC2188 platform page keeps no state yet.</summary>
    public partial class SPC2188PlatformViewModel : ObservableObject
    {
    }
}
