/*
 * The kinds of schedule that GetScheduleType produces and SchedulerService.CreateTrigger turns
 * into a task trigger.
 */
namespace Solrevo.Office365Backup.ViewModels
{
    public enum ScheduleType
    {
        OneTime,
        Daily,
        Weekly,
        Monthly
    }
}
