/*
 * The destination step: the local folder the backup is written to. Setting BackupPath also sets
 * the shared job's DestinationPath, which the step-4 check and the back end read; a blank path
 * leaves it null.
 */
using System.Windows.Input;
using Microsoft.Win32;
using Solrevo.Office365Backup.Models;
using Solrevo.Office365Backup.Views;

namespace Solrevo.Office365Backup.ViewModels
{
    public sealed class DestinationStepViewModel : ViewModelBase
    {
        private string backupPath = "";

        public DestinationStepViewModel()
        {
            BrowseCommand = new RelayCommand(Browse);
        }

        public string BackupPath
        {
            get => backupPath;
            set
            {
                backupPath = value;
                CJobConfig.jobDetails.DestinationPath = string.IsNullOrWhiteSpace(value) ? null : value;
                OnPropertyChanged(nameof(BackupPath));
            }
        }

        public ICommand BrowseCommand { get; }

        /// <summary>
        /// A cancelled dialog leaves the path as it is.
        /// </summary>
        private void Browse()
        {
            var dialog = new OpenFolderDialog { Title = "Choose a backup destination" };
            if (dialog.ShowDialog() == true)
                BackupPath = dialog.FolderName;
        }
    }
}
