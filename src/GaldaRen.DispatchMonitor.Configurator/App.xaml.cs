/*
 * The WPF startup builds a service provider holding the configuration manager, validator, service,
 * main view model and main window, and then shows the window. Each is registered as a singleton,
 * so every type that asks for IConfigurationService gets the same instance, and with it the same
 * ConfigurationModel.
 */
using System.Windows;
using GaldaRen.DispatchMonitor.Common;
using GaldaRen.DispatchMonitor.Common.Services.ConfigFile;
using GaldaRen.DispatchMonitor.Configurator.ViewModels;
using GaldaRen.DispatchMonitor.Configurator.Views;
using Microsoft.Extensions.DependencyInjection;

namespace GaldaRen.DispatchMonitor.Configurator
{
    /// <summary>
    /// Builds the window and everything it needs through dependency injection, then shows it.
    /// </summary>
    public partial class App : System.Windows.Application
    {
        protected override void OnStartup(StartupEventArgs e)
        {
            base.OnStartup(e);
            // AddLogging supplies the ILogger<T> instances that the view models take in their
            // constructors.
            var services = new ServiceCollection()
                .AddLogging()
                .AddSingleton<IConfigurationManager, ConfigurationManager>()
                .AddSingleton<IConfigurationValidator, ConfigurationValidator>()
                .AddSingleton<IConfigurationService, ConfigurationService>()
                .AddSingleton<IMainWindowViewModel, MainWindowViewModel>()
                .AddSingleton<MainWindow>()
                .BuildServiceProvider();
            // Resolving the window creates everything in its constructor chain at this point.
            services.GetRequiredService<MainWindow>().Show();
        }
    }
}
