/*
 * A selectable week day for the weekly schedule. Its title must be an exact DayOfWeek name, or
 * BuildScheduleData drops it when it builds the schedule.
 */
using Solrevo.Office365Backup.Views;

namespace Solrevo.Office365Backup.ViewModels
{
    public sealed class ScheduleDayOption : ViewModelBase
    {
        private bool isSelected;

        public ScheduleDayOption(string title, bool isSelected)
        {
            Title = title;
            this.isSelected = isSelected;
        }

        public string Title { get; }

        public bool IsSelected
        {
            get => isSelected;
            set
            {
                isSelected = value;
                OnPropertyChanged(nameof(IsSelected));
            }
        }
    }
}
