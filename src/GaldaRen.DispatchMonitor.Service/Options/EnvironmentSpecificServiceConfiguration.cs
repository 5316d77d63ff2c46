/*
 * Record holding one environment's server URL, which must be supplied when constructed.
 */
namespace GaldaRen.DispatchMonitor.Service.Options;

internal record EnvironmentSpecificServiceConfiguration
{
    public required string ServerUrl { get; init; }
}
