/*
 * Turns the user's run-mode, schedule and output-format choices into a saved backup job plus a
 * Windows scheduled task. The option collections act as radio groups: each Select* handler marks
 * exactly one item, and read-only properties such as SelectedRunMode and IsWeeklySchedule are
 * derived from those flags, so each handler must raise change notifications for them.
 * SaveBackupJob then calls BuildScheduleData, turns the result into a library Trigger through
 * SchedulerService, and passes it to CreateJob. CreateJob saves the shared job, its credentials
 * and its selected items, then either registers and starts a task at once or registers a task with
 * the trigger.
 */
using CommonAPI;
using LicenseApi;
using LocalOprations;
using Microsoft.Win32.TaskScheduler;
using MOCommunicator;
using Solrevo.Office365Backup.Models;
using Solrevo.Office365Backup.Services;
using Solrevo.Office365Backup.Views;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Data;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using Trigger = Microsoft.Win32.TaskScheduler.Trigger;


namespace Solrevo.Office365Backup.ViewModels
{
    public sealed class BackupOptionsStepViewModel : ViewModelBase
    {
        /// <summary>
        /// Exactly one pattern is expected to be selected. Titles are compared as plain strings by
        /// the Is*Schedule properties and GetScheduleType, so changing a title here changes which
        /// ScheduleType is produced.
        /// </summary>
        public ObservableCollection<ScheduleOption> SchedulePatterns { get; } = new()
        {
            new ScheduleOption("One-Time", true),
            new ScheduleOption("Daily", false),
            new ScheduleOption("Weekly", false),
            new ScheduleOption("Monthly", false)
        };

        public ObservableCollection<ScheduleOption> RunModes { get; } = new()
        {
            new ScheduleOption("Immediate", true),
            new ScheduleOption("Schedule", false)
        };

        /// <summary>
        /// Titles must match DayOfWeek names exactly, because BuildScheduleData parses them with
        /// Enum.TryParse. Monday to Wednesday start selected.
        /// </summary>
        public ObservableCollection<ScheduleDayOption> WeekDays { get; } = new()
        {
            new ScheduleDayOption("Sunday", false),
            new ScheduleDayOption("Monday", true),
            new ScheduleDayOption("Tuesday", true),
            new ScheduleDayOption("Wednesday", true),
            new ScheduleDayOption("Thursday", false),
            new ScheduleDayOption("Friday", false),
            new ScheduleDayOption("Saturday", false)
        };

        public ObservableCollection<OutputFormatOption> MailboxFormats { get; } = new()
        {
            new OutputFormatOption("PST", true),
            new OutputFormatOption("EML", false),
            new OutputFormatOption("MSG", false),
            new OutputFormatOption("PDF", false)
        };

        public ObservableCollection<OutputFormatOption> FileFormats { get; } = new()
        {
            new OutputFormatOption("Original Files", true),
            new OutputFormatOption("ZIP", false)
        };

        /// <summary>
        /// Converts the ScheduleData built from this step into the Trigger attached to the
        /// scheduled task.
        /// </summary>
        private readonly SchedulerService _schedulerService = new();

        public BackupOptionsStepViewModel()
        {
            // Each command receives the clicked option as its parameter. Both format commands
            // share SelectFormat, and the lambda supplies the collection to clear.
            SelectSchedulePatternCommand = new RelayCommand<ScheduleOption>(SelectSchedulePattern);
            SelectRunModeCommand = new RelayCommand<ScheduleOption>(SelectRunMode);
            SelectMailboxFormatCommand = new RelayCommand<OutputFormatOption>(x => SelectFormat(MailboxFormats, x));
            SelectFileFormatCommand = new RelayCommand<OutputFormatOption>(x => SelectFormat(FileFormats, x));
        }

        /// <summary>
        /// When no pattern is selected, this falls back to "One-Time", which GetScheduleType maps
        /// to ScheduleType.OneTime.
        /// </summary>
        public string SelectedSchedulePattern =>
            SchedulePatterns.FirstOrDefault(x => x.IsSelected)?.Title ?? "One-Time";

        public string SelectedRunMode =>
            RunModes.FirstOrDefault(x => x.IsSelected)?.Title ?? "Immediate";

