/*
 * Checks the settings one field at a time and stops at the first failure, so a result carries at
 * most one error message. Each per-field check is public, so a caller can test a single value on
 * its own, for example while it is being edited.
 */
namespace GaldaRen.DispatchMonitor.Common;

public class ConfigurationValidator : IConfigurationValidator
{
    /// <summary>
    /// Fields are checked in a fixed order: directory, file change, API key, environment. For
    /// example, a blank directory together with a missing API key reports only the directory error.
    /// </summary>
    public ValidationResult Validate(Configuration configuration)
    {
        var result = ValidateDirectoryToTrack(configuration.DirectoryToTrack);
        if (!result.IsValid)
        {
            return result;
        }

        result = ValidateFileChangeToTrack(configuration.FileChangeToTrack);
        if (!result.IsValid)
        {
            return result;
        }

        result = ValidateApiKey(configuration.ApiKey);
        if (!result.IsValid)
        {
            return result;
        }

        result = ValidateEnvironment(configuration.Environment);
        if (!result.IsValid)
        {
            return result;
        }

        return new ValidationResult { IsValid = true };
    }

    public ValidationResult ValidateDirectoryToTrack(string? directoryToTrack)
    {
        if (string.IsNullOrWhiteSpace(directoryToTrack))
        {
            return new ValidationResult
            {
                IsValid = false,
                Error = "\"Directory to track\" cannot be empty or to consist only of whitespaces"
            };
        }

        // Exists returns false instead of throwing for a malformed path, a path to a file, or a
        // folder the process cannot reach, so one message covers all three cases.
        if (!Directory.Exists(directoryToTrack))
        {
            return new ValidationResult
            {
                IsValid = false,
                Error = "\"Directory to track\" is either invalid path, inaccessible or the directory does not exist"
            };
        }

        return new ValidationResult { IsValid = true };
    }

    public ValidationResult ValidateFileChangeToTrack(FileChangeEvent? fileChangeToTrack)
    {
        // Only null fails this check; any non-null value passes, even a number outside the defined
        // enum members.
        if (fileChangeToTrack is null)
        {
            return new ValidationResult
            {
                IsValid = false,
                Error = "\"File change to track\" cannot be empty"
            };
        }

        return new ValidationResult { IsValid = true };
    }

    public ValidationResult ValidateApiKey(string? apiKey)
    {
        // A key made only of whitespace fails the same as an empty one; the key's format is not
        // checked any further.
        if (string.IsNullOrWhiteSpace(apiKey))
        {
            return new ValidationResult
            {
                IsValid = false,
                Error = "\"API key\" cannot be empty or to consist only of whitespaces"
            };
        }

        return new ValidationResult { IsValid = true };
    }

    public ValidationResult ValidateEnvironment(Environment? environment)
    {
        if (environment == null)
        {
            return new ValidationResult
            {
                IsValid = false,
                Error = "\"Environment\" cannot be empty"
            };
        }

        return new ValidationResult { IsValid = true };
    }
}
