/*
 * Reads and writes the settings as indented JSON in a fixed file under the machine-wide
 * application data folder. Reading returns null instead of throwing when the file is missing,
 * blank or not valid JSON, and logs a warning in each case. Writing creates the folder first and
 * then overwrites the whole file.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
using Microsoft.Extensions.Logging;

namespace GaldaRen.DispatchMonitor.Common;

public class ConfigurationManager : IConfigurationProvider, IConfigurationManager
{
    private readonly ILogger<ConfigurationManager> logger;

    public ConfigurationManager(ILogger<ConfigurationManager> logger)
    {
        this.logger = logger;
    }

    /// <summary>
    /// Enum values are saved as their names, such as "Production", instead of numbers, so the file
    /// stays readable and editable by hand.
    /// </summary>
    private static readonly JsonSerializerOptions jsonSerializerOptions =
        new()
        {
            WriteIndented = true,
            Converters = { new JsonStringEnumConverter() }
        };

    private static readonly string ConfigurationFolderPath =
        Path.Combine(System.Environment.GetFolderPath(System.Environment.SpecialFolder.CommonApplicationData), "GaldaRen", "Dispatch Monitor");

    private static readonly string ConfigurationFilePath =
        Path.Combine(ConfigurationFolderPath, "configuration.json");

    public Configuration? TryGetConfiguration()
    {
        if (!File.Exists(ConfigurationFilePath))
        {
            logger.LogWarning("JSON configuration file does not exist");
            return null;
        }

        var jsonString = File.ReadAllText(ConfigurationFilePath);

        if (string.IsNullOrWhiteSpace(jsonString))
        {
            logger.LogWarning("JSON configuration file is empty");
            return null;
        }

        try
        {
            // Only JsonException is caught here; errors from reading the file above, such as
            // lacking access to it, still reach the caller.
            return JsonSerializer.Deserialize<Configuration>(jsonString, jsonSerializerOptions);
        }
        catch (JsonException exception)
        {
            logger.LogWarning(exception, "Failed to deserialize JSON configuration file");
        }

        return null;
    }

    public void SetConfiguration(Configuration configuration)
    {
        // CreateDirectory also builds any missing parent folders, so the whole nested path exists
        // before the file is written.
        if (!Directory.Exists(ConfigurationFolderPath))
        {
            Directory.CreateDirectory(ConfigurationFolderPath);
        }

        var jsonString = JsonSerializer.Serialize(configuration, jsonSerializerOptions);
        File.WriteAllText(ConfigurationFilePath, jsonString);
    }
}