        /// <summary>
        /// CreateJob reads this to choose between starting a task at once and registering a
        /// scheduled one.
        /// </summary>
        public bool IsImmediateMode => SelectedRunMode == "Immediate";
        public bool IsScheduleMode => SelectedRunMode == "Schedule";
        public bool IsSchedulerVisible => IsScheduleMode;

        public bool IsOneTimeSchedule => SelectedSchedulePattern == "One-Time";
        public bool IsDailySchedule => SelectedSchedulePattern == "Daily";
        public bool IsWeeklySchedule => SelectedSchedulePattern == "Weekly";
        public bool IsMonthlySchedule => SelectedSchedulePattern == "Monthly";

        private DateTime startDate = DateTime.Today;
        public DateTime StartDate
        {
            get => startDate;
            set
            {
                startDate = value;
                OnPropertyChanged(nameof(StartDate));
            }
        }

        private DateTime? endDate;
        public DateTime? EndDate
        {
            get => endDate;
            set
            {
                endDate = value;
                OnPropertyChanged(nameof(EndDate));
            }
        }

        private TimeSpan startTime = new TimeSpan(1, 0, 0);
        public TimeSpan StartTime
        {
            get => startTime;
            set
            {
                startTime = value;
                OnPropertyChanged(nameof(StartTime));
            }
        }

        /// <summary>
        /// Text form of StartTime for the view. With the default StartTime of 1:00, the getter
        /// returns "01:00 AM" in the same invariant form that the setter parses.
        /// </summary>
        public string SelectedStartTimeText
        {
            get => DateTime.Today.Add(startTime).ToString("hh:mm tt", CultureInfo.InvariantCulture);
            set
            {
                // Only the exact "hh:mm tt" form is accepted. For example, "02:30 PM" sets
                // startTime to 14:30, while "2:30" or "14:30" fails and leaves startTime
                // unchanged.
                if (DateTime.TryParseExact(
                      value,
                      "hh:mm tt",
                      CultureInfo.InvariantCulture,
                      DateTimeStyles.None,
                      out var parsedTime))
                {
                    startTime = parsedTime.TimeOfDay;
                    OnPropertyChanged(nameof(StartTime));
                }

                // This is raised even when parsing fails, so a bound control rereads the getter
                // and shows the last valid time again.
                OnPropertyChanged(nameof(SelectedStartTimeText));
            }
        }

        private TimeSpan endTime = new TimeSpan(17, 0, 0);
        public TimeSpan EndTime
        {
            get => endTime;
            set
            {
                endTime = value;
                OnPropertyChanged(nameof(EndTime));
            }
        }

        private bool isAllDay;
        public bool IsAllDay
        {
            get => isAllDay;
            set
            {
                isAllDay = value;
                OnPropertyChanged(nameof(IsAllDay));
            }
        }

        private bool hasNoEndDate = true;
        public bool HasNoEndDate
        {
            get => hasNoEndDate;
            set
            {
                hasNoEndDate = value;

                // Turning the flag on clears EndDate. Turning it off replaces any earlier EndDate
                // with one month from today. EndDate becomes the expiry in BuildScheduleData.
                if (hasNoEndDate)
                    EndDate = null;
                else
                    EndDate = DateTime.Today.AddMonths(1);

                OnPropertyChanged(nameof(EndDate));
            }
        }

        /// <summary>
        /// Takes CJobConfig.jobDetails when the view model is built. This job is what CreateJob
        /// saves and what gives the task name and its command-line argument.
        /// </summary>
        private CommonAPI.Job m_objMainJob = CJobConfig.jobDetails;

        private string repeatEveryDays = "1";
        public string RepeatEveryDays
        {
            get => repeatEveryDays;
            set
            {
                repeatEveryDays = value;
                OnPropertyChanged(nameof(RepeatEveryDays));
            }
        }

        private string monthlyDay = "1";
        public string MonthlyDay
        {
            get => monthlyDay;
            set
            {
                monthlyDay = value;
                OnPropertyChanged(nameof(MonthlyDay));
            }
        }

