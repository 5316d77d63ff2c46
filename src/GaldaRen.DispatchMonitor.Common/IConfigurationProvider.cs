/*
 * Read-only access is split from read-write access: IConfigurationManager extends
 * IConfigurationProvider, so code that only loads settings can depend on the narrower interface,
 * and validation stays a separate contract.
 */
namespace GaldaRen.DispatchMonitor.Common;

public interface IConfigurationProvider
{
    Configuration? TryGetConfiguration();
}

public interface IConfigurationValidator
{
    ValidationResult Validate(Configuration configuration);
    ValidationResult ValidateDirectoryToTrack(string? directoryToTrack);
    ValidationResult ValidateFileChangeToTrack(FileChangeEvent? fileChangeToTrack);
    ValidationResult ValidateApiKey(string? apiKey);
    ValidationResult ValidateEnvironment(Environment? environment);
}

public interface IConfigurationManager : IConfigurationProvider
{
    void SetConfiguration(Configuration configuration);
}
