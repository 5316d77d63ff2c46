/*
 * Outcome of one check; the validator sets Error only when IsValid is false.
 */
namespace GaldaRen.DispatchMonitor.Common;

public readonly record struct ValidationResult
{
    public required bool IsValid { get; init; }
    public string? Error { get; init; }
}
