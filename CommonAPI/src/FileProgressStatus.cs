/*
 * The progress record written while a file, folder or item list is copied, and the counters a
 * folder copy keeps.
 */
using System;

namespace CommonAPI
{
    /// <summary>
    /// Built by InitProgressStatus and written to the progress store; after a folder's contacts it
    /// goes to the history with Status set to Stopped or Completed.
    /// </summary>
    public class FileProgressStatus
    {
        public string JobId { get; set; }
        public string UserId { get; set; }
        public string FileId { get; set; }
        public string FileName { get; set; }
        public string SourcePath { get; set; }
        public string DestinationPath { get; set; }
        public string Status { get; set; }
        public string Type { get; set; }
        public string Remark { get; set; }
        public string FileSize { get; set; }
        public string UploadedBytes { get; set; }
        public DateTime LastUpdated { get; set; }
        public int Total { get; set; }
        public int Migrated { get; set; }
        public int Failed { get; set; }
        public int Skipped { get; set; }
    }

    /// <summary>
    /// Total is the contact count after the Demo cap; each item then adds one to Migrated, Skipped
    /// or Failed, so a stop leaves the sum below Total.
    /// </summary>
    public class MigrationStats
    {
        public int Total { get; set; }
        public int Migrated { get; set; }
        public int Failed { get; set; }
        public int Skipped { get; set; }
    }
}
