/*
 * Drives the five-step wizard that builds one backup job: account choice, source and scope,
 * options, destination, then review and create. NextStep and BackOrCancel move CurrentStepNumber,
 * and its setter re-marks the step list. Step 2 has its own inner sequence, a backup-type popup
 * and then a data-selection panel, before the wizard advances. Credentials, the job name, an id
 * and cleared selections go into the shared CJobConfig.jobDetails, while RefreshDraft copies the
 * child step view models into Draft. CreateJob validates that draft, passes a clone to the host
 * callback and resets the wizard for another job.
 */
using System;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Input;
using Solrevo.Office365Backup.Models;
using Solrevo.Office365Backup.Views;
using CommonAPI;
using LocalOprations;
using MOCommunicator;

namespace Solrevo.Office365Backup.ViewModels
{
    public sealed class CreateBackupJobViewModel : ViewModelBase
    {
        /// <summary>
        /// Host-supplied navigation and job-registration callbacks; they are readonly, so this
        /// class only invokes them.
        /// </summary>
        private readonly Action showDashboard;
        private readonly Action showBackupJobs;
        private readonly Action<CreateBackupJobDraft> addCreatedJob;

        /// <summary>
        /// Set once a job has been handed to addCreatedJob; CreateJob refuses to add another while
        /// it is true.
        /// </summary>
        private bool isJobCreated = false;
        private string jobName;
        private bool isAccountPopupVisible;
        private bool isConnectionVerified;
        private bool isBackupTypePopupVisible;
        private bool isJobCreatedPopupVisible;
        private bool isSharePointDataSelectionVisible = false;
        private bool isMicrosoft365DataSelectionVisible = false;

        /// <summary>
        /// The three credential properties are bound to the account popup. Both VerifyCredentials and
        /// SaveAccount read them, and SaveAccount empties them after a successful save.
        /// </summary>
        public string TenantId
        {
            get => tenantId;
            set
            {
                tenantId = value;
                OnPropertyChanged(nameof(TenantId));
            }
        }

        public string ClientId
        {
            get => clientId;
            set
            {
                clientId = value;
                OnPropertyChanged(nameof(ClientId));
            }
        }

        public string ClientSecret
        {
            get => clientSecret;
            set
            {
                clientSecret = value;
                OnPropertyChanged(nameof(ClientSecret));
            }
        }

        private string tenantId;
        private string clientId;
        private string clientSecret;
        /// <summary>
        /// With these defaults, a user who makes no choice gets a selective backup of the
        /// "Microsoft 365" source.
        /// </summary>
        private string selectedBackupSource = "Microsoft 365";
        private string selectedBackupType = "Selective";
        /// <summary>
        /// Wizard steps are numbered 1 to 5. CreateJob sets 1 again after a job is created, so the
        /// next job starts at the first step.
        /// </summary>
        private int currentStepNumber = 1;

