/*
 * A selectable titled option used for run modes and schedule patterns. The constructor writes the
 * backing field directly, so the initial state raises no change notification.
 */
using Solrevo.Office365Backup.Views;

namespace Solrevo.Office365Backup.ViewModels
{
    public sealed class ScheduleOption : ViewModelBase
    {
        private bool isSelected;

        public ScheduleOption(string title, bool isSelected)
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
