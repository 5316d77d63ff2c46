/*
 * Builds and runs the generic host as a Windows service, registering the monitoring background
 * service, its dependencies, the HTTP clients and options bound from configuration. A failure
 * while building exits with code 1 before any logger exists; a crash while running is logged, then
 * also exits with code 1.
 */
using GaldaRen.DispatchMonitor.Service.Options;
using GaldaRen.DispatchMonitor.Service.Extensions;
using Microsoft.Extensions.Logging.Configuration;
using Microsoft.Extensions.Logging.EventLog;

namespace GaldaRen.DispatchMonitor.Service;

public class Program
{
    public static void Main(string[] args)
    {
        IHost host;
        try
        {
            var builder = Host.CreateApplicationBuilder(args);
            builder.Services.AddWindowsService(options =>
            {
                options.ServiceName = "GaldaRen Dispatch Monitor Service";
            });
            builder.Services.AddHostedService<DispatchMonitoringService>().AddServices().AddHttpClients().Configure<ServiceConfigurationOptions>(builder.Configuration.GetSection(ServiceConfigurationOptions.Key));
            LoggerProviderOptions.RegisterProviderOptions<EventLogSettings, EventLogLoggerProvider>(builder.Services);
            host = builder.Build();
        }
        catch (Exception)
        {
            // Failed to configure the host
            Environment.Exit(1);
            // Environment.Exit never returns, but the compiler cannot tell, so this return keeps
            // host definitely assigned below.
            return;
        }

        try
        {
            host.Run();
        }
        catch (Exception ex)
        {
            var logger = host.Services.GetRequiredService<ILogger<Program>>();
            logger.LogError(ex, "The app host crashed");
            Environment.Exit(1);
        }
    }
}