        public CreateBackupJobViewModel(Action showDashboard, Action showBackupJobs, Action<CreateBackupJobDraft> addCreatedJob)
        {
            this.showDashboard = showDashboard;
            this.showBackupJobs = showBackupJobs;
            this.addCreatedJob = addCreatedJob;

            BackOrCancelCommand = new RelayCommand(BackOrCancel);
            NextCommand = new RelayCommand(NextStep);
            // Opening the popup always clears the verified flag, so an earlier check does not
            // carry over to newly typed credentials.
            ShowAccountPopupCommand = new RelayCommand(() =>
            {
                IsConnectionVerified = false;
                IsAccountPopupVisible = true;
            });
            CloseAccountPopupCommand = new RelayCommand(() => IsAccountPopupVisible = false);
            VerifyCredentialsCommand = new RelayCommand(VerifyCredentials);
            SaveAccountCommand = new RelayCommand(SaveAccount);
            CloseBackupTypePopupCommand = new RelayCommand(() => IsBackupTypePopupVisible = false);
            CloseJobCreatedPopupCommand = new RelayCommand(() => IsJobCreatedPopupVisible = false);
            GoToBackupJobsCommand = new RelayCommand(() =>
            {
                IsJobCreatedPopupVisible = false;
                showBackupJobs();
            });
            SelectBackupTypeCommand = new RelayCommand<BackupTypeOption>(SelectBackupType);
            // Both selection panels receive the selective flag, and then only the panel matching
            // the chosen source is shown. Any source other than "SharePoint" shows the Microsoft
            // 365 panel. While a panel is visible, Next and Back at step 2 act on the panel rather
            // than on the step.
            ContinueBackupTypeCommand = new RelayCommand(() =>
            {
                IsBackupTypePopupVisible = false;
                var selective = SelectedBackupType == "Selective";
                if (SharePointDataSelection != null) SharePointDataSelection.IsSelectiveBackup = selective;
                if (Microsoft365DataSelection != null) Microsoft365DataSelection.IsSelectiveBackup = selective;
                if (SelectedBackupSource == "SharePoint")
                {
                    IsSharePointDataSelectionVisible = true;
                    IsMicrosoft365DataSelectionVisible = false;
                }
                else
                {
                    IsMicrosoft365DataSelectionVisible = true;
                    IsSharePointDataSelectionVisible = false;
                }
            });

            // Only step 1 starts as current, and RefreshSteps at the end of the constructor
            // recomputes every flag from CurrentStepNumber.
            Steps = new ObservableCollection<CreateJobStep>
            {
                new CreateJobStep(1, "Job & Account", true),
                new CreateJobStep(2, "Backup Selection", false),
                new CreateJobStep(3, "Backup Options", false),
                new CreateJobStep(4, "Destination", false),
                new CreateJobStep(5, "Review & Create", false)
            };

            Accounts = new ObservableCollection<TenantAccountOption>();
            try
            {
                // Saved credentials fill the account list, each labeled by its domain with zero
                // counts and the current time. Only the first pass sets the shared
                // SourceCredential, so it holds the credential of the first account, which is
                // marked selected. A failure while reading is caught and ignored, leaving whatever
                // accounts were added before it.
                var repo = new CredentialXmlRepository(EnumDomainRole.General);
                var credentials = repo.ReadAll();
                if (credentials != null && credentials.Count > 0)
                {
                    foreach (var cred in credentials)
                    {
                        if (CJobConfig.jobDetails == null)
                            CJobConfig.jobDetails = new Job();
                        if (Accounts.Count == 0)
                            CJobConfig.jobDetails.SourceCredential = new Credential
                            {
                                TenantId = cred.TenantId,
                                ClientId = cred.ClientId,
                                ClientSecret = cred.ClientSecret
                            };
                        Accounts.Add(new TenantAccountOption(
                            cred.Domain, "0", "0", "0", "0",
                            System.DateTime.Now.ToString("dd MMM yyyy hh:mm tt"), false));
                    }
                    Accounts[0].IsSelected = true;
                }
            }
            catch (Exception)
            {
            }

            BackupTypes = new ObservableCollection<BackupTypeOption>
            {
                new BackupTypeOption("Complete Backup", "Back up all available data from the selected source.", "Recommended for first-time or full backup.", "\uE958", false),
                new BackupTypeOption("Selective Backup", "Choose specific folders, files, sites, or items to back up.", "You will select the data in the next step.", "\uE8B7", true)
            };
            // The selection step reports the chosen source through this callback.
            // ContinueBackupTypeCommand and RefreshDraft later read that value from
            // SelectedBackupSource.
            BackupSelection = new BackupSelectionStepViewModel(source => SelectedBackupSource = source);
            SharePointDataSelection = new SharePointDataSelectionStepViewModel();
            Microsoft365DataSelection = new Microsoft365DataSelectionStepViewModel();
            BackupOptions = new BackupOptionsStepViewModel();
            Destination = new DestinationStepViewModel();
            // Draft is created once and reused for every job. ReviewCreate holds the same
            // instance, so refreshing it after RefreshDraft shows the current values.
            Draft = new CreateBackupJobDraft();
            ReviewCreate = new ReviewCreateStepViewModel(Draft);
            RefreshSteps();
        }

