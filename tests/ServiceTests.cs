/*
 * These tests run DispatchMonitoringService in a real host, registered as Program registers it.
 * Two local HTTP listeners stand in for the test and production servers, alongside a temporary
 * watched directory and the shared configuration file. The tests check the heartbeat GETs, that
 * file contents are POSTed for the tracked change to the chosen environment, that a server error
 * is retried, and that an invalid configuration is waited on. Each Server records requests on a
 * background loop, and tests take them in order through Next with a timeout.
 */
using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;
using GaldaRen.DispatchMonitor.Common;
using GaldaRen.DispatchMonitor.Service;
using GaldaRen.DispatchMonitor.Service.Extensions;
using GaldaRen.DispatchMonitor.Service.Options;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Testing;

namespace GaldaRen.DispatchMonitor.Tests;

/// <summary>
/// A local listener that plays the dispatch server: it queues each request it gets and answers
/// with the status that Answer gives.
/// </summary>
internal sealed class Server : IDisposable
{
    private readonly HttpListener listener = new();
    /// <summary>
    /// A blocking queue, so the test thread can wait for a request handled on the listener's task.
    /// </summary>
    public BlockingCollection<(string Request, string Body)> Requests { get; } = new();
    /// <summary>
    /// Receives "METHOD rawUrl" and returns the status to answer with. By default every request
    /// gets 200.
    /// </summary>
    public Func<string, HttpStatusCode> Answer { get; set; } = _ => HttpStatusCode.OK;
    public string Url { get; }

    public Server()
    {
        // Binding to port 0 makes the system pick a free port. The port is read and released so
        // HttpListener can take it, and the prefix ends in "/" as HttpListener requires.
        using var socket = new TcpListener(IPAddress.Loopback, 0);
        socket.Start();
        Url = $"http://127.0.0.1:{((IPEndPoint)socket.LocalEndpoint).Port}/";
        socket.Stop();
        listener.Prefixes.Add(Url);
        listener.Start();
        // Requests are handled one at a time until the listener is closed.
        _ = Task.Run(async () =>
        {
            while (listener.IsListening)
            {
                var context = await listener.GetContextAsync();
                var request = $"{context.Request.HttpMethod} {context.Request.RawUrl}";
                var body = await new StreamReader(context.Request.InputStream).ReadToEndAsync();
                // The response is sent before the request is queued, so when Next returns, the
                // service already has its answer.
                context.Response.StatusCode = (int)Answer(request);
                context.Response.Close();
                Requests.Add((request, body));
            }
        });
    }

    public (string Request, string Body) Next(int seconds = 10)
    {
        // Fails the test with "no request came" if nothing arrives within the given seconds (10 by
        // default).
        Assert.True(Requests.TryTake(out var request, TimeSpan.FromSeconds(seconds)), "no request came");
        return request;
    }

    public void Dispose() => listener.Close();
}

public class ServiceTests : IDisposable
{
    /// <summary>
    /// xUnit builds a new instance for each test, so every test gets its own two servers and its
    /// own watched folder.
    /// </summary>
    private readonly Server test = new();
    private readonly Server production = new();
    private readonly DirectoryInfo watched = Directory.CreateTempSubdirectory();
    private IHost? host;

    public void Dispose()
    {
        // The host is stopped before the listeners close. The folder is then deleted with its
        // contents, and finally the configuration file.
        host?.StopAsync().Wait();
        host?.Dispose();
        test.Dispose();
        production.Dispose();
        watched.Delete(true);
        File.Delete(CommonTests.FilePath);
    }

    /// <summary>
    /// Starts the hosted service registered as Program registers it, with both server URLs on
    /// the local listeners.
    /// </summary>
    private FakeLogCollector Start(Configuration configuration, int heartbeatIntervalSeconds = 3600)
    {
        // The file is written before the host starts, so it is there when the service first reads
        // its settings.
        CommonTests.Manager.SetConfiguration(configuration);
        var builder = Host.CreateApplicationBuilder();
        // Both server URLs point at the local listeners. The default interval of 3600 seconds
        // means most tests see only the first heartbeat.
        builder.Configuration.AddInMemoryCollection(new Dictionary<string, string?>
        {
            ["ServiceConfiguration:Test:ServerUrl"] = test.Url,
            ["ServiceConfiguration:Production:ServerUrl"] = production.Url,
            ["ServiceConfiguration:HeartbeatIntervalSeconds"] = heartbeatIntervalSeconds.ToString()
        });
        // Replaces the normal logging with a collector, which Start returns so tests can read the
        // logged messages.
        builder.Logging.AddFakeLogging();
        builder.Services.AddHostedService<DispatchMonitoringService>().AddServices().AddHttpClients().Configure<ServiceConfigurationOptions>(builder.Configuration.GetSection("ServiceConfiguration"));
        host = builder.Build();
        host.Start();
        return host.Services.GetFakeLogCollector();
    }

