/*
 * Registers the configuration services and two named HttpClients, each wrapped in Polly handlers:
 * an outer retry with decorrelated jitter backoff and an inner 10-second timeout per attempt.
 * Because the timeout handler is added after the retry handler it runs inside it, so a timed-out
 * attempt throws TimeoutRejectedException, which the retry policy handles.
 */
using GaldaRen.DispatchMonitor.Common;
using GaldaRen.DispatchMonitor.Service.Options;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Options;
using Polly;
using Polly.Contrib.WaitAndRetry;
using Polly.Extensions.Http;
using Polly.Timeout;

namespace GaldaRen.DispatchMonitor.Service.Extensions;

internal static class IServiceCollectionExtensions
{
    public static IServiceCollection AddServices(this IServiceCollection services)
    {
        services.AddTransient<IConfigurationProvider, ConfigurationManager>();
        services.AddTransient<IConfigurationValidator, ConfigurationValidator>();
        return services;
    }

    // https://learn.microsoft.com/en-us/dotnet/core/resilience/http-resilience?tabs=dotnet-cli
    public static IServiceCollection AddHttpClients(this IServiceCollection services)
    {
        var timeoutPolicy = Policy.TimeoutAsync<HttpResponseMessage>(10);

        // Configure HTTP client for heartbeat
        var heartbeatPolicy = HttpPolicyExtensions
            .HandleTransientHttpError() // HTTP 5XX or 408 (Request Timeout)
            .Or<TimeoutRejectedException>() // Handles Polly.Timeout.TimeoutRejectedException
            .WaitAndRetryAsync(
                Backoff.DecorrelatedJitterBackoffV2(
                    medianFirstRetryDelay: TimeSpan.FromSeconds(1),
                    retryCount: 3));
        services.AddHttpClient(HttpClients.Heartbeat, (serviceProvider, httpClient) =>
            {
                var serviceConfiguration = serviceProvider.GetRequiredService<IOptions<ServiceConfigurationOptions>>();
                // HttpClient.Timeout caps the whole call including all 3 retries; e.g. with
                // HeartbeatIntervalSeconds 30, up to 4 attempts of 10 seconds plus backoff are cut
                // off at 30 seconds, surfacing as TaskCanceledException.
                httpClient.Timeout = TimeSpan.FromSeconds(serviceConfiguration.Value.HeartbeatIntervalSeconds);
            })
            .AddPolicyHandler(heartbeatPolicy)
            .AddPolicyHandler(timeoutPolicy);

        // Configure HTTP client for file tracking
        var fileSendingPolicy = HttpPolicyExtensions
            .HandleTransientHttpError() // HTTP 5XX or 408 (Request Timeout)
            .Or<TimeoutRejectedException>() // Handles Polly.Timeout.TimeoutRejectedException
            .WaitAndRetryAsync(
                Backoff.DecorrelatedJitterBackoffV2(
                    medianFirstRetryDelay: TimeSpan.FromSeconds(1),
                    retryCount: 5));
        // No HttpClient.Timeout is set here, so the 5 retries (6 attempts) run under the default
        // 100-second overall limit.
        services.AddHttpClient(HttpClients.FileTracking)
            .AddPolicyHandler(fileSendingPolicy)
            .AddPolicyHandler(timeoutPolicy);
        return services;
    }
}