        public ICommand SelectSchedulePatternCommand { get; }
        public ICommand SelectRunModeCommand { get; }
        public ICommand SelectMailboxFormatCommand { get; }
        public ICommand SelectFileFormatCommand { get; }

        private void SelectSchedulePattern(ScheduleOption? selectedPattern)
        {
            if (selectedPattern == null)
                return;

            // Matching by reference keeps exactly one pattern selected. The derived Is*Schedule
            // properties only update after RefreshScheduleProperties runs.
            foreach (var pattern in SchedulePatterns)
                pattern.IsSelected = ReferenceEquals(pattern, selectedPattern);

            RefreshScheduleProperties();
        }

        private void SelectRunMode(ScheduleOption? selectedMode)
        {
            if (selectedMode == null)
                return;

            foreach (var mode in RunModes)
                mode.IsSelected = ReferenceEquals(mode, selectedMode);

            // The mode flags are computed from the options, so the view only sees the change
            // through these notifications.
            OnPropertyChanged(nameof(SelectedRunMode));
            OnPropertyChanged(nameof(IsImmediateMode));
            OnPropertyChanged(nameof(IsScheduleMode));
            OnPropertyChanged(nameof(IsSchedulerVisible));
        }

        /// <summary>
        /// Clears every option in the given collection except the clicked one. A null parameter
        /// leaves the selection as it is. No view-model properties depend on the formats, so no
        /// notification is raised here.
        /// </summary>
        private static void SelectFormat(
            IEnumerable<OutputFormatOption> formats,
            OutputFormatOption? selectedFormat)
        {
            if (selectedFormat == null)
                return;

            foreach (var format in formats)
                format.IsSelected = ReferenceEquals(format, selectedFormat);
        }

        private void RefreshScheduleProperties()
        {
            OnPropertyChanged(nameof(SelectedSchedulePattern));
            OnPropertyChanged(nameof(IsOneTimeSchedule));
            OnPropertyChanged(nameof(IsDailySchedule));
            OnPropertyChanged(nameof(IsWeeklySchedule));
            OnPropertyChanged(nameof(IsMonthlySchedule));
        }

        /// <summary>
        /// Joins the date part of StartDate with StartTime. For example, StartTime 01:00 gives
        /// 01:00 on the chosen day. A RepeatEveryDays that is not an integer, such as "abc",
        /// becomes 1, while "3" stays 3 and "0" parses and passes through as 0.
        /// </summary>
        private ScheduleData BuildScheduleData()
        {
            var data = new ScheduleData
            {
                StartDateTime = StartDate.Date + StartTime,
                ExpireDateTime = EndDate,
                DaysInterval = int.TryParse(RepeatEveryDays, out int d) ? d : 1,
                WeeklyInterval = 1,
                ScheduleType = GetScheduleType()
            };

            if (data.ScheduleType == ScheduleType.Weekly)
            {
                // Only weekly schedules collect days. A title that fails to parse as DayOfWeek is
                // skipped without notice.
                foreach (var day in WeekDays.Where(w => w.IsSelected))
                {
                    if (Enum.TryParse<DayOfWeek>(day.Title, out var dayEnum))
                        data.SelectedWeekDays.Add(dayEnum);
                }
            }

            if (data.ScheduleType == ScheduleType.Monthly)
            {
                // For monthly schedules, "15" gives day 15 and any text that is not an integer
                // gives 1. MonthlyDay keeps its default of 0 for the other types.
                data.MonthlyDay = int.TryParse(MonthlyDay, out int m) ? m : 1;
            }

            return data;
        }

        /// <summary>
        /// Maps the selected title to a ScheduleType. "One-Time" and any unknown title both map to
        /// OneTime.
        /// </summary>
        private ScheduleType GetScheduleType()
        {
            return SelectedSchedulePattern switch
            {
                "Daily" => ScheduleType.Daily,
                "Weekly" => ScheduleType.Weekly,
                "Monthly" => ScheduleType.Monthly,
                _ => ScheduleType.OneTime
            };
        }

        /// <summary>
        /// Save and create job
        /// </summary>

