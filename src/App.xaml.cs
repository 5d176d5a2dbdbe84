/*
 * WPF entry point that wraps the window in a generic host. Startup builds and starts the host,
 * then resolves MainWindow from it so that its constructor dependencies are injected. Exit stops
 * and disposes the host.
 */
using System;
using System.Windows;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;

namespace S3SyncUI
{
    /// <summary>
    /// Builds the generic host (appsettings.json from the program's folder, logging) and shows
    /// MainWindow with its dependencies.
    /// </summary>
    public partial class App : Application
    {
        private IHost? _host;

        protected override async void OnStartup(StartupEventArgs e)
        {
            base.OnStartup(e);
            // The content root is the program's folder, not the working directory, so
            // appsettings.json is found however the program is started.
            _host = Host.CreateDefaultBuilder(e.Args)
                .UseContentRoot(AppContext.BaseDirectory)
                .ConfigureServices(services => services.AddSingleton<MainWindow>())
                .Build();
            await _host.StartAsync();
            _host.Services.GetRequiredService<MainWindow>().Show();
        }

        protected override async void OnExit(ExitEventArgs e)
        {
            if (_host != null)
            {
                await _host.StopAsync();
                _host.Dispose();
            }
            base.OnExit(e);
        }
    }
}
