/*
 * Runs as a hosted background service that waits for a valid configuration, watches a directory
 * tree for one kind of file event and uploads each affected file over HTTP, while sending a
 * periodic heartbeat to the same server. ExecuteAsync polls GetConfigurationAsync, wires
 * FileSystemWatcher events to local handlers that call SendFileAsync, then blocks in
 * RunHeartbeatAsync. Unrecoverable errors in the main flow or in a handler end the process with
 * exit code 1.
 */
using GaldaRen.DispatchMonitor.Common;
using GaldaRen.DispatchMonitor.Service.Options;
using Microsoft.Extensions.Options;
using Polly.Timeout;

namespace GaldaRen.DispatchMonitor.Service;

internal class DispatchMonitoringService : BackgroundService
{
    private readonly ILogger<DispatchMonitoringService> logger;
    private readonly IConfigurationProvider configurationProvider;
    private readonly IConfigurationValidator configurationValidator;
    private readonly IOptions<ServiceConfigurationOptions> serviceConfigurationOptions;
    private readonly IHttpClientFactory httpClientFactory;
    private DateTime? startedAt;

    public DispatchMonitoringService(
        ILogger<DispatchMonitoringService> logger,
        IConfigurationProvider configurationProvider,
        IConfigurationValidator configurationValidator,
        IOptions<ServiceConfigurationOptions> serviceConfigurationOptions,
        IHttpClientFactory httpClientFactory)
    {
        this.logger = logger;
        this.configurationProvider = configurationProvider;
        this.configurationValidator = configurationValidator;
        this.serviceConfigurationOptions = serviceConfigurationOptions;
        this.httpClientFactory = httpClientFactory;
    }

    protected override async Task ExecuteAsync(CancellationToken cancellationToken)
    {
        try
        {
            startedAt = DateTime.UtcNow;
            logger.LogInformation("Starting service.");

            // Get configuration.
            var configuration = await GetConfigurationAsync(cancellationToken);
            logger.LogInformation("Configuration read. {Configuration}", configuration);

            // Start watching the directory for changes.
            using (var watcher = new FileSystemWatcher(configuration.DirectoryToTrack))
            {
                watcher.IncludeSubdirectories = true;
                // FileName and DirectoryName cover creations and renames, LastWrite covers content
                // changes; directory events still arrive and are filtered out in the handler.
                watcher.NotifyFilter = NotifyFilters.FileName | NotifyFilters.DirectoryName | NotifyFilters.LastWrite;
                watcher.Error += OnFileSystemError;
                // Only one event kind is subscribed; any other FileChangeEvent value throws
                // NotImplementedException, which the outer catch logs as critical before exiting
                // the process.
                switch (configuration.FileChangeToTrack)
                {
                    case FileChangeEvent.Created:
                        watcher.Created += OnFileSystemChanged;
                        break;
                    case FileChangeEvent.Changed:
                        watcher.Changed += OnFileSystemChanged;
                        break;
                    case FileChangeEvent.Renamed:
                        watcher.Renamed += OnFileSystemChanged;
                        break;
                    default:
                        throw new NotImplementedException();
                }

                watcher.EnableRaisingEvents = true;

                // Send heartbeat signal.
                await RunHeartbeatAsync(configuration, cancellationToken);

                #region File system event handlers

                // A local function, so it captures configuration and cancellationToken; being
                // async void, it must catch everything itself, since an escaping exception is not
                // returned to any caller.
                async void OnFileSystemChanged(object sender, FileSystemEventArgs args)
                {
                    try
                    {
                        // File.Exists is false for a directory path and also for a file removed
                        // before the handler runs, so both are logged as a directory change and
                        // skipped.
                        if (!File.Exists(args.FullPath))
                        {
                            logger.LogInformation("Directory change detected - {DirectoryPath}. Ignoring it.", args.FullPath);
                            return;
                        }

                        logger.LogInformation("File change detected. Change: {Event}. File: {FilePath}", args.ChangeType, args.FullPath);
                        await SendFileAsync(args.FullPath, configuration, cancellationToken);
                    }
                    catch (TaskCanceledException ex) when (ex.InnerException is TimeoutException)
                    {
                        logger.LogWarning("File send request timeout");
                    }
                    catch (TimeoutRejectedException)
                    {
                        logger.LogWarning("File send request timeout");
                    }
                    catch (OperationCanceledException)
                    {
                        // Operation is cancelled. No further action is required. 
                    }
                    catch (Exception ex)
                    {
                        logger.LogCritical(ex, "Critical unhandled exception occurred in file change handler. Message: {Message}. Terminating the service.", ex.Message);
                        System.Environment.Exit(1); // Failure, stop the process to trigger service start.
                    }
                }

                void OnFileSystemError(object sender, ErrorEventArgs args)
                {
                    try
                    {
                        var exception = args.GetException();
                        logger.LogError(exception, "File watcher error. Message: {Message}", exception.Message);
                    }
                    catch (OperationCanceledException)
                    {
                        // Operation is cancelled. No further action is required.
                    }
                    catch (Exception ex)
                    {
                        logger.LogCritical(ex, "Critical unhandled exception occurred in file system watcher error handler. Message: {Message}. Terminating the service.",
                            ex.Message);
                        System.Environment.Exit(1); // Failure, stop the process to trigger service start.
                    }
                }

                #endregion
            }
        }
        catch (OperationCanceledException)
        {
            logger.LogInformation("Cancellation requested. Stopping service. Total uptime: {TotalUptime}", startedAt != null ? DateTime.UtcNow - startedAt : null);
        }
        catch (Exception ex)
        {
            logger.LogCritical(ex, "Critical unhandled exception occurred. Message: {Message}. " +
                "Terminating the service.", ex.Message);
            System.Environment.Exit(1); // Failure, stop the process to trigger service start.
        }
    }