        public bool triger()
        {
            return SaveBackupJob();
        }
        /// <summary>
        /// The schedule is always built and converted, even in immediate mode, where CreateJob
        /// returns before it uses the trigger. Returns false, after telling the user, when the
        /// trigger cannot be built or the job cannot be saved.
        /// </summary>
        public bool SaveBackupJob()
        {
            var scheduleData = BuildScheduleData();

            // Creates Microsoft Trigger class. A monthly day the library refuses, such as "0",
            // throws here.
            Trigger jobtrigger;
            try
            {
                jobtrigger = _schedulerService.CreateTrigger(scheduleData);
            }
            catch (Exception ex)
            {
                System.Windows.MessageBox.Show(ex.Message);
                return false;
            }

            // A null maxTime means no ExecutionTimeLimit is set on the scheduled task.
            return CreateJob(jobtrigger, null);
        }

        /// <summary>
        /// Steps run in a fixed order: save the job, save its credentials keyed by the job Id,
        /// write the selected items under the same Id, and only then register a task. The task
        /// passes the job Id to the backend executable, so the stored data must exist before the
        /// task runs. Returns false when saving fails; a task that cannot be registered or run is
        /// reported but leaves the saved job in place, so it returns true.
        /// </summary>
        private bool CreateJob(
            Trigger jobTrigger,
            TimeSpan? maxTime)
        {
            try
            {


                XmlJobStorageService m_objXmlJobStorageService = new XmlJobStorageService();

                m_objXmlJobStorageService.SaveJob(m_objMainJob);

                // Save credentials

                var m_objXmlJobCredentialStorageService = new XmlJobCredentialStorageService();
                m_objXmlJobCredentialStorageService.SaveCredentials(m_objMainJob.Id, CJobConfig.jobDetails.SourceCredential);

                var lstUsersList = new List<CommonAPI.Items>();
                try
                {
                    // The selection filter runs before the category flag is checked. When
                    // isOneDriveSelected is false, nothing is added. A null list makes Where
                    // throw, which skips only this category, and the others are still gathered.
                    var lstOfOneDriveUserList = m_objMainJob.OneDriveUsersList.Where(p => p.isSelected == true).ToList();

                    if (m_objMainJob.isOneDriveSelected)
                        for (int m_i = 0; m_i < lstOfOneDriveUserList.Count; m_i++)
                        {
                            try
                            {
                                // Writes the source type onto the job's own item objects, so the
                                // Type change stays on the shared job as well as in the written
                                // list.
                                lstOfOneDriveUserList[m_i].Type = CommonAPI.TypeEnum.OneDrive.ToString();
                                lstUsersList.Add(lstOfOneDriveUserList[m_i]);
                            }
                            catch (Exception)
                            {
                            }
                        }
                }
                catch (Exception)
                {
                }

                try
                {
                    var lstOfMailBoxUserList = m_objMainJob.MailBoxUsersList.Where(p => p.isSelected == true).ToList();

                    if (m_objMainJob.isMailBoxSelected)
                        for (int m_i = 0; m_i < lstOfMailBoxUserList.Count; m_i++)
                        {
                            try
                            {
                                lstOfMailBoxUserList[m_i].Type = CommonAPI.TypeEnum.Exchange.ToString();
                                lstUsersList.Add(lstOfMailBoxUserList[m_i]);
                            }
                            catch (Exception)
                            {
                            }
                        }
                }
                catch (Exception)
                {
                }

                try
                {
                    var lstOfSitesList = m_objMainJob.SitesList.Where(p => p.isSelected == true).ToList();

                    if (m_objMainJob.isSitesSelected)
                        for (int m_i = 0; m_i < lstOfSitesList.Count; m_i++)
                        {
                            try
                            {
                                lstOfSitesList[m_i].Type = CommonAPI.TypeEnum.SharePoint.ToString();
                                lstUsersList.Add(lstOfSitesList[m_i]);
                            }
                            catch (Exception)
                            {
                            }
                        }
                }
                catch (Exception)
                {
                }

                XmlUserMappingService xmMappingService = new XmlUserMappingService();
                // The combined OneDrive, mailbox and site items are stored under the job Id. An
                // empty selection writes an empty list.
                xmMappingService.Write(m_objMainJob.Id, lstUsersList);

                CommonAPI.JobsOverviewOperations objJobsOverviewOperations = new CommonAPI.JobsOverviewOperations();
                objJobsOverviewOperations.SaveIntValue(1);

                // Immediate mode registers a task with no triggers and starts it once. The task
                // created for scheduled mode is not registered on this path.
                if (IsImmediateMode)
                {
                    try
                    {

                        using (TaskService ts = new TaskService())
                        {
                            TaskDefinition td = ts.NewTask();

                            // The description holds only the job Id, while the scheduled path uses
                            // fixed text.
                            td.RegistrationInfo.Description = m_objMainJob.Id + "";

                            td.Principal.RunLevel = TaskRunLevel.Highest;

                            string executablePath = CommonAPI.PathHelper.GetBackendExePath();

                            td.Actions.Add(new ExecAction(executablePath, m_objMainJob.Id, null));

                            // The name is a fixed prefix plus the job Id, unlike the scheduled
                            // path, which uses the bare Id. So both tasks can exist for one job.
                            string m_strImmediateTask = "Solrevo_Backup_Job_" + m_objMainJob.Id;
                            // CreateOrUpdate replaces any earlier immediate task for the same job.
                            // InteractiveToken runs it in the signed-in user's session.
                            Microsoft.Win32.TaskScheduler.Task task = ts.RootFolder.RegisterTaskDefinition(
                                 m_strImmediateTask,
                                 td,
                                 TaskCreation.CreateOrUpdate,
                                 null,
                                 null,
                                 TaskLogonType.InteractiveToken);

                            // The task has no trigger, so this call is what starts the backend
                            // process.
                            task.Run();
                        }
                        System.Windows.MessageBox.Show("Backup will run immediately.");

                    }
                    catch (Exception ex)
                    {
                        System.Windows.MessageBox.Show(ex.Message);
                    }
                    // Returning here skips CreateJobTaskInTaskSchedular.
                    return true;
                }

                CreateJobTaskInTaskSchedular(jobTrigger, maxTime);
                return true;
            }
            catch (Exception ex)
            {
                System.Windows.MessageBox.Show(ex.Message);
                return false;
            }
        }


