using System.ComponentModel;
using CommunityToolkit.Mvvm.ComponentModel;
using Microsoft.Extensions.Logging;

namespace GaldaRen.DispatchMonitor.Configurator.ViewModels
{
    /// <summary>
    /// What every view model offers its view: change notifications for bindings.
    /// </summary>
    public interface IViewModel : INotifyPropertyChanged
    {
    }

    public abstract class ViewModelBase : ObservableObject, IViewModel
    {
        protected ViewModelBase(ILogger logger)
        {
            this.Logger = logger;
        }

        protected ILogger Logger { get; }
    }
}
