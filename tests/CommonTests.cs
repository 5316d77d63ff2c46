/*
 * These tests check that ConfigurationManager writes and reads back the configuration file, and
 * that ConfigurationValidator produces its messages. They use the real file under common
 * application data, so parallel runs are turned off. xUnit makes a new instance for each test and
 * calls Dispose afterwards, which deletes the file so the next test starts without it.
 */
using GaldaRen.DispatchMonitor.Common;
using Microsoft.Extensions.Logging.Abstractions;

// The tests share the one fixed configuration file.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace GaldaRen.DispatchMonitor.Tests;

public class CommonTests : IDisposable
{
    /// <summary>
    /// The tests read and overwrite this file directly, so it must be the same path the manager
    /// writes to.
    /// </summary>
    internal static readonly string FilePath = Path.Combine(
        System.Environment.GetFolderPath(System.Environment.SpecialFolder.CommonApplicationData),
        "GaldaRen", "Dispatch Monitor", "configuration.json");

    /// <summary>
    /// Passes every validator check: the temp path exists and each field is set. Tests derive
    /// failing variants from it with `with`.
    /// </summary>
    internal static readonly Configuration Valid = new()
    {
        DirectoryToTrack = Path.GetTempPath(),
        FileChangeToTrack = FileChangeEvent.Created,
        ApiKey = "key",
        Environment = Common.Environment.Test
    };

    /// <summary>
    /// Each access builds a new manager, so a read that follows a write goes through a separate
    /// instance.
    /// </summary>
    internal static ConfigurationManager Manager => new(NullLogger<ConfigurationManager>.Instance);

    public void Dispose() => File.Delete(FilePath);

    [Fact]
    public void SavesIndentedJsonWithEnumNamesAndReadsItBack()
    {
        var configuration = Valid with { FileChangeToTrack = FileChangeEvent.Renamed, Environment = Common.Environment.Production };
        Manager.SetConfiguration(configuration);

        var json = File.ReadAllText(FilePath);
        // The leading newline plus two spaces checks indented output, and "Renamed" checks that
        // enums are written as names rather than numbers.
        Assert.Contains("\n  \"FileChangeToTrack\": \"Renamed\",", json);
        Assert.Contains("\"Environment\": \"Production\"", json);
        // This equality relies on Configuration comparing by value.
        Assert.Equal(configuration, Manager.TryGetConfiguration());
    }

    [Theory]
    [InlineData(null)]
    [InlineData(" \n")]
    [InlineData("{ \"ApiKey\": ")]
    public void MissingBlankOrInvalidFileReadsAsNull(string? content)
    {
        // A valid file is written first, so the folder exists for WriteAllText and the test shows
        // that the earlier valid content is not what gets read.
        Manager.SetConfiguration(Valid);
        if (content is null)
        {
            File.Delete(FilePath);
        }
        else
        {
            File.WriteAllText(FilePath, content);
        }

        Assert.Null(Manager.TryGetConfiguration());
    }

    [Fact]
    public void ValidatorReportsTheFirstFailingFieldOnly()
    {
        var validator = new ConfigurationValidator();

        Assert.Equal(new ValidationResult { IsValid = true }, validator.Validate(Valid));
        // Every field is invalid here, yet only the directory message appears, because checks stop
        // at the first failure. A blank " " fails the blank check before the path is ever tested.
        Assert.Equal("\"Directory to track\" cannot be empty or to consist only of whitespaces",
            validator.Validate(Valid with { DirectoryToTrack = " ", FileChangeToTrack = null, ApiKey = null, Environment = null }).Error);
        // A non-blank path that does not exist gets the second directory message. The null ApiKey
        // would fail later but is never reached.
        Assert.Equal("\"Directory to track\" is either invalid path, inaccessible or the directory does not exist",
            validator.Validate(Valid with { DirectoryToTrack = "/no/such/folder", ApiKey = null }).Error);
        Assert.Equal("\"File change to track\" cannot be empty",
            validator.Validate(Valid with { FileChangeToTrack = null, ApiKey = null }).Error);
        Assert.Equal("\"API key\" cannot be empty or to consist only of whitespaces",
            validator.Validate(Valid with { ApiKey = " ", Environment = null }).Error);
        // With the other three fields valid, only Environment can fail, so this checks both its
        // message and IsValid being false.
        var result = validator.Validate(Valid with { Environment = null });
        Assert.False(result.IsValid);
        Assert.Equal("\"Environment\" cannot be empty", result.Error);
    }
}