        public string JobName
        {
            get => jobName;
            set
            {
                jobName = value;
                OnPropertyChanged(nameof(JobName));
            }
        }

        public string Version => "Version 2.1.0";
        public string Copyright => "© 2026 Solrevo Software";

        /// <summary>
        /// The setter also raises notifications for both button captions, which are computed from
        /// the step, and then re-marks the step list.
        /// </summary>
        public int CurrentStepNumber
        {
            get => currentStepNumber;
            set
            {
                currentStepNumber = value;
                OnPropertyChanged(nameof(CurrentStepNumber));
                OnPropertyChanged(nameof(BackButtonText));
                OnPropertyChanged(nameof(NextButtonText));
                RefreshSteps();
            }
        }

        /// <summary>
        /// Step 1 shows Cancel because BackOrCancel leaves the wizard from there.
        /// </summary>
        public string BackButtonText => CurrentStepNumber == 1 ? "Cancel" : "Back";

        public string SelectedBackupSource
        {
            get => selectedBackupSource;
            set
            {
                selectedBackupSource = value;
                OnPropertyChanged(nameof(SelectedBackupSource));
            }
        }

        public string SelectedBackupType
        {
            get => selectedBackupType;
            set
            {
                selectedBackupType = value;
                OnPropertyChanged(nameof(SelectedBackupType));
            }
        }

        /// <summary>
        /// Step 5 shows Create because NextStep creates the job there instead of advancing.
        /// </summary>
        public string NextButtonText => CurrentStepNumber == 5 ? "Create" : "Next";

        /// <summary>
        /// Returns the message for the first failed check, or null when the job can be created;
        /// CreateJob treats any non-null value as a block. Example: with JobName "Mail" and an
        /// empty Destination.BackupPath it returns the destination message, and format selection is
        /// never checked.
        /// </summary>
        public string ValidationMessage
        {
            get
            {
                if (string.IsNullOrWhiteSpace(JobName))
                    return "Enter a job name before creating the backup job.";

                if (string.IsNullOrWhiteSpace(Destination.BackupPath))
                    return "Choose a backup destination path.";

                var hasOutputFormat = BackupOptions.MailboxFormats.Any(format => format.IsSelected)
                    || BackupOptions.FileFormats.Any(format => format.IsSelected);

                if (!hasOutputFormat)
                    return "Select at least one output format.";

                return null;
            }
        }

        public bool IsAccountPopupVisible
        {
            get => isAccountPopupVisible;
            set
            {
                isAccountPopupVisible = value;
                OnPropertyChanged(nameof(IsAccountPopupVisible));
            }
        }

        public bool IsConnectionVerified
        {
            get => isConnectionVerified;
            set
            {
                isConnectionVerified = value;
                OnPropertyChanged(nameof(IsConnectionVerified));
            }
        }

        public bool IsBackupTypePopupVisible
        {
            get => isBackupTypePopupVisible;
            set
            {
                isBackupTypePopupVisible = value;
                OnPropertyChanged(nameof(IsBackupTypePopupVisible));
            }
        }

        public bool IsJobCreatedPopupVisible
        {
            get => isJobCreatedPopupVisible;
            set
            {
                isJobCreatedPopupVisible = value;
                OnPropertyChanged(nameof(IsJobCreatedPopupVisible));
            }
        }

        public bool IsSharePointDataSelectionVisible
        {
            get => isSharePointDataSelectionVisible;
            set
            {
                isSharePointDataSelectionVisible = value;
                OnPropertyChanged(nameof(IsSharePointDataSelectionVisible));
            }
        }

        public bool IsMicrosoft365DataSelectionVisible
        {
            get => isMicrosoft365DataSelectionVisible;
            set
            {
                isMicrosoft365DataSelectionVisible = value;
                OnPropertyChanged(nameof(IsMicrosoft365DataSelectionVisible));
            }
        }


