/*
 * Lets the user pick the tenant's users for a Microsoft 365 backup and keeps the shared job's
 * OneDriveUsersList and MailBoxUsersList, and their flags, in step with what is ticked, as the
 * SharePoint step does for sites. intilization loads the users once through
 * OtherOpearations.GetUsers, with a token built from the job's source credential.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows.Input;
using CommonAPI;
using MOCommunicator;
using Solrevo.Office365Backup.Models;
using Solrevo.Office365Backup.Views;

namespace Solrevo.Office365Backup.ViewModels
{
    public sealed class Microsoft365DataSelectionStepViewModel : ViewModelBase
    {
        private bool isSelectiveBackup = true;
        private ObservableCollection<Microsoft365UserOption> users = new();

        public Microsoft365DataSelectionStepViewModel()
        {
            SelectUserCommand = new RelayCommand<Microsoft365UserOption>(SelectUser);
        }

        public bool IsSelectiveBackup { get => isSelectiveBackup; set { isSelectiveBackup = value; OnPropertyChanged(nameof(IsSelectiveBackup)); } }

        /// <summary>
        /// Replaced whole when loaded, so a load on a background thread reaches bindings through
        /// the property notice.
        /// </summary>
        public ObservableCollection<Microsoft365UserOption> Users { get => users; private set { users = value; OnPropertyChanged(nameof(Users)); } }

        public ICommand SelectUserCommand { get; }

        /// <summary>
        /// The OneDrive and mailbox entries the job carries: two for each ticked user.
        /// </summary>
        public int SelectedFolderCount =>
            (CJobConfig.jobDetails.OneDriveUsersList?.Count ?? 0) + (CJobConfig.jobDetails.MailBoxUsersList?.Count ?? 0);

        public IEnumerable<string> SelectedPaths =>
            Users.Where(u => u.IsSelected).Select(u => u.Name + " > Mailbox, OneDrive");

        /// <summary>
        /// Fetches the users only while Users is empty, so a failed load is tried again on the
        /// next call. Once loaded, the ticks are re-read from the job, which is cleared after each
        /// job is created.
        /// </summary>
        public void intilization()
        {
            var job = CJobConfig.jobDetails;
            if (Users.Count > 0)
            {
                foreach (var user in Users)
                    user.IsSelected = job.OneDriveUsersList?.Any(x => x.Id == user.Id) == true;
                return;
            }

            try
            {
                var error = "";
                var token = new TokkenHandler(
                    job.SourceCredential.TenantId,
                    job.SourceCredential.ClientId,
                    job.SourceCredential.ClientSecret,
                    null).GetToken(ref error);
                if (!string.IsNullOrEmpty(error))
                    return;

                var graphUsers = new OtherOpearations().GetUsers(token, ref error);
                if (string.IsNullOrEmpty(error) && graphUsers != null)
                    Users = new ObservableCollection<Microsoft365UserOption>(
                        graphUsers.Select(u => new Microsoft365UserOption(u.id, u.displayName, u.mail)));
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Each call flips IsSelected. A ticked user is one entry (Id is the user's id) in both
        /// lists; an unticked user is in neither. Each flag is on while its list has entries.
        /// </summary>
        private void SelectUser(Microsoft365UserOption? user)
        {
            if (user == null)
                return;

            user.IsSelected = !user.IsSelected;

            var job = CJobConfig.jobDetails;
            job.OneDriveUsersList = Update(job.OneDriveUsersList, user);
            job.MailBoxUsersList = Update(job.MailBoxUsersList, user);
            job.isOneDriveSelected = job.OneDriveUsersList.Count > 0;
            job.isMailBoxSelected = job.MailBoxUsersList.Count > 0;

            OnPropertyChanged(nameof(SelectedFolderCount));
            OnPropertyChanged(nameof(SelectedPaths));
        }

        private static List<Items> Update(List<Items>? list, Microsoft365UserOption user)
        {
            list ??= new List<Items>();
            list.RemoveAll(x => x.Id == user.Id);
            if (user.IsSelected)
                list.Add(new Items { Id = user.Id, Name = user.Name, isSelected = true });
            return list;
        }
    }

    /// <summary>
    /// One tenant user that can be ticked for backup.
    /// </summary>
    public sealed class Microsoft365UserOption : ViewModelBase
    {
        private bool isSelected;

        public Microsoft365UserOption(string id, string name, string mail)
        {
            Id = id;
            Name = name;
            Mail = mail;
        }

        public string Id { get; }
        public string Name { get; }
        public string Mail { get; }

        public bool IsSelected
        {
            get => isSelected;
            set
            {
                isSelected = value;
                OnPropertyChanged(nameof(IsSelected));
            }
        }
    }
}
