using System.Windows;
using ElbeRen.ViewModels.Pages;
using ElbeRen.ViewModels.Pages.MassProduction;
using ElbeRen.ViewModels.Windows;
using ElbeRen.Views.Pages;
using ElbeRen.Views.Pages.MassProduction;
using ElbeRen.Views.Windows;
using Microsoft.Extensions.DependencyInjection;

namespace ElbeRen
{
    /// <summary>
    /// The start: one container holds the main window, every page and view model (one of each) and the
    /// ShareParam that all platform pages share. The main window is made Application.Current.MainWindow
    /// before any page is built, as the platform pages reach it in their constructors.
    /// </summary>
    public partial class App : Application
    {
        private ServiceProvider _services;

        protected override void OnStartup(StartupEventArgs e)
        {
            base.OnStartup(e);

            var services = new ServiceCollection();
            services.AddSingleton<MainWindow>();
            services.AddSingleton<MainWindowViewModel>();
            services.AddSingleton<ShareParam>();

            services.AddSingleton<DashboardPage>();
            services.AddSingleton<DashboardViewModel>();
            services.AddSingleton<DataPage>();
            services.AddSingleton<DataViewModel>();
            services.AddSingleton<SettingsPage>();

            services.AddSingleton<SPC1168PlatformPage>();
            services.AddSingleton<SPC1168PlatformViewModel>();
            services.AddSingleton<SPC1169PlatformPage>();
            services.AddSingleton<SPC1169PlatformViewModel>();
            services.AddSingleton<SPC1185PlatformPage>();
            services.AddSingleton<SPC1185PlatformViewModel>();
            services.AddSingleton<SPC2168PlatformPage>();
            services.AddSingleton<SPC2168PlatformViewModel>();
            services.AddSingleton<SPC2188PlatformPage>();
            services.AddSingleton<SPC2188PlatformViewModel>();
            services.AddSingleton<SPM0916Page>();
            services.AddSingleton<SPM0916ViewModel>();

            _services = services.BuildServiceProvider();

            MainWindow = _services.GetRequiredService<MainWindow>();
            MainWindow.Show();
        }

        protected override void OnExit(ExitEventArgs e)
        {
            _services?.Dispose();
            base.OnExit(e);
        }
    }
}
