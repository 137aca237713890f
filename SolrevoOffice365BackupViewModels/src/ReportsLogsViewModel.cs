/*
 * Backs the reports and activity-log screen with three bindable lists: metric cards, job history
 * rows and log entries. Each item carries its own pair of brushes for the coloured status.
 * Choosing a history row sends that row through UserHistoryListCommand to ShowJobHistory.
 */
using System;
using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using LocalOprations;
using MOCommunicator;
using Solrevo.Office365Backup.Models;
using Solrevo.Office365Backup.Views;

namespace Solrevo.Office365Backup.ViewModels;

public sealed class ReportsLogsViewModel : ViewModelBase
{
    public System.Windows.Input.ICommand? UserHistoryListCommand { get; set; }
    /// <summary>
    /// These shared brushes are built once through Brush and frozen, so every row can reuse the
    /// same instance.
    /// </summary>
    private static readonly SolidColorBrush Blue = Brush("#1F66D1");
    private static readonly SolidColorBrush Green = Brush("#16813A");
    private static readonly SolidColorBrush Red = Brush("#DC2626");
    private static readonly SolidColorBrush Orange = Brush("#D97706");
    private static readonly SolidColorBrush Purple = Brush("#6842D8");

    public ReportsLogsViewModel(
        Action showDashboard,
        Action showCreateBackupJob,
        Action showBackupJobs,
        Action showReportsLogs)
    {
        // The view must pass the clicked ReportHistoryItem as the command parameter, because the
        // generic command casts the parameter to that type.
        UserHistoryListCommand = new RelayCommand<ReportHistoryItem>(ShowJobHistory);

        // Metrics starts with a single card that uses the shared Green brush together with a pale
        // brush made for it.
        Metrics = new ObservableCollection<ReportMetric>
        {
           
            new("","", "","", Green, Brush("#E8F7EC"))
             
        };

        History = new ObservableCollection<ReportHistoryItem>
        {
            new(
                "Server-Weekly-Backup",
                "Completed",
                "06/28/2026 10:15 AM",
                "06/28/2026 10:42 AM",
                "12 Users | 248 GB | B2",
                "Forever",
                "Success",
                Brush("#E7F6EC"),
                Green
            )
        };

        Logs = new ObservableCollection<ActivityLogItem>
        {
            new(
                "Cloud connection verified successfully.",
                "06/15/2026 5:45 PM",
                "Configuration",
                Brush("#EAF2FF"),
                Blue
            )
        };
    }

    private void ShowJobHistory(ReportHistoryItem? selectedJob)
    {
        // A null parameter, for example when no row is bound, ends the call with nothing done.
        if (selectedJob == null)
            return;


        XmlJobStorageService xmlJobStorageService = new XmlJobStorageService();
        string jobId = selectedJob.JobName;
    }

    public string Version => "Version 2.1.0";
    public string Copyright => "© 2026 Solrevo Software";

    public ObservableCollection<ReportMetric> Metrics { get; }
    public ObservableCollection<ReportHistoryItem> History { get; }
    public ObservableCollection<ActivityLogItem> Logs { get; }

    /// <summary>
    /// The string is parsed by ColorConverter as a colour such as "#16813A". Freezing makes the
    /// brush immutable, so it can be shared across items and threads without change tracking.
    /// </summary>
    private static SolidColorBrush Brush(string color)
    {
        var brush = new SolidColorBrush(
            (Color)ColorConverter.ConvertFromString(color)
        );

        brush.Freeze();
        return brush;
    }
}
