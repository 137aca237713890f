/*
 * Holds the settings that BuildScheduleData hands to SchedulerService.CreateTrigger. Only the
 * fields for the chosen ScheduleType are filled, and SelectedWeekDays starts as an empty list.
 */
using System;
using System.Collections.Generic;

namespace Solrevo.Office365Backup.ViewModels
{
    public class ScheduleData
    {
        public DateTime StartDateTime { get; set; }
        public DateTime? ExpireDateTime { get; set; }

        public int DaysInterval { get; set; }
        public int WeeklyInterval { get; set; }
        public int MonthlyDay { get; set; }
        public ScheduleType ScheduleType { get; set; }

        public List<DayOfWeek> SelectedWeekDays { get; set; } = new List<DayOfWeek>();
    }
}
