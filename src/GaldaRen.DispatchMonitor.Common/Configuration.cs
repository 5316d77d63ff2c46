/*
 * Holds the four saved settings; each is nullable so a missing value still loads and is caught
 * later by validation.
 */
namespace GaldaRen.DispatchMonitor.Common;

public readonly record struct Configuration
{
    public string? DirectoryToTrack { get; init; }
    public FileChangeEvent? FileChangeToTrack { get; init; }
    public string? ApiKey { get; init; }
    public Environment? Environment { get; init; }
}

public enum FileChangeEvent
{
    Created,
    Changed,
    Renamed
}

public enum Environment
{
    Test,
    Production
}
