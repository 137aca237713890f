/*
 * One tenant account card: its label, the counts shown on it, when it was last verified, and a
 * selection flag that raises a change notification when set. The constructor writes the backing
 * field directly, so the initial selection raises no notification.
 */
using Solrevo.Office365Backup.Views;

namespace Solrevo.Office365Backup.Models
{
    public sealed class TenantAccountOption : ViewModelBase
    {
        private bool isSelected;

        public TenantAccountOption(
            string name,
            string mailboxes,
            string oneDrives,
            string sites,
            string groups,
            string lastVerified,
            bool isSelected)
        {
            Name = name;
            Mailboxes = mailboxes;
            OneDrives = oneDrives;
            Sites = sites;
            Groups = groups;
            LastVerified = lastVerified;
            this.isSelected = isSelected;
        }

        public string Name { get; }
        public string Mailboxes { get; }
        public string OneDrives { get; }
        public string Sites { get; }
        public string Groups { get; }
        public string LastVerified { get; }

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
