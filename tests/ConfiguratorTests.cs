/*
 * These tests drive MainWindowViewModel with the real service, manager and validator over the
 * shared configuration file. They check that edits to the bound model update the per-field
 * messages and HasErrors, and that the save command reports both success and a failed write in
 * SaveStatus.
 */
using GaldaRen.DispatchMonitor.Common;
using GaldaRen.DispatchMonitor.Common.Services.ConfigFile;
using GaldaRen.DispatchMonitor.Configurator.ViewModels;
using Microsoft.Extensions.Logging.Abstractions;

namespace GaldaRen.DispatchMonitor.Tests;

public class ConfiguratorTests : IDisposable
{
    /// <summary>
    /// Each call creates a new ConfigurationService, so the view model loads whatever the test has
    /// just written to the file.
    /// </summary>
    private static MainWindowViewModel CreateViewModel() => new(
        NullLogger<MainWindowViewModel>.Instance,
        new ConfigurationService(CommonTests.Manager),
        new ConfigurationValidator());

    /// <summary>
    /// The failed-save test leaves an empty folder at the file's path. That folder goes first,
    /// since File.Delete removes files, not folders.
    /// </summary>
    public void Dispose()
    {
        if (Directory.Exists(CommonTests.FilePath))
        {
            Directory.Delete(CommonTests.FilePath);
        }
        File.Delete(CommonTests.FilePath);
    }

    [Fact]
    public void EditingASettingShowsItsValidationMessage()
    {
        // Written before the view model exists, so it loads settings whose only fault is the empty
        // API key.
        CommonTests.Manager.SetConfiguration(CommonTests.Valid with { ApiKey = "" });
        var viewModel = CreateViewModel();
        var changed = new List<string?>();
        // Collects the names of properties the view model itself announces, to check that
        // HasErrors notifies the window.
        viewModel.PropertyChanged += (_, e) => changed.Add(e.PropertyName);

        Assert.Equal(Path.GetTempPath(), viewModel.Configuration.DirectoryToTrack);
        // A valid field shows an empty string, not null.
        Assert.Equal("", viewModel.DirectoryToTrackValidationResult);
        Assert.Equal("\"API key\" cannot be empty or to consist only of whitespaces", viewModel.ApiKeyValidationResult);
        Assert.True(viewModel.HasErrors);

        // Setting the value on the model alone, with no call on the view model, is enough to clear
        // the message and HasErrors.
        viewModel.Configuration.ApiKey = "key";
        Assert.Equal("", viewModel.ApiKeyValidationResult);
        Assert.False(viewModel.HasErrors);
        Assert.Contains(nameof(viewModel.HasErrors), changed);

        viewModel.Configuration.Environment = null;
        Assert.Equal("\"Environment\" cannot be empty", viewModel.EnvironmentValidationResult);
        Assert.True(viewModel.HasErrors);
    }

    [Fact]
    public void SaveWritesTheFileAndAFailedSaveShowsAnError()
    {
        // Dispose has removed the file, so the view model starts from empty settings, which are
        // filled in below.
        var viewModel = CreateViewModel();
        viewModel.Configuration.DirectoryToTrack = Path.GetTempPath();
        viewModel.Configuration.FileChangeToTrack = FileChangeEvent.Changed;
        viewModel.Configuration.ApiKey = "key";
        viewModel.Configuration.Environment = Common.Environment.Production;

        // The assertions that follow expect the save to be done when Execute returns.
        viewModel.Commands.SaveConfigurationCommand.Execute(null);
        Assert.StartsWith("Configuration was last saved ", viewModel.SaveStatus);
        Assert.False(viewModel.HasErrors);
        // This equals Valid with two changes, because Valid also uses the temp path and "key".
        Assert.Equal(CommonTests.Valid with { FileChangeToTrack = FileChangeEvent.Changed, Environment = Common.Environment.Production },
            CommonTests.Manager.TryGetConfiguration());

        // A folder where the file belongs makes writing it fail.
        File.Delete(CommonTests.FilePath);
        // With a folder at the file's path, writing the file fails while every field stays valid.
        Directory.CreateDirectory(CommonTests.FilePath);
        viewModel.Commands.SaveConfigurationCommand.Execute(null);
        Assert.StartsWith("ERROR saving configuration ", viewModel.SaveStatus);
        Assert.Contains(CommonTests.FilePath, viewModel.SaveStatus);
        // HasErrors turns true from the failed save alone, since validation still passes.
        Assert.True(viewModel.HasErrors);
    }
}
