/*
 * The four settings as one editable object, for a window that binds to them; each change is
 * announced, so whoever shows or checks a value sees it change.
 */
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace GaldaRen.DispatchMonitor.Common.Models;

public class ConfigurationModel : INotifyPropertyChanged
{
    private string? directoryToTrack;
    private FileChangeEvent? fileChangeToTrack;
    private string? apiKey;
    private Environment? environment;

    public event PropertyChangedEventHandler? PropertyChanged;

    public string? DirectoryToTrack
    {
        get => directoryToTrack;
        set => Set(ref directoryToTrack, value);
    }

    public FileChangeEvent? FileChangeToTrack
    {
        get => fileChangeToTrack;
        set => Set(ref fileChangeToTrack, value);
    }

    public string? ApiKey
    {
        get => apiKey;
        set => Set(ref apiKey, value);
    }

    public Environment? Environment
    {
        get => environment;
        set => Set(ref environment, value);
    }

    private void Set<T>(ref T field, T value, [CallerMemberName] string? propertyName = null)
    {
        if (EqualityComparer<T>.Default.Equals(field, value))
        {
            return;
        }

        field = value;
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
    }
}
