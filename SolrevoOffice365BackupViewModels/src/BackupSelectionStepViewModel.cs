/*
 * The first wizard choice: which backup source to use. Selecting a card marks only that card and
 * then reports its title through the callback given by the owner. The owner then acts on the
 * title, so the titles here are what it receives.
 */
using System;
using System.Collections.ObjectModel;
using System.Windows.Input;
using Solrevo.Office365Backup.Views;

namespace Solrevo.Office365Backup.ViewModels
{
    public sealed class BackupSelectionStepViewModel : ViewModelBase
    {
        /// <summary>
        /// The owner's handler, called with the title of the chosen source after the cards are
        /// updated.
        /// </summary>
        private readonly Action<string> selectSource;

        public ObservableCollection<BackupSourceOption> Sources { get; } = new()
        {
            new BackupSourceOption(
                "Microsoft 365",
                "Back up mailboxes, OneDrive for Business, and Microsoft 365 groups.", "\uE753",
                true),

            new BackupSourceOption(
                "SharePoint",
                "Back up SharePoint sites, libraries, and their content.", "S",
                false)
        };

        public BackupSelectionStepViewModel(Action<string> selectSource)
        {
            this.selectSource = selectSource;
            SelectSourceCommand = new RelayCommand<BackupSourceOption>(SelectSource);
        }

        public System.Windows.Input.ICommand SelectSourceCommand { get; }

        private void SelectSource(BackupSourceOption? source)
        {
            // A null parameter changes nothing and does not call the callback.
            if (source == null) return;

            // Matching by reference leaves exactly one card selected before the owner is told, so
            // the view and the owner's state agree.
            foreach (var item in Sources)
                item.IsSelected = ReferenceEquals(item, source);

            selectSource(source.Title);
        }
    }
}
