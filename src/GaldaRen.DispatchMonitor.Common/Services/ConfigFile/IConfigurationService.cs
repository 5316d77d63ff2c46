/*
 * Holds the one editable copy of the settings for the Configurator: it is loaded from the
 * configuration file on first use and written back on Save.
 */
using GaldaRen.DispatchMonitor.Common.Models;

namespace GaldaRen.DispatchMonitor.Common.Services.ConfigFile;

public interface IConfigurationService
{
    ConfigurationModel Get();
    void Save(ConfigurationModel configuration);
    void Save();
}