    private async Task<Configuration> GetConfigurationAsync(CancellationToken cancellationToken)
    {
        // Polls every 30 seconds until the provider returns a configuration that passes
        // validation; cancellation at the loop top or during the delay throws to ExecuteAsync,
        // which logs and stops.
        while (true)
        {
            cancellationToken.ThrowIfCancellationRequested();

            var configuration = configurationProvider.TryGetConfiguration();
            if (configuration is not null)
            {
                // Configuration found
                var validationResult = configurationValidator.Validate(configuration.Value);
                if (validationResult.IsValid) return configuration.Value;
            }

            logger.LogWarning("Failed to get valid configuration. Retrying in 30 seconds...");
            await Task.Delay(30 * 1000, cancellationToken);
        }
    }

    private async Task RunHeartbeatAsync(Configuration configuration, CancellationToken cancellationToken)
    {
        // The do-while sends the first heartbeat at once and then one per tick; with
        // HeartbeatIntervalSeconds 60 calls start at 0, 60, 120 seconds.
        using var timer = new PeriodicTimer(TimeSpan.FromSeconds(serviceConfigurationOptions.Value.HeartbeatIntervalSeconds));
        do
        {
            try
            {
                using var httpClient = CreateHttpClient(HttpClients.Heartbeat, configuration);
                var response = await httpClient.GetAsync("/status" + GetQueryString(configuration), cancellationToken);
                if (response.IsSuccessStatusCode)
                {
                    logger.LogDebug("Heartbeat sent");
                }
                else
                {
                    logger.LogWarning("Heartbeat failed with status code {StatusCode:D}", response.StatusCode);
                }
            }
            catch (TaskCanceledException ex) when (ex.InnerException is TimeoutException)
            {
                logger.LogWarning("Heartbeat request timeout");
            }
            catch (TimeoutRejectedException)
            {
                logger.LogWarning("Heartbeat request timeout");
            }
            catch (OperationCanceledException)
            {
                // Operation is cancelled. No further action is required.
                throw;
            }
            catch (Exception ex)
            {
                logger.LogError(ex, "Unexpected exception occurred while sending heartbeat. Message: {Message}", ex.Message);
            }
        } while (await timer.WaitForNextTickAsync(cancellationToken));
    }

    private async Task SendFileAsync(string filePath, Configuration configuration, CancellationToken cancellationToken)
    {
        // Null means the file vanished or stayed locked; await using on null disposes nothing.
        await using var fileStream = await TryOpenFile(filePath, cancellationToken, logger);
        if (fileStream is null)
        {
            logger.LogError("Failed to open file for reading - {FilePath}. The file is not sent.", filePath);
            return;
        }

        using var httpClient = CreateHttpClient(HttpClients.FileTracking, configuration);
        // The stream is posted as the raw body to "/message", resolved against the client's
        // BaseAddress, with the escaped API key query string.
        var response = await httpClient.PostAsync("/message" + GetQueryString(configuration), new StreamContent(fileStream), cancellationToken);
        if (response.IsSuccessStatusCode)
        {
            logger.LogInformation("File sent - {FilePath}", filePath);
        }
        else
        {
            logger.LogWarning("Sending file failed with status code {StatusCode:D}", response.StatusCode);
        }
    }

    /// <summary>
    /// Tries up to 10 times, 1 second apart, retrying only IOException such as a sharing violation
    /// while another process still writes the file; a missing file returns null at once, and 10
    /// failed opens return null after about 10 seconds since each failure waits first.
    /// </summary>
    internal static async Task<FileStream?> TryOpenFile(string filePath, CancellationToken cancellationToken, ILogger logger)
    {
        const int MaxRetryAttempts = 10;
        const int RetryIntervalMs = 1000;

        for (var i = 0; i < MaxRetryAttempts; i++)
        {
            try
            {
                cancellationToken.ThrowIfCancellationRequested();
                if (!File.Exists(filePath))
                {
                    logger.LogWarning("File not found - {FilePath}", filePath);
                    return null;
                }
                return File.Open(filePath, FileMode.Open, FileAccess.Read, FileShare.Read);
            }
            catch (IOException)
            {
                logger.LogWarning("Failed to open file for reading - {FilePath}. Retrying in 1 sec...", filePath);
                await Task.Delay(RetryIntervalMs, cancellationToken);
            }
        }
        return null;
    }

    /// <summary>
    /// The factory returns a new HttpClient each call, so BaseAddress is set every time; any
    /// environment other than Test or Production throws, which the heartbeat loop only logs but the
    /// file handler turns into process exit.
    /// </summary>
    private HttpClient CreateHttpClient(string name, Configuration configuration)
    {
        var client = httpClientFactory.CreateClient(name);
        client.BaseAddress = configuration.Environment switch
        {
            Common.Environment.Test => new Uri(serviceConfigurationOptions.Value.Test.ServerUrl),
            Common.Environment.Production => new Uri(serviceConfigurationOptions.Value.Production.ServerUrl),
            _ => throw new NotImplementedException(),
        };
        return client;
    }

    /// <summary>
    /// For example an ApiKey of "a b&amp;c" yields "?id=a%20b%26c".
    /// </summary>
    private static string GetQueryString(Configuration configuration) => $"?id={Uri.EscapeDataString(configuration.ApiKey)}";
}
