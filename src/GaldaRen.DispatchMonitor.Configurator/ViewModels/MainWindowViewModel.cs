/*
 * Backs the configurator window, which shows a validation message for each setting, a save status
 * and an overall error flag, and offers browse, save and exit commands. The validator checks the
 * settings from the configuration service when the view model is built and again when the settings
 * object raises a change. A change to any message or to the save status re-raises HasErrors. The
 * nested commands cast back to this class to save the settings and report the result.
 */
using System;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using GaldaRen.DispatchMonitor.Common;
using GaldaRen.DispatchMonitor.Common.Models;
using GaldaRen.DispatchMonitor.Common.Services.ConfigFile;
using Microsoft.Extensions.Logging;

namespace GaldaRen.DispatchMonitor.Configurator.ViewModels
{
    public interface IMainWindowViewModel : IViewModel
    {
        MainWindowViewModel.IRelayCommands Commands { get; }

        bool Loaded { get; set; }
        bool HasErrors { get; }
        string DirectoryToTrackValidationResult { get; set; }
        string FileChangeToTrackValidationResult { get; set; }
        string ApiKeyValidationResult { get; set; }
        string EnvironmentValidationResult { get; set; }
        string SaveStatus { get; set; }
    }

    public partial class MainWindowViewModel : ViewModelBase, IMainWindowViewModel
    {
        [ObservableProperty]
        private bool _loaded = false;

        [ObservableProperty]
        private string _directoryToTrackValidationResult = "";

        [ObservableProperty]
        private string _fileChangeToTrackValidationResult = "";

        [ObservableProperty]
        private string _apiKeyValidationResult = "";

        [ObservableProperty]
        private string _environmentValidationResult = "";
        
        [ObservableProperty]
        private string _saveStatus = "";

        public MainWindowViewModel(
            ILogger<MainWindowViewModel> logger, 
            IConfigurationService configurationService,
            IConfigurationValidator configurationValidator
        ) : base(logger)
        {
            this.Commands = new RelayCommands(this);
            // Both services must be assigned before the subscription and the first Validate,
            // because Configuration reads through ConfigurationService and Validate calls
            // ConfigurationValidator.
            this.ConfigurationService = configurationService;
            this.ConfigurationValidator = configurationValidator;
            // Each setting is checked on start and again whenever one of them changes.
            this.Configuration.PropertyChanged += (_, _) => this.Validate();
            this.Validate();
            // This is set after the first Validate, and its text has no "ERROR", so a new window
            // shows only validation errors.
            this.SaveStatus = "No changes made";
        }

        public IRelayCommands Commands { get; }
        public IConfigurationService ConfigurationService { get; }
        public IConfigurationValidator ConfigurationValidator { get; }

        /// <summary>
        /// The settings that the window edits.
        /// </summary>
        public ConfigurationModel Configuration => this.ConfigurationService.Get();

        /// <summary>
        /// A null Error becomes an empty string, so HasErrors and the window treat that setting as
        /// valid.
        /// </summary>
        private void Validate()
        {
            this.DirectoryToTrackValidationResult = this.ConfigurationValidator.ValidateDirectoryToTrack(this.Configuration.DirectoryToTrack).Error ?? "";
            this.FileChangeToTrackValidationResult = this.ConfigurationValidator.ValidateFileChangeToTrack(this.Configuration.FileChangeToTrack).Error ?? "";
            this.ApiKeyValidationResult = this.ConfigurationValidator.ValidateApiKey(this.Configuration.ApiKey).Error ?? "";
            this.EnvironmentValidationResult = this.ConfigurationValidator.ValidateEnvironment(this.Configuration.Environment).Error ?? "";
        }

        /// <summary>
        /// A failed save sets a status that starts with "ERROR". The case-insensitive check keeps
        /// this true until a later save replaces the status.
        /// </summary>
        public bool HasErrors => !string.IsNullOrEmpty(this.DirectoryToTrackValidationResult) || 
                                 !string.IsNullOrEmpty(this.FileChangeToTrackValidationResult) || 
                                 !string.IsNullOrEmpty(this.ApiKeyValidationResult) || 
                                 !string.IsNullOrEmpty(this.EnvironmentValidationResult) || 
                                 this.SaveStatus.ToUpper().Contains("ERROR");

        /// <summary>
        /// HasErrors is computed and raises no change of its own. The name "HasErrors" matches
        /// neither test below, so raising it here does not recurse.
        /// </summary>
        protected override void OnPropertyChanged(System.ComponentModel.PropertyChangedEventArgs e)
        {
            base.OnPropertyChanged(e);
            if (e.PropertyName != null && (e.PropertyName.Contains("ValidationResult") || e.PropertyName == nameof(this.SaveStatus)))
            {
                this.OnPropertyChanged(nameof(this.HasErrors));
            }
        }

        public interface IRelayCommands
        {
            RelayCommand BrowseCommand { get; }
            RelayCommand<object> ExitCommand { get; }
            RelayCommand SaveConfigurationCommand { get; }
        }

        /// <summary>
        /// Each handler casts the view model to MainWindowViewModel to reach ConfigurationService
        /// and SaveStatus, so any other IMainWindowViewModel would throw InvalidCastException.
        /// </summary>
        private class RelayCommands : IRelayCommands
        {
            private IMainWindowViewModel ViewModel { get; }
            public RelayCommand BrowseCommand { get; }
            public RelayCommand<object> ExitCommand { get; }
            public RelayCommand SaveConfigurationCommand { get; }

            internal RelayCommands(IMainWindowViewModel viewModel)
            {
                this.ViewModel = viewModel;
                
                this.BrowseCommand = new RelayCommand(this.Browse);
                this.ExitCommand = new RelayCommand<object>(this.Exit);
                this.SaveConfigurationCommand = new RelayCommand(this.SaveConfiguration);
            }

            /// <summary>
            /// On OK, the chosen path is written into the service's settings and saved. On cancel,
            /// nothing changes.
            /// </summary>
            private void Browse()
            {
                var dialog = new System.Windows.Forms.FolderBrowserDialog
                {
                    Description = "Select the directory to track",
                    ShowNewFolderButton = true
                };
                if (dialog.ShowDialog() == System.Windows.Forms.DialogResult.OK)
                {
                    var config = ((MainWindowViewModel)this.ViewModel).ConfigurationService.Get();
                    config.DirectoryToTrack = dialog.SelectedPath;
                    ((MainWindowViewModel)this.ViewModel).ConfigurationService.Save(config);
                }
            }

            /// <summary>
            /// The parameter is ignored, and the whole WPF application shuts down.
            /// </summary>
            private void Exit(object? param)
            {
                System.Windows.Application.Current.Shutdown();
            }

            /// <summary>
            /// A failed save is caught and reported as an "ERROR" status that includes the
            /// exception message. This sets HasErrors instead of letting the exception leave the
            /// command.
            /// </summary>
            private void SaveConfiguration()
            {
                try
                {
                    ((MainWindowViewModel)this.ViewModel).ConfigurationService.Save();
                    ((MainWindowViewModel)this.ViewModel).SaveStatus = $"Configuration was last saved {DateTime.Now:MM-dd-yyyy hh:mm tt zzz}";
                }
                catch (Exception ex)
                {
                    ((MainWindowViewModel)this.ViewModel).SaveStatus = $"ERROR saving configuration {DateTime.Now:MM-dd-yyyy hh:mm tt zzz}: {ex.Message}";
                }
            }
        }
    }
}
