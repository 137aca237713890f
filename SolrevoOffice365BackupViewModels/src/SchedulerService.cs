/*
 * Turns the ScheduleData built by the options step into the Task Scheduler trigger of its
 * schedule type, starting at StartDateTime and, when an expiry is set, ending at ExpireDateTime.
 */
using System;
using System.Linq;
using Microsoft.Win32.TaskScheduler;
using Solrevo.Office365Backup.ViewModels;

namespace Solrevo.Office365Backup.Services
{
    public sealed class SchedulerService
    {
        public Trigger CreateTrigger(ScheduleData data)
        {
            var days = data.SelectedWeekDays.Aggregate((DaysOfTheWeek)0, (all, d) => all | (DaysOfTheWeek)(1 << (int)d));

            Trigger trigger = data.ScheduleType switch
            {
                ScheduleType.Daily => new DailyTrigger((short)data.DaysInterval),
                ScheduleType.Weekly => new WeeklyTrigger(days, (short)data.WeeklyInterval),
                ScheduleType.Monthly => new MonthlyTrigger(data.MonthlyDay),
                _ => new TimeTrigger()
            };

            trigger.StartBoundary = data.StartDateTime;
            if (data.ExpireDateTime.HasValue)
                trigger.EndBoundary = data.ExpireDateTime.Value;

            return trigger;
        }
    }
}