        public ObservableCollection<CreateJobStep> Steps { get; }

        public ObservableCollection<TenantAccountOption> Accounts { get; }

        public ObservableCollection<BackupTypeOption> BackupTypes { get; }

        public CreateBackupJobDraft Draft { get; }

        public BackupSelectionStepViewModel BackupSelection { get; }

        public SharePointDataSelectionStepViewModel SharePointDataSelection { get; }

        public Microsoft365DataSelectionStepViewModel Microsoft365DataSelection { get; }

        public BackupOptionsStepViewModel BackupOptions { get; }

        public DestinationStepViewModel Destination { get; }

        public ReviewCreateStepViewModel ReviewCreate { get; }

        public ICommand BackOrCancelCommand { get; }

        public ICommand NextCommand { get; }

        public ICommand ShowAccountPopupCommand { get; }

        public ICommand CloseAccountPopupCommand { get; }

        public ICommand VerifyCredentialsCommand { get; }

        public ICommand SaveAccountCommand { get; }

        public ICommand CloseBackupTypePopupCommand { get; }

        public ICommand SelectBackupTypeCommand { get; }

        public ICommand ContinueBackupTypeCommand { get; }

        public ICommand CloseJobCreatedPopupCommand { get; }

        public ICommand GoToBackupJobsCommand { get; }

