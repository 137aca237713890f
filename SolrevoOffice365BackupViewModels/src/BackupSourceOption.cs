/*
 * One backup-source card: fixed title, description and icon text, plus a selection flag that
 * raises a change notification when set. The constructor writes the backing field directly, so the
 * initial selection raises no notification.
 */
using Solrevo.Office365Backup.Views;

namespace Solrevo.Office365Backup.ViewModels
{
    public sealed class BackupSourceOption : ViewModelBase
    {
        private bool isSelected;

        public BackupSourceOption(
            string title,
            string description,
            string icon,
            bool isSelected)
        {
            Title = title;
            Description = description;
            Icon = icon;
            this.isSelected = isSelected;
        }

        public string Title { get; }
        public string Description { get; }
        public string Icon { get; }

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