        /// <summary>
        /// Registers a task that runs the backend executable with the job Id as its
        /// argument. The task is named by the job Id, so a second save for the same job targets the
        /// same task name.
        /// </summary>
        private void CreateJobTaskInTaskSchedular(
                Trigger? jobTrigger,
                TimeSpan? maxTime
                )
        {
            try
            {
                using (TaskService ts = new TaskService())
                {
                    TaskDefinition td = ts.NewTask();
                    td.RegistrationInfo.Description = "Solrevo Backup Job";
                    if (jobTrigger == null)
                        td.Triggers.Add(new DailyTrigger { StartBoundary = DateTime.Today + TimeSpan.FromHours(9) });
                    // Determine the path to the backend executable
                    string executablePath = CommonAPI.PathHelper.GetBackendExePath();

                    td.Actions.Add(new ExecAction(executablePath, m_objMainJob.Id, null));

                    // The backend process runs at high priority, and the task itself runs with the
                    // highest privileges.
                    td.Settings.Priority = ProcessPriorityClass.High;

                    td.Principal.RunLevel = TaskRunLevel.Highest;


                    // Both settings are false, so the task may start on battery power and keeps
                    // running when the machine switches to battery.
                    td.Settings.StopIfGoingOnBatteries = false;
                    td.Settings.DisallowStartIfOnBatteries = false;
                    // A time limit is set only when one is given, and SaveBackupJob always passes
                    // null.
                    if (maxTime.HasValue)
                    {
                        td.Settings.ExecutionTimeLimit = maxTime.Value;
                    }

                    // When a trigger is given, it is the task's only trigger; the daily 9 AM trigger
                    // above stands in only when none is given.
                    if (jobTrigger != null)
                        td.Triggers.Add(jobTrigger);

                    ts.RootFolder.RegisterTaskDefinition(m_objMainJob.Id, td);
                }
            }
            catch (Exception ex)
            {
                System.Windows.MessageBox.Show(ex.Message);
            }
        }

    }
}