    /// <summary>
    /// The API key "a&amp;b c" must be escaped in the query string, which the assertions show as
    /// "a%26b%20c".
    /// </summary>
    private Configuration Watching(FileChangeEvent fileChangeEvent, Common.Environment environment) =>
        CommonTests.Valid with { DirectoryToTrack = watched.FullName, FileChangeToTrack = fileChangeEvent, ApiKey = "a&b c", Environment = environment };

    private string WriteOutside(string content)
    {
        // The file is written outside the watched folder and then moved in, so it appears there
        // already holding its full content.
        var path = Path.GetTempFileName();
        File.WriteAllText(path, content);
        return path;
    }

    [Fact]
    public void HeartbeatIsSentAtOnceAndThenEveryInterval()
    {
        Start(Watching(FileChangeEvent.Created, Common.Environment.Test), heartbeatIntervalSeconds: 1);

        // With a 1-second interval, two heartbeats arrive within 3 seconds each: one at start and
        // one after the interval. Both go only to the test server.
        Assert.Equal("GET /status?id=a%26b%20c", test.Next(3).Request);
        Assert.Equal("GET /status?id=a%26b%20c", test.Next(3).Request);
        Assert.Empty(production.Requests);
    }

    [Fact]
    public void FileCreatedUnderTheDirectoryIsPostedToTheChosenEnvironment()
    {
        Start(Watching(FileChangeEvent.Created, Common.Environment.Production));
        // Takes the start-up heartbeat off the queue, so the next request taken is the file's
        // POST.
        production.Next();
        // The file lands in a subfolder, showing that changes below the directory are posted too.
        // The pause keeps the folder's creation apart from the file's arrival.
        var folder = watched.CreateSubdirectory("folder");
        Thread.Sleep(500);

        File.Move(WriteOutside("first"), Path.Combine(folder.FullName, "first.txt"));

        Assert.Equal(("POST /message?id=a%26b%20c", "first"), production.Next());
        Assert.Empty(test.Requests);
    }

    [Fact]
    public void RenamedFileIsPostedWhenRenamesAreTracked()
    {
        Start(Watching(FileChangeEvent.Renamed, Common.Environment.Test));
        test.Next();
        var path = Path.Combine(watched.FullName, "new.txt");
        // Creating a file while only renames are tracked sends nothing, which the empty queue
        // after the pause confirms.
        File.WriteAllText(path, "renamed");
        Thread.Sleep(500);
        Assert.Empty(test.Requests);

        // Renaming the file posts the content it holds.
        File.Move(path, path + ".done");

        Assert.Equal(("POST /message?id=a%26b%20c", "renamed"), test.Next());
    }

    [Fact]
    public void ServerErrorIsRetried()
    {
        var errors = 1;
        // The count makes only the first POST fail: errors goes from 1 to 0 and answers 500, and
        // later POSTs get 200. Heartbeat GETs always get 200.
        production.Answer = request => request.StartsWith("POST") && errors-- > 0 ? HttpStatusCode.InternalServerError : HttpStatusCode.OK;
        Start(Watching(FileChangeEvent.Created, Common.Environment.Production));
        production.Next();

        File.Move(WriteOutside("retried"), Path.Combine(watched.FullName, "retried.txt"));

        // The server queues the failed request too, so the same POST shows up twice: first the one
        // that got 500, then the retry.
        Assert.Equal(("POST /message?id=a%26b%20c", "retried"), production.Next());
        Assert.Equal(("POST /message?id=a%26b%20c", "retried"), production.Next());
    }

    [Fact]
    public async Task InvalidConfigurationIsWaitedForAndStopIsLogged()
    {
        // A null API key fails validation, so the service logs that it will retry in 30 seconds
        // and sends nothing. Valid's environment is Test, which is why the test server is checked.
        var logs = Start(CommonTests.Valid with { ApiKey = null });
        Thread.Sleep(500);

        // Stopping during that wait makes the service log its cancellation message with the total
        // uptime.
        await host!.StopAsync();

        var messages = logs.GetSnapshot().Select(record => record.Message).ToList();
        Assert.Contains("Failed to get valid configuration. Retrying in 30 seconds...", messages);
        Assert.Contains(messages, message => message.StartsWith("Cancellation requested. Stopping service. Total uptime: "));
        Assert.Empty(test.Requests);
    }
}
