/*
 * A selectable output format. MapOutputFormat matches its title exactly, so the titles given in
 * BackupOptionsStepViewModel decide the OutputFormatType recorded in the draft.
 */
using Solrevo.Office365Backup.Views;

namespace Solrevo.Office365Backup.Models
{
    public sealed class OutputFormatOption : ViewModelBase
    {
        private bool isSelected;

        public OutputFormatOption(string title, bool isSelected)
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
