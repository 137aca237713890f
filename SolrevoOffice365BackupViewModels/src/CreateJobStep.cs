/*
 * Holds one wizard step indicator whose current and completed flags are set from outside;
 * DisplayText is recomputed and re-announced whenever either flag changes.
 */
using Solrevo.Office365Backup.Views;

namespace Solrevo.Office365Backup.ViewModels
{
    public sealed class CreateJobStep : ViewModelBase
    {
        private bool isCurrent;
        private bool isCompleted;

        /// <summary>
        /// The constructor sets the field directly, so no change notification fires while the step
        /// list is being built.
        /// </summary>
        public CreateJobStep(int number, string title, bool isCurrent)
        {
            Number = number;
            Title = title;
            this.isCurrent = isCurrent;
        }

        public int Number { get; }

        public string Title { get; }

        public bool IsCurrent
        {
            get => isCurrent;
            set
            {
                isCurrent = value;
                OnPropertyChanged(nameof(IsCurrent));
                OnPropertyChanged(nameof(DisplayText));
            }
        }

        public bool IsCompleted
        {
            get => isCompleted;
            set
            {
                isCompleted = value;
                OnPropertyChanged(nameof(IsCompleted));
                OnPropertyChanged(nameof(DisplayText));
            }
        }

        public string DisplayText => IsCompleted ? "\uE73E" : Number.ToString();
    }
}
