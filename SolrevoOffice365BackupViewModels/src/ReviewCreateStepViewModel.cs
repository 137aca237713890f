/*
 * Builds the read-only summary shown before a backup job is created. It turns a
 * CreateBackupJobDraft into label/value rows and icon tiles held in five collections. Refresh
 * rebuilds all of them from the draft and re-reads the destination path, so calling it again after
 * the draft changes updates the screen. The constructor calls it once. The collections are
 * refilled in place and never swapped, so bindings to these getter-only instances stay attached.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using Solrevo.Office365Backup.Models;
using Solrevo.Office365Backup.Views;

namespace Solrevo.Office365Backup.ViewModels;

public sealed class ReviewCreateStepViewModel : ViewModelBase
{
    /// <summary>
    /// The draft is kept by reference, so each Refresh reads its current values rather than a
    /// snapshot.
    /// </summary>
    private readonly CreateBackupJobDraft _draft;
    private string _backupDestinationPath;

    public ObservableCollection<ReviewDetailRow> JobDetails { get; } = new();
    public ObservableCollection<ReviewSummaryTile> DataTiles { get; } = new();
    public ObservableCollection<string> SamplePaths { get; } = new();
    public ObservableCollection<ReviewDetailRow> BackupOptions { get; } = new();
    public ObservableCollection<ReviewSummaryTile> StorageTiles { get; } = new();

    /// <summary>
    /// These options are fixed text and do not change with the draft or with Refresh.
    /// </summary>
    public ObservableCollection<string> FolderOptions { get; } = new()
    {
        "Create job folder automatically",
        "Include timestamp in backup folder",
        "Validate free space before job starts"
    };

    public ReviewCreateStepViewModel(CreateBackupJobDraft draft)
    {
        _draft = draft;
        // The field is set directly before Refresh runs. Refresh then assigns it again through the
        // property, which raises the change notification.
        _backupDestinationPath = draft.BackupDestinationPath;

        Refresh();
    }

    public string BackupDestinationPath
    {
        get => _backupDestinationPath;
        // Only Refresh changes the path. The notification is needed because, unlike the
        // collections, a string property gives bindings no other way to learn of a change.
        private set
        {
            _backupDestinationPath = value;
            OnPropertyChanged(nameof(BackupDestinationPath));
        }
    }

    public void Refresh()
    {
        Replace(JobDetails,
        [
            new ReviewDetailRow("Job Name:",""),
            new ReviewDetailRow("Account:","")
        ]);

        // Each tile holds a title, a value taken from the draft and an icon string, in that order.
        Replace(DataTiles,
        [
            new ReviewSummaryTile("Sources:",_draft.SelectedDataSummary,"\uE8A5"),
            new ReviewSummaryTile("Selected Users / Sites:",_draft.SelectedUsersOrSites,"\uE716"),
            new ReviewSummaryTile("Selected Folders:",_draft.SelectedFolderCount,"\uE8B7")
        ]);

        // The sample list matches the draft's SelectedPaths in order; an empty selection leaves
        // the list empty.
        Replace(SamplePaths, _draft.SelectedPaths);

        Replace(BackupOptions,
        [
            new ReviewDetailRow("Schedule:",_draft.Schedule),
            new ReviewDetailRow("Active Days:",_draft.ActiveDays),
            new ReviewDetailRow("Start Date:",_draft.StartDate),
            new ReviewDetailRow("End Date:",_draft.EndDate)
        ]);

        Replace(StorageTiles,
        [
            new ReviewSummaryTile("Available Space",_draft.AvailableSpace,"\uE9D2"),
            new ReviewSummaryTile("Estimated Backup Size",_draft.EstimatedBackupSize,"\uE9D9"),
            new ReviewSummaryTile("Storage Type",_draft.StorageType,"\uEDA2")
        ]);

        BackupDestinationPath = _draft.BackupDestinationPath;
    }

    /// <summary>
    /// Clearing and then adding items one by one raises a CollectionChanged event for each change
    /// while keeping the same collection instance.
    /// </summary>
    private static void Replace<T>(
        ObservableCollection<T> target,
        IEnumerable<T> items)
    {
        target.Clear();

        foreach (var item in items)
            target.Add(item);
    }
}

/// <summary>
/// Records give these rows value equality and immutable properties.
/// </summary>
public sealed record ReviewDetailRow(
    string Label,
    string Value);

public sealed record ReviewSummaryTile(
    string Title,
    string Value,
    string Icon);
