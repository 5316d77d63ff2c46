/*
 * Groups production and test server settings with a heartbeat interval in seconds; the required
 * members must all be set when the record is created.
 */
namespace GaldaRen.DispatchMonitor.Service.Options;

internal record ServiceConfigurationOptions
{
    public required EnvironmentSpecificServiceConfiguration Production { get; init; }
    public required EnvironmentSpecificServiceConfiguration Test { get; init; }
    public const string Key = "ServiceConfiguration";
    public required int HeartbeatIntervalSeconds { get; init; }
}
