/*
 * A selectable card with a title, description, note and icon text. The text stays fixed after
 * construction, and only IsSelected changes. IsSelected raises a change notification on every set,
 * while the constructor sets the starting value without raising one.
 */
using Solrevo.Office365Backup.Views;

namespace Solrevo.Office365Backup.ViewModels
{
    public sealed class BackupTypeOption : ViewModelBase
    {
        private bool isSelected;

        public BackupTypeOption(
            string title,
            string description,
            string note,
            string icon,
            bool isSelected)
        {
            Title = title;
            Description = description;
            Note = note;
            Icon = icon;
            this.isSelected = isSelected;
        }

        public string Title { get; }
        public string Description { get; }
        public string Note { get; }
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