        /// <summary>
        /// Next depends on the current state. Step 5 creates the job. Step 2 passes through the
        /// type popup and a data panel before advancing. Steps 1, 3 and 4 advance after their
        /// checks.
        /// </summary>
        private async void NextStep()
        {
            if (CurrentStepNumber == 5)
            {
                // Runs before CreateJob, whose RefreshDraft call then reads BackupOptions. A job
                // that fails validation is not saved, and one that could not be saved is not added.
                if (ValidationMessage == null && !BackupOptions.triger())
                    return;
                CreateJob();
                // CreateJob sets isJobCreated only when it handed the job to the host.
                if (!isJobCreated)
                    return;
                isJobCreated=false;
                IsJobCreatedPopupVisible = true;
                // After creation, the shared job's destination, its user and site lists and its
                // selection flags are cleared, so the next wizard run does not start with this
                // job's choices.
                CJobConfig.jobDetails.DestinationPath = null;
                CJobConfig.jobDetails.OneDriveUsersList = null;
                CJobConfig.jobDetails.MailBoxUsersList = null;
                CJobConfig.jobDetails.SitesList = null;
                CJobConfig.jobDetails.isOneDriveSelected = false;
                CJobConfig.jobDetails.isMailBoxSelected = false;
                CJobConfig.jobDetails.isSitesSelected = false;
                return;
            }

            // This is the second Next at step 2, with a data panel open. Initialization is awaited
            // again, the panels are hidden and the wizard moves to step 3.
            if (CurrentStepNumber == 2 && (IsSharePointDataSelectionVisible || IsMicrosoft365DataSelectionVisible))
            {
                await SharePointDataSelection.Initialize();
                IsSharePointDataSelectionVisible = false;
                IsMicrosoft365DataSelectionVisible = false;
                CurrentStepNumber = 3;
                return;
            }

            // The first Next at step 2 only prepares the selection models and opens the
            // backup-type popup; the step number stays at 2.
            if (CurrentStepNumber == 2)
            {
                Microsoft365DataSelection.intilization();
                await SharePointDataSelection.Initialize();
                IsBackupTypePopupVisible = true;
                return;
            }

            if (CurrentStepNumber < 5)
            {
                // Leaving step 1 shows a loading window while both selection models initialize on
                // a background task. This runs before the job-name check, so it happens even when
                // the name is blank.
                if (CurrentStepNumber == 1)
                {
                    var loading = new LoadingWindow();
                    loading.Show();
                    await System.Threading.Tasks.Task.Run(async () =>
                    {
                        await SharePointDataSelection.Initialize();
                        Microsoft365DataSelection.intilization();
                    });
                    loading.Close();
                }

                // The job-name check guards only steps 1, 3 and 4, because steps 2 and 5 return
                // earlier.
                if (JobName == null || JobName == "")
                {
                    MessageBox.Show("Enter Your Job Name", "Solrevo Backup Tool", MessageBoxButton.OK, MessageBoxImage.Warning);
                    return;
                }

                // Leaving step 4 rebuilds the draft and the review first. It then requires a
                // destination on the shared CJobConfig.jobDetails, not on Destination.BackupPath.
                if (CurrentStepNumber == 4)
                {
                    RefreshDraft();
                    ReviewCreate.Refresh();
                    if (CJobConfig.jobDetails.DestinationPath == null)
                    {
                        MessageBox.Show("Select Backup Path", "solrevo Backup Tool", MessageBoxButton.OK, MessageBoxImage.Warning);
                        return;
                    }
                }
                CurrentStepNumber++;

            }
        }
        /// <summary>
        /// Returns silently if any credential field is blank. A token result other than null marks
        /// the connection verified and shows a success message; otherwise the token error is
        /// shown. Exceptions, including those from the token request, are shown in full
        /// in a message box. Nothing is saved here.
        /// </summary>
        private void VerifyCredentials()
        {
            try
            {
                if (string.IsNullOrWhiteSpace(TenantId) ||
                    string.IsNullOrWhiteSpace(ClientId) ||
                    string.IsNullOrWhiteSpace(ClientSecret))
                {
                    return;
                }

                var repository = new CredentialXmlRepository(EnumDomainRole.General);
                var tokkenhandler = new TokkenHandler(
                    TenantId,
                    ClientId,
                    ClientSecret, new LogGenerator(EnumDomainRole.General));

                string outMessage = "";
                var token = tokkenhandler.GetToken(ref outMessage);
                if (token != null)
                {
                    IsConnectionVerified = true;
                    MessageBox.Show("You are Verified User");
                }
                else
                    MessageBox.Show(outMessage);

            }
            catch(Exception ex)
            {
                MessageBox.Show(ex.ToString());
            }
        }
        /// <summary>
        /// Requests a token and treats an empty outMessage, not a non-null token, as success. The
        /// credential goes into the shared job, and into the XML repository only when a domain is
        /// also resolved. The new list entry is labeled with TenantId and becomes the only selected
        /// account. The popup fields are then cleared and the popup closed. A token error is shown
        /// and leaves the popup open.
        /// </summary>
        private void SaveAccount()
        {
            try
            {
                if (string.IsNullOrWhiteSpace(TenantId) ||
                   string.IsNullOrWhiteSpace(ClientId) ||
                   string.IsNullOrWhiteSpace(ClientSecret))
                {
                    return;
                }

                var repository = new CredentialXmlRepository(EnumDomainRole.General);
                var tokkenhandler = new TokkenHandler(
                    TenantId,
                    ClientId,
                    ClientSecret,new LogGenerator(EnumDomainRole.General));
                string outMessage = "";
                var token = tokkenhandler.GetToken(ref outMessage);
                if (string.IsNullOrEmpty(outMessage))
                {
                    if (CJobConfig.jobDetails == null)
                        CJobConfig.jobDetails = new Job();
                    CJobConfig.jobDetails.SourceCredential = new Credential
                    {
                        TenantId = TenantId,
                        ClientId = ClientId,
                        ClientSecret = ClientSecret
                    };

                    // The domain lookup reuses outMessage. A lookup error therefore stops the
                    // repository write, but the account is still added to the list below.
                    string domain = new OtherOpearations().GetDomainName(token, ref outMessage);
                    if (string.IsNullOrEmpty(outMessage) && !string.IsNullOrEmpty(domain))
                    {
                        CJobConfig.jobDetails.SourceCredential.Domain = domain;
                        repository.Write(CJobConfig.jobDetails.SourceCredential);
                    }

                    if (Accounts != null)
                    {
                        foreach (var acc in Accounts)
                            acc.IsSelected = false;
                        Accounts.Add(new TenantAccountOption(
                            TenantId,
                            "0",
                            "0",
                            "0",
                            "0",
                            DateTime.Now.ToString("dd MMM yyyy hh:mm tt"),
                            true));
                    }
                    TenantId = string.Empty;
                    ClientId = string.Empty;
                    ClientSecret = string.Empty;

                    IsConnectionVerified = false;
                    IsAccountPopupVisible = false;
                }
                else
                    MessageBox.Show(outMessage);

            }
            catch(Exception ex)
            {
                MessageBox.Show(ex.ToString());
            }
        }

