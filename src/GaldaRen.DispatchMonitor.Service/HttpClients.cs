/*
 * Names of the two HttpClient registrations, shared by setup and use.
 */
namespace GaldaRen.DispatchMonitor.Service;

internal static class HttpClients
{
    public const string Heartbeat = nameof(Heartbeat);
    public const string FileTracking = nameof(FileTracking);
}
