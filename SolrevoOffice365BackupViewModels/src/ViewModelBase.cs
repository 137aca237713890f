/*
 * The base of every view model and option card. OnPropertyChanged raises PropertyChanged for the
 * name it is given, so bound controls re-read that property.
 */
using System.ComponentModel;

namespace Solrevo.Office365Backup.Views
{
    public abstract class ViewModelBase : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler? PropertyChanged;

        protected void OnPropertyChanged(string propertyName)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}
