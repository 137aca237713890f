/*
 * The wizard's summary of one job, filled by RefreshDraft and read by the review step. The wizard
 * reuses one draft, so Clone gives the host a copy with lists of its own.
 */
using System.Collections.Generic;

namespace Solrevo.Office365Backup.Models
{
    /// <summary>
    /// Every string property starts empty rather than null, so a review bound to an untouched draft
    /// shows blanks. Each enum property starts at its first member until it is set, for example
    /// SourceType as Microsoft365 and SchedulePattern as Daily.
    /// </summary>
    public sealed class CreateBackupJobDraft
    {
        public string JobName { get; set; } = "";
        public string BackupSource { get; set; } = "";
        public BackupSourceType SourceType { get; set; }
        public string BackupType { get; set; } = "";
        public BackupMode BackupMode { get; set; }
        public string BackupMethod { get; set; } = "";
        public BackupMethodType MethodType { get; set; }
        public SchedulePatternType SchedulePattern { get; set; }
        public string Schedule { get; set; } = "";
        public string RunWindow { get; set; } = "";
        public string ActiveDays { get; set; } = "";
        public string StartDate { get; set; } = "";
        public string EndDate { get; set; } = "";
        public string OutputFormat { get; set; } = "";
        /// <summary>
        /// Outside code can change this list's entries but cannot replace the list, because the
        /// setter is private. Within the class only Clone assigns it, and SelectedPaths works the
        /// same way.
        /// </summary>
        public List<OutputFormatType> OutputFormats { get; private set; } = new();
        public string BackupDestinationPath { get; set; } = "";
        public string SelectedDataSummary { get; set; } = "";
        public string SelectedUsersOrSites { get; set; } = "";
        public string SelectedFolderCount { get; set; } = "";
        public List<string> SelectedPaths { get; private set; } = new();
        public string AvailableSpace { get; set; } = "";
        public string EstimatedBackupSize { get; set; } = "";
        public string StorageType { get; set; } = "";

        public CreateBackupJobDraft Clone()
        {
            // MemberwiseClone copies each field shallowly, so the copy would still point at this
            // draft's two lists; strings and enum values are safe to share. The next two lines
            // give the copy lists of its own, so adding a path to the reused draft later leaves
            // the copy's SelectedPaths unchanged.
            var copy = (CreateBackupJobDraft)MemberwiseClone();
            copy.OutputFormats = new List<OutputFormatType>(OutputFormats);
            copy.SelectedPaths = new List<string>(SelectedPaths);
            return copy;
        }
    }

    public enum BackupSourceType { Microsoft365, SharePointOnline }

    public enum BackupMode { Complete, Selective }

    public enum BackupMethodType { Incremental }

    public enum SchedulePatternType { Daily, Weekly, Monthly, Yearly }

    public enum OutputFormatType { Pst, Eml, Msg, Pdf, OriginalFiles, Zip }
}
