/*
 * Read-only rows of the selection summary and the reports screen. Each coloured row carries its
 * own pair of brushes in the order its callers pass them.
 */
using System.Windows.Media;

namespace Solrevo.Office365Backup.Models
{
    public sealed record SelectionSummaryRow(
        string Title,
        string Value,
        string Icon);

    public sealed record ReportMetric(
        string Title,
        string Value,
        string Detail,
        string Icon,
        Brush Foreground,
        Brush Background);

    public sealed record ReportHistoryItem(
        string JobName,
        string Status,
        string StartTime,
        string EndTime,
        string Details,
        string Retention,
        string Result,
        Brush Background,
        Brush Foreground);

    public sealed record ActivityLogItem(
        string Message,
        string Time,
        string Category,
        Brush Background,
        Brush Foreground);
}
