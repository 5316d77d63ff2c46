/*
 * Loads the settings once through IConfigurationManager, empty when there is no valid file, and
 * saves through it, so both share the same file and JSON format.
 */
using GaldaRen.DispatchMonitor.Common.Models;

namespace GaldaRen.DispatchMonitor.Common.Services.ConfigFile;

/// <summary>
/// ConfigurationService caches the loaded settings in one field, so every caller of Get shares a
/// single ConfigurationModel, and edits made through bindings pile up on it until Save writes them.
/// </summary>
public class ConfigurationService : IConfigurationService
{
    private readonly IConfigurationManager configurationManager;
    private ConfigurationModel? configuration;

    public ConfigurationService(IConfigurationManager configurationManager)
    {
        this.configurationManager = configurationManager;
    }

    public ConfigurationModel Get()
    {
        // The file is read only on the first call. Later calls return the same object and never
        // reread the file, even if it has changed on disk.
        if (configuration is null)
        {
            // The tests show TryGetConfiguration returning null for a missing, blank or unparsable
            // file. That case falls back to an empty Configuration, so each setting starts as
            // null.
            var saved = configurationManager.TryGetConfiguration() ?? new Configuration();
            configuration = new ConfigurationModel
            {
                DirectoryToTrack = saved.DirectoryToTrack,
                FileChangeToTrack = saved.FileChangeToTrack,
                ApiKey = saved.ApiKey,
                Environment = saved.Environment
            };
        }

        return configuration;
    }

    public void Save(ConfigurationModel configuration)
    {
        // The values are copied field by field into a new Configuration. The bindable model
        // therefore never goes to the manager itself.
        configurationManager.SetConfiguration(new Configuration
        {
            DirectoryToTrack = configuration.DirectoryToTrack,
            FileChangeToTrack = configuration.FileChangeToTrack,
            ApiKey = configuration.ApiKey,
            Environment = configuration.Environment
        });
    }

    /// <summary>
    /// Saves the shared cached copy. If Get was never called, this first loads the file (or empty
    /// settings) and then writes that back unchanged.
    /// </summary>
    public void Save() => Save(Get());
}
