/*
 * Represents one node in a checkable folder tree, with ids for the item it stands for and Parent
 * and Children links. Setting IsChecked pushes the value down to every descendant, then recomputes
 * each ancestor as checked only when all of its children are. While a neighbouring node sets this
 * node, its _isUpdating flag stops the node from spreading the change itself, so one click spreads
 * only once. Whoever builds the tree must set Parent; the constructors set up only an empty
 * Children list.
 */
using System.Collections.ObjectModel;
using Solrevo.Office365Backup.Views;

namespace Solrevo.Office365Backup.ViewModels;

public class SelectableFolderNode : ViewModelBase
{
    private bool isChecked;
    private bool isExpanded;
    private bool isLoaded;
    private bool isReadOnlySelection;

    public SelectableFolderNode(string title)
    {
        Title = title;
        Children = new ObservableCollection<SelectableFolderNode>();
    }

    public SelectableFolderNode(string title, string id, bool isFolder)
        : this(title)
    {
        Id = id;
        IsFolder = isFolder;
    }


    public SelectableFolderNode? Parent { get; set; }

    public string Id { get; set; }
    public string Title { get; set; }
    public string? SiteId { get; set; }
    public string? DriveId { get; set; }
    public string? ParentFolderId { get; set; }

    public bool IsFolder { get; set; }
    public string NodeType { get; set; }
    public bool IsFile { get; set; }
    public string fileId { set; get; }
    public string folderId { set; get; }
    public ObservableCollection<SelectableFolderNode> Children { get; set; }

    public bool IsExpanded
    {
        get => isExpanded;
        set { isExpanded = value; OnPropertyChanged(nameof(IsExpanded)); }
    }

    public bool IsLoaded
    {
        get => isLoaded;
        set { isLoaded = value; OnPropertyChanged(nameof(IsLoaded)); }
    }

    public bool IsReadOnlySelection
    {
        get => isReadOnlySelection;
        set
        {
            isReadOnlySelection = value;
            OnPropertyChanged(nameof(IsReadOnlySelection));
        }
    }

    public bool IsChecked
    {
        get => isChecked;
        set
        {
            // When the value is unchanged, the setter neither notifies nor spreads the change.
            if (isChecked == value)
                return;

            isChecked = value;

            OnPropertyChanged(nameof(IsChecked));

            // A node flagged by a neighbour only stores the value and notifies; the caller does
            // the spreading.
            if (!_isUpdating)
            {
                UpdateChildrenState(isChecked);
                UpdateParentState();
            }
        }
    }

    private bool _isUpdating;

    private void UpdateChildrenState(bool value)
    {
        foreach (var child in Children)
        {
            // The flag stops the child's setter from spreading the change itself. The next line
            // still recurses even when the child already held the value, so the whole subtree
            // always ends up set.
            child._isUpdating = true;
            child.IsChecked = value;
            child.UpdateChildrenState(value);
            child._isUpdating = false;
        }
    }

    private void UpdateParentState()
    {
        if (Parent == null)
            return;

        // The flag stops the parent from pushing its new value back down. For example, unchecking
        // one of three checked siblings sets the parent to false while the other two stay checked.
        Parent._isUpdating = true;

        bool allChildrenChecked = true;

        foreach (var child in Parent.Children)
        {
            if (!child.IsChecked)
            {
                allChildrenChecked = false;
                break;
            }
        }

        // Any unchecked child makes the parent false. Checking that last child again sets the
        // parent back to true without touching its siblings.
        Parent.IsChecked = allChildrenChecked;

        // Recursion carries the recomputation up to the root, flagging each ancestor in turn.
        Parent.UpdateParentState();
        Parent._isUpdating = false;
    }
}