        /// <summary>
        /// Rebuilds the draft, then stops if a job was already added or ValidationMessage is
        /// non-null, raising a change so the view shows the reason. On success the host receives
        /// Draft.Clone() rather than the reused Draft. The wizard is then reset: step 1, panels and
        /// popups hidden, name emptied.
        /// </summary>
        private void CreateJob()
        {
            RefreshDraft();
            ReviewCreate.Refresh();

            if (isJobCreated || ValidationMessage != null)
            {
                OnPropertyChanged(nameof(ValidationMessage));
                return;
            }

            addCreatedJob(Draft.Clone());
            isJobCreated = true;
            IsJobCreatedPopupVisible = true;
            CurrentStepNumber = 1;
            IsSharePointDataSelectionVisible = false;
            IsMicrosoft365DataSelectionVisible = false;
            IsBackupTypePopupVisible = false;
            JobName = string.Empty;
        }

        /// <summary>
        /// At step 2 with a data panel open, Back only closes the panel and returns to the source
        /// choice. At step 1 it leaves for the dashboard. Otherwise it goes back one step.
        /// </summary>
        private void BackOrCancel()
        {
            if (CurrentStepNumber == 2 && (IsSharePointDataSelectionVisible || IsMicrosoft365DataSelectionVisible))
            {
                IsSharePointDataSelectionVisible = false;
                IsMicrosoft365DataSelectionVisible = false;
            }
            else if (CurrentStepNumber == 1)
            {
                showDashboard();
            }
            else
            {
                CurrentStepNumber--;
            }
        }

        /// <summary>
        /// Marks exactly the clicked instance as selected, compared by reference. A title starting
        /// with "Complete" (ordinal, case-sensitive) gives "Complete", and every other title gives
        /// "Selective". A null argument is ignored.
        /// </summary>
        private void SelectBackupType(BackupTypeOption backupType)
        {
            if (backupType == null)
                return;

            foreach (var option in BackupTypes)
            {
                option.IsSelected = ReferenceEquals(option, backupType);
            }

            SelectedBackupType = backupType.Title.StartsWith("Complete", StringComparison.Ordinal)
                ? "Complete"
                : "Selective";
        }

