/*
 * One SharePoint site card. IsSelected is the tick that puts the site in the job, and IsActive
 * marks the site shown as current; both raise change notifications when set.
 */
using Solrevo.Office365Backup.Views;

namespace Solrevo.Office365Backup.Models
{
    public sealed class SharePointSiteOption : ViewModelBase
    {
        private bool isSelected;
        private bool isActive;

        public SharePointSiteOption(
            string initials,
            string name,
            string id,
            string siteurl,
            bool isSelected,
            string color)
        {
            Initials = initials;
            Name = name;
            Id = id;
            Siteurl = siteurl;
            this.isSelected = isSelected;
            Color = color;
        }

        public string Initials { get; }
        public string Name { get; }
        public string Id { get; }
        public string Siteurl { get; }
        public string Color { get; }

        public bool IsSelected
        {
            get => isSelected;
            set
            {
                isSelected = value;
                OnPropertyChanged(nameof(IsSelected));
            }
        }

        public bool IsActive
        {
            get => isActive;
            set
            {
                isActive = value;
                OnPropertyChanged(nameof(IsActive));
            }
        }
    }
}