        /// <summary>
        /// Copies the wizard and child-step values into Draft, and writes the name and a fresh Guid
        /// to the shared job. It runs at step 4 and again in CreateJob, so the job id changes on
        /// each call and the last call wins.
        /// </summary>
        private void RefreshDraft()
        {
            Draft.JobName = JobName;
            CJobConfig.jobDetails.Name = jobName;
            Guid guid = Guid.NewGuid();
            CJobConfig.jobDetails.Id = guid.ToString();
            Draft.BackupSource = SelectedBackupSource;
            Draft.SourceType = SelectedBackupSource == "SharePoint"
                ? BackupSourceType.SharePointOnline
                : BackupSourceType.Microsoft365;
            Draft.BackupType = SelectedBackupType;
            Draft.BackupMode = SelectedBackupType == "Complete"
                ? BackupMode.Complete
                : BackupMode.Selective;
            Draft.BackupMethod = "Incremental";
            Draft.MethodType = BackupMethodType.Incremental;
            // Any pattern name other than Daily, Monthly or Yearly, including null, maps to
            // Weekly.
            Draft.SchedulePattern = BackupOptions.SelectedSchedulePattern switch
            {
                "Daily" => SchedulePatternType.Daily,
                "Monthly" => SchedulePatternType.Monthly,
                "Yearly" => SchedulePatternType.Yearly,
                _ => SchedulePatternType.Weekly
            };
            // Example: pattern "Daily" with selected run modes titled A and B gives "Daily / A /
            // B". With no run mode selected it gives "Daily / ".
            Draft.Schedule = BackupOptions.SelectedSchedulePattern + " / " +
                string.Join(" / ", BackupOptions.RunModes
                    .Where(option => option.IsSelected)
                    .Select(option => option.Title));
            Draft.RunWindow = BackupOptions.IsAllDay
                ? "All day"
                : $"{BackupOptions.StartTime} - {BackupOptions.EndTime}";
            // Each selected day's title is cut to its first three characters, so "Monday" becomes
            // "Mon". Every day title must therefore be at least three characters long.
            Draft.ActiveDays = string.Join(", ", BackupOptions.WeekDays
                .Where(day => day.IsSelected)
                .Select(day => day.Title.Substring(0, 3)));
            // Selected mailbox formats are listed before selected file formats, joined as in "EML
            // + ZIP".
            Draft.OutputFormat = string.Join(" + ", BackupOptions.MailboxFormats
                .Concat(BackupOptions.FileFormats)
                .Where(format => format.IsSelected)
                .Select(format => format.Title));
            // OutputFormats and SelectedPaths are cleared before they are refilled, because Draft
            // is reused across calls.
            Draft.OutputFormats.Clear();

            foreach (var format in BackupOptions.MailboxFormats.Concat(BackupOptions.FileFormats)
                .Where(format => format.IsSelected))
            {
                Draft.OutputFormats.Add(MapOutputFormat(format));
            }

            Draft.BackupDestinationPath = Destination.BackupPath;
            Draft.SelectedPaths.Clear();
            // The summary fields depend on the source. SharePoint records a fixed summary, the
            // selected site count and " items". Any other source records the selected user count
            // and the folder count; for example, 3 selected users gives "3 users".
            if (SelectedBackupSource == "SharePoint")
            {
                Draft.SelectedDataSummary = "SharePoint";
                Draft.SelectedUsersOrSites = $"{SharePointDataSelection.Sites.Count(site => site.IsSelected)} sites";
                Draft.SelectedFolderCount = " items";

                foreach (var path in SharePointDataSelection.SelectedPaths)
                    Draft.SelectedPaths.Add(path);
            }
            else
            {
                Draft.SelectedDataSummary = "Mailbox, OneDrive";
                Draft.SelectedUsersOrSites = $"{Microsoft365DataSelection.Users.Count(user => user.IsSelected)} users";
                Draft.SelectedFolderCount = Microsoft365DataSelection.SelectedFolderCount + " items";

                foreach (var path in Microsoft365DataSelection.SelectedPaths)
                    Draft.SelectedPaths.Add(path);
            }
        }

        /// <summary>
        /// Titles are matched exactly, and any title not listed maps to Pst.
        /// </summary>
        private static OutputFormatType MapOutputFormat(OutputFormatOption format)
        {
            return format.Title switch
            {
                "EML" => OutputFormatType.Eml,
                "MSG" => OutputFormatType.Msg,
                "PDF" => OutputFormatType.Pdf,
                "Original Files" => OutputFormatType.OriginalFiles,
                "ZIP" => OutputFormatType.Zip,
                _ => OutputFormatType.Pst
            };
        }

        /// <summary>
        /// Example: at step 3, steps 1 and 2 are completed, step 3 is current, and steps 4 and 5
        /// are neither.
        /// </summary>
        private void RefreshSteps()
        {
            foreach (var step in Steps)
            {
                step.IsCurrent = step.Number == CurrentStepNumber;
                step.IsCompleted = step.Number < CurrentStepNumber;
            }
        }
    }
}
