/*
 * Lets the user pick sites, and then drives and folders, for the shared backup job, and keeps the
 * job's SitesList in step with what is ticked. Initialize fetches the site list once, using a
 * token built from the job's source credentials. Toggling a site through SelectSiteCommand adds or
 * removes its root node in HierarchyNodes and starts a fetch of its drives. Drive and folder nodes
 * start with a "Loading..." child and fetch their real children on first expansion through
 * PropertyChanged handlers, while AttachNode sends every IsChecked change to OnNodeChecked. The
 * job, siteNodeMap and the tree are shared by these handlers, and UpdateSummary rebuilds the
 * summary rows after each change.
 */
using CommonAPI;
using MOCommunicator;
using Solrevo.Office365Backup.Models;
using Solrevo.Office365Backup.Views;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using static MOCommunicator.SitesOperations;

namespace Solrevo.Office365Backup.ViewModels
{
    public class SharePointDataSelectionStepViewModel : ViewModelBase
    {
        private bool isSelectiveBackup = true;
        private SharePointSiteOption selectedSite;
        /// <summary>
        /// Read from CJobConfig.jobDetails when the view model is built, and read again from the
        /// same source at the start of LoadSites.
        /// </summary>
        private Job m_objJob = CJobConfig.jobDetails;
        private LogGenerator logger;
        public ObservableCollection<SharePointSiteOption> Sites { get => sites; set { sites = value; OnPropertyChanged(nameof(Sites)); } }
        public SelectableFolderNode Parent { get; set; }
        public event Action<SelectableFolderNode> CheckedChanged;
        public ObservableCollection<SelectionSummaryRow> SummaryRows { get => summaryRows; set { summaryRows = value; OnPropertyChanged(nameof(SummaryRows)); } }

        /// <summary>
        /// Skips loading when Sites already has entries, so a second call does not refetch or
        /// rebuild the list. If LoadSites failed earlier, Sites is still empty and the next call
        /// tries again.
        /// </summary>
        public async Task Initialize()
        {
            if (Sites != null && Sites.Count > 0)
                return;

            await LoadSites();
            RefreshSiteSelection();
        }
        /// <summary>
        /// Besides its own notice, the setter raises notices for FolderNodes and SelectedPaths so
        /// bindings re-read them, then moves the IsActive flag to the new site and rebuilds the
        /// summary.
        /// </summary>
        public SharePointSiteOption SelectedSite
        {
            get => selectedSite;
            set
            {
                selectedSite = value;

                OnPropertyChanged(nameof(SelectedSite));
                OnPropertyChanged(nameof(FolderNodes));
                OnPropertyChanged(nameof(SelectedPaths));

                RefreshSiteSelection();
                UpdateSummary();
            }
        }
        public bool IsSelectiveBackup { get => isSelectiveBackup; set { isSelectiveBackup = value; OnPropertyChanged(nameof(IsSelectiveBackup)); OnPropertyChanged(nameof(BackupTypeLabel)); } }
        /// <summary>
        /// SelectSite compares this text with "Selective" to choose how drives are fetched, so
        /// changing these strings changes that branch.
        /// </summary>
        public string BackupTypeLabel => IsSelectiveBackup ? "Selective" : "Complete";
        public ObservableCollection<SelectableFolderNode> FolderNodes { get => folderNodes; set { folderNodes = value; OnPropertyChanged(nameof(FolderNodes)); } }
        /// <summary>
        /// Builds a new fixed list on every read, chosen by the selected site's name. Any other
        /// name, including null when no site is selected, falls through to the last list.
        /// </summary>
        public ObservableCollection<string> SelectedPaths => SelectedSite?.Name switch
        {
            "Project Hub" => new()
            {
                "Project Hub > Shared Files > Roadmap",
                "Project Hub > Shared Files > Specs",
                "Project Hub > Documents > Architecture",
                "Project Hub > Documents > Releases"
            },
            "Finance Site" => new()
            {
                "Finance Site > Documents > Budgets",
                "Finance Site > Documents > Invoices",
                "Finance Site > Reports"
            },
            _ => new()
            {
                "Marketing Site > Documents > Campaign Assets",
                "Marketing Site > Documents > Brand Guidelines",
                "Marketing Site > Documents > Proposals",
                "Marketing Site > Shared Files > Templates"
            }
        };

        public ICommand SelectSiteCommand { get; }

        private ObservableCollection<SharePointSiteOption> sites = new();
        private ObservableCollection<SelectionSummaryRow> summaryRows = new();
        private ObservableCollection<SelectableFolderNode> folderNodes = new();
        /// <summary>
        /// Maps a site Id to its root node in HierarchyNodes. The fetch methods look the node up
        /// here after their awaits and stop if the site was unticked in the meantime.
        /// </summary>
        private Dictionary<string, SelectableFolderNode> siteNodeMap = new();
        public ObservableCollection<SelectableFolderNode> HierarchyNodes { get => hierarchyNodes; set { hierarchyNodes = value; OnPropertyChanged(nameof(HierarchyNodes)); } }
        private ObservableCollection<SelectableFolderNode> hierarchyNodes = new();
        public SharePointDataSelectionStepViewModel()
        {
            SelectSiteCommand = new RelayCommand<SharePointSiteOption>(SelectSite);
        }
        /// <summary>
        /// Each call flips IsSelected rather than setting it. Selecting adds a site-level entry (Id
        /// and Name only) unless one with that Id exists, adds a root node, and starts a drive
        /// fetch that is not awaited. Deselecting removes every entry of the site, its drive and
        /// folder entries included, and the root node.
        /// </summary>
        private void SelectSite(SharePointSiteOption site)
        {
            if (site == null)
                return;

            site.IsSelected = !site.IsSelected;

            if (m_objJob.SitesList == null)
                m_objJob.SitesList = new();

            if (site.IsSelected)
            {
                m_objJob.isSitesSelected = true;
                // Guards against duplicates: ticking a site, unticking it and ticking it again
                // gives one entry, because the untick removed the first one.
                if (!m_objJob.SitesList.Any(x => x.Id == site.Id))
                {
                    m_objJob.SitesList.Add(new Items
                    {
                        Id = site.Id,
                        Name = site.Name,
                        isSelected = site.IsSelected

                    });
                    CJobConfig.jobDetails.isSitesSelected = site.IsSelected;
                }

                // Runs even when the entry already existed, so the root node is always rebuilt for
                // a newly ticked site.
                AddSiteNode(site);

                // lazy-load folders ONLY for this site
                if(BackupTypeLabel=="Selective")
                    _ = FetchFoldersForSite(site);
                else
                    _ = FetchFoldersForSiteComplete(site);
            }
            else
            {
                // Entries added by OnNodeChecked also store the site Id in Id, so they go with the
                // site-level entry.
                m_objJob.SitesList.RemoveAll(x => x.Id == site.Id);

                RemoveSiteNode(site);
            }
        }
        /// <summary>
        /// The root node is titled with the site URL and has no drive or site Id set, so ticking it
        /// is not recorded as a drive or folder.
        /// </summary>
        private void AddSiteNode(SharePointSiteOption site)
        {
            var siteNode = new SelectableFolderNode(site.Siteurl);

            // Placeholder child
            var placeholder =  new SelectableFolderNode("Loading...");
            // The placeholder gives the node a child, so the tree shows an expander before its
            // drives arrive.
            siteNode.Children.Add(placeholder);
            AttachNode(siteNode);
            HierarchyNodes.Add(siteNode);
            // The indexer overwrites any node already stored for this Id instead of throwing.
            siteNodeMap[site.Id] = siteNode;
        }

        private void RemoveSiteNode(SharePointSiteOption site)
        {
            // Does nothing for a site that never got a node.
            if (siteNodeMap.TryGetValue(site.Id, out var siteNode))
            {
                HierarchyNodes.Remove(siteNode);
                siteNodeMap.Remove(site.Id);
            }
        }
        /// <summary>
        /// Sets IsActive to true only on the instance equal to SelectedSite and false on all
        /// others. This runs on a thread-pool thread and is not awaited, so the method returns
        /// before the flags change.
        /// </summary>
        private async void RefreshSiteSelection()
        {
            _ = Task.Run(() =>
            {
                foreach (var site in Sites)
                    site.IsActive = site == SelectedSite;
            });
        }
        /// <summary>
        /// Selective path. A failed token request returns silently and leaves the "Loading..."
        /// child in place. Drive nodes here get only the expand handler and not AttachNode, so
        /// ticking a drive itself is not recorded, but the children loaded under it are recorded.
        /// </summary>
        private async Task FetchFoldersForSite(SharePointSiteOption site)
        {
            try
            {
                if (site == null)
                    return;

                var error = "";
                var tokenHandler = new TokkenHandler(
                    m_objJob.SourceCredential.TenantId,
                    m_objJob.SourceCredential.ClientId,
                    m_objJob.SourceCredential.ClientSecret,
                    null);
                // The lambda writes the captured local error, which is checked once the
                // pool-thread call finishes.
                var token = await Task.Run(() => tokenHandler.GetToken(ref error));
                if (!string.IsNullOrEmpty(error))
                    return;

                var drives = await new SitesOperations().GetDrivesAsync(token, site.Id);

                // The site may have been unticked while the token and drives were being fetched;
                // in that case the results are dropped.
                if (!siteNodeMap.TryGetValue(site.Id, out var rootNode))
                    return;

                // Clears the placeholder before the drives are added, so "Loading..." does not
                // stay next to real entries.
                Application.Current.Dispatcher.Invoke(() => rootNode.Children.Clear());

                foreach (var drive in drives)
                {
                    var driveNode = new SelectableFolderNode(drive.Name) { SiteId = site.Id, DriveId = drive.Id };
                    driveNode.Children.Add(new SelectableFolderNode("Loading..."));
                    AttachDriveExpandHandler(driveNode, token, site.Id, drive.Id);
                    Application.Current.Dispatcher.Invoke(() => rootNode.Children.Add(driveNode));
                }
                UpdateSummary();
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message);
            }
        }

        /// <summary>
        /// Complete path. It matches the selective fetch except that each drive node starts
        /// unchecked and is passed to AttachNode, so ticking a drive is recorded in SitesList.
        /// </summary>
        private async Task FetchFoldersForSiteComplete(SharePointSiteOption site)
        {
            try
            {
                if (site == null)
                    return;

                var error = "";
                var tokenHandler = new TokkenHandler(
                    m_objJob.SourceCredential.TenantId,
                    m_objJob.SourceCredential.ClientId,
                    m_objJob.SourceCredential.ClientSecret,
                    null);
                var token = await Task.Run(() => tokenHandler.GetToken(ref error));
                if (!string.IsNullOrEmpty(error))
                    return;

                var drives = await new SitesOperations().GetDrivesAsync(token, site.Id);

                if (!siteNodeMap.TryGetValue(site.Id, out var rootNode))
                    return;

                Application.Current.Dispatcher.Invoke(() => rootNode.Children.Clear());

                foreach (var drive in drives)
                {
                    var driveNode = new SelectableFolderNode(drive.Name) { SiteId = site.Id, DriveId = drive.Id,IsChecked=false };
                    driveNode.Children.Add(new SelectableFolderNode("Loading..."));
                    AttachNode(driveNode);
                    AttachDriveExpandHandler(driveNode, token, site.Id, drive.Id);
                    Application.Current.Dispatcher.Invoke(() => rootNode.Children.Add(driveNode));
                }
                UpdateSummary();
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message);
            }
        }
        /// <summary>
        /// Entries are keyed by DriveId plus folderId and fileId. A folder stores its Id as
        /// folderId and a file stores it as fileId, with the other left null. Nodes without a
        /// SiteId, the site root and the "Loading..." placeholders, are not recorded. An unchecked
        /// node whose key matches no entry changes nothing, and the summary is rebuilt either way.
        /// </summary>
        private void OnNodeChecked(SelectableFolderNode node)
        {
            if (node?.SiteId == null)
                return;

            if (m_objJob.SitesList == null)
                m_objJob.SitesList = new();

            if (node.IsChecked)
            {
                if (!m_objJob.SitesList.Any(x =>
                    x.driveId == node.DriveId &&
                    x.folderId == (node.IsFolder ? node.Id : null) &&
                    x.fileId == (!node.IsFolder ? node.Id : null)))
                {
                    m_objJob.SitesList.Add(new Items
                    {
                        Id = node.SiteId,
                        driveId = node.DriveId,
                        folderId = node.IsFolder ? node.Id : null,
                        fileId = !node.IsFolder ? node.Id : null,
                        Name = node.Title,
                        isSelected = true
                    });
                }
            }
            else
            {
                var item = m_objJob.SitesList.FirstOrDefault(x =>
                    x.driveId == node.DriveId &&
                    x.folderId == (node.IsFolder ? node.Id : null) &&
                    x.fileId == (!node.IsFolder ? node.Id : null));

                if (item != null)
                    m_objJob.SitesList.Remove(item);
            }
            UpdateSummary();
        }

        /// <summary>
        /// Sets IsChecked on every descendant, depth first, placeholders included. Each set raises
        /// the AttachNode handler on nodes that have one, so every descendant with a SiteId updates
        /// SitesList in turn.
        /// </summary>
        private void SetChildren(SelectableFolderNode node, bool value)
        {
            foreach (var child in node.Children)
            {
                child.IsChecked = value;
                SetChildren(child, value);
            }
        }

        /// <summary>
        /// Walks up from the node: a parent becomes checked only when all its children are checked,
        /// otherwise it becomes unchecked, and this repeats up to the top. Each parent change
        /// passes through OnNodeChecked if that parent is attached.
        /// </summary>
        private void UpdateParentCheckState(SelectableFolderNode node)
        {
            if (node?.Parent == null)
                return;

            var parent = node.Parent;

            bool allChecked = parent.Children.All(x => x.IsChecked);

            if (allChecked)
                parent.IsChecked = true;
            else
                parent.IsChecked = false;

            UpdateParentCheckState(parent);
        }
        /// <summary>
        /// The fetch runs only when IsExpanded turns true on a node not yet loaded. IsLoaded is set
        /// only after items arrive, so a failed request leaves the node ready to retry on its next
        /// expansion.
        /// </summary>
        private void AttachDriveExpandHandler(
    SelectableFolderNode driveNode,
    string token,
    string siteId,
    string driveId)
        {
            driveNode.PropertyChanged += async (s, e) =>
            {
                if (e.PropertyName != nameof(SelectableFolderNode.IsExpanded) ||
                    !driveNode.IsExpanded ||
                    driveNode.IsLoaded)
                    return;

                try
                {
                    var items = await new SitesOperations()
                        .GetDriveRootFolderAsync(token, siteId, driveId);

                    // Marked loaded before the children are built, so collapsing and expanding
                    // again does not refetch.
                    driveNode.IsLoaded = true;

                    // Remove the placeholder child
                    Application.Current.Dispatcher.Invoke(() =>
                        driveNode.Children.Clear());

                    foreach (var item in items)
                    {
                        // Children take the drive's current tick state. IsChecked is set in the
                        // initializer before AttachNode subscribes, so these initial values do not
                        // reach OnNodeChecked.
                        var childNode = new SelectableFolderNode(
                            item.Name,
                            item.Id,
                            item.IsFolder)
                        {
                            SiteId = siteId,
                            DriveId = driveId,
                            Parent = driveNode,
                            IsChecked = driveNode.IsChecked
                        };

                        // Only folders get a placeholder and an expand handler; files stay leaves.
                        if (item.IsFolder)
                        {
                            childNode.Children.Add(new SelectableFolderNode("Loading..."));
                            AttachFolderExpandHandler(childNode, token, siteId, driveId);
                        }

                        // Subscribes the child's own tick changes to SitesList updates, beside the
                        // expand handler added above.
                        AttachNode(childNode);

                        Application.Current.Dispatcher.Invoke(() =>
                            driveNode.Children.Add(childNode));
                    }
                    UpdateSummary();
                }
                catch (Exception ex)
                {
                    MessageBox.Show(ex.Message);
                }
            };
        }
        /// <summary>
        /// Subscribes the node and, recursively, its current children, placeholders included.
        /// Calling it twice on the same node adds a second handler, and each tick would then run
        /// OnNodeChecked twice.
        /// </summary>
        private void AttachNode(SelectableFolderNode node)
        {
            node.PropertyChanged += (s, e) =>
            {
                if (e.PropertyName == nameof(SelectableFolderNode.IsChecked))
                {
                    OnNodeChecked(node);
                }
            };

            foreach (var child in node.Children)
                AttachNode(child);
        }
        /// <summary>
        /// Same pattern as the drive handler, but it lists the items under folderNode.Id and
        /// records ParentFolderId. Each subfolder gets this handler too, so the tree can be opened
        /// to any depth one level at a time.
        /// </summary>
        private void AttachFolderExpandHandler(
    SelectableFolderNode folderNode,
    string token,
    string siteId,
    string driveId)
        {
            folderNode.PropertyChanged += async (s, e) =>
            {
                if (e.PropertyName != nameof(SelectableFolderNode.IsExpanded) ||
                    !folderNode.IsExpanded ||
                    folderNode.IsLoaded)
                    return;

                try
                {
                    var items = await new SitesOperations()
                        .GetSharePointItemsAsync(token, siteId, driveId, folderNode.Id);

                    folderNode.IsLoaded = true;

                    Application.Current.Dispatcher.Invoke(() =>
                        folderNode.Children.Clear());

                    foreach (var item in items)
                    {
                        var childNode = new SelectableFolderNode(item.Name, item.Id, item.IsFolder)
                        {
                            SiteId = siteId,
                            DriveId = driveId,
                            ParentFolderId = folderNode.Id,
                            Parent = folderNode,
                            IsChecked = folderNode.IsChecked
                        };
                        if (item.IsFolder) // recursive for subfolders
                        {
                            childNode.Children.Add(new SelectableFolderNode("Loading..."));
                            AttachFolderExpandHandler(childNode, token, siteId, driveId);
                        }

                        AttachNode(childNode);

                        Application.Current.Dispatcher.Invoke(() =>
                            folderNode.Children.Add(childNode));
                    }
                    UpdateSummary();
                }
                catch (Exception ex)
                {
                    MessageBox.Show(ex.Message);
                }
            };
        }
        /// <summary>
        /// Clears and re-adds all four rows on every call. Site count is taken from IsSelected on
        /// Sites, and both folder rows count FolderNodes entries, not the nodes in HierarchyNodes.
        /// </summary>
        private void UpdateSummary()
        {
            SummaryRows.Clear();

            SummaryRows.Add(new SelectionSummaryRow("Selected Source", "SharePoint", "\uE958"));
            SummaryRows.Add(new SelectionSummaryRow("Selected Sites", Sites.Count(x => x.IsSelected).ToString(), "\uE8F4"));
            SummaryRows.Add(new SelectionSummaryRow("Selected Folders", FolderNodes.Count.ToString(), "\uE8B7"));
            SummaryRows.Add(new SelectionSummaryRow("Root Folders Selected", FolderNodes.Count(x => x.IsChecked).ToString(), "\uE8B7"));
        }
        /// <summary>
        /// The token and the site list are fetched synchronously on the calling thread; only the
        /// mapping to options runs on the thread pool. Any exception is shown in a message box and
        /// leaves Sites empty so that Initialize can try again.
        /// </summary>
        private async Task LoadSites()
        {
            try
            {
                var error = "";
                // Prepare required parameters
                m_objJob = CJobConfig.jobDetails;
                var tokenHandler = new TokkenHandler(
                    m_objJob.SourceCredential.TenantId,
                    m_objJob.SourceCredential.ClientId,
                    m_objJob.SourceCredential.ClientSecret,
                    null);

                // A non-empty error skips everything below, so no sites or summary appear.
                var token = tokenHandler.GetToken(ref error);

                if (string.IsNullOrEmpty(error))
                {
                    SitesOperations sitesObj = new SitesOperations();

                    var siteData = sitesObj.GetSites(token, ref error);
                    if (string.IsNullOrEmpty(error))
                    {
                        // Offload mapping to background thread
                        var mappedSites = await Task.Run(() =>
                            siteData.Select(item => new SharePointSiteOption(
                                GetInitials(item.Name),
                                item.Name,
                                item.Id,
                                item.WebUrl,
                                false,
                                GetRandomColor()
                            )).ToList());

                        // Replaces the whole collection, which raises the Sites notice for
                        // bindings.
                        Sites = new ObservableCollection<SharePointSiteOption>(mappedSites);

                        if (Sites.Count > 0)
                        {
                            // Makes the first site active through the SelectedSite setter, without
                            // ticking it; IsSelected stays false on every site.
                            SelectedSite = Sites[0];
                        }
                        UpdateSummary();
                    }
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message);
                return;
            }
        }
        /// <summary>
        /// Example: "Project Hub" gives "PH", "Finance Site Team" gives "FS", "Finance" gives "F",
        /// and null or blank input gives "SP". Only the first two space-separated parts are used;
        /// extra spaces give no empty parts.
        /// </summary>
        private string GetInitials(string name)
        {
            if (string.IsNullOrWhiteSpace(name))
                return "SP";

            var parts = name.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            return parts.Length == 1 ? parts[0].Substring(0, 1).ToUpper() : $"{parts[0][0]}{parts[1][0]}".ToUpper();
        }
        /// <summary>
        /// Creates a new Random on each call and picks one of the seven strings, so sites may share
        /// a colour.
        /// </summary>
        private string GetRandomColor()
        {
            var colors = new[]
            {
                "#008C99","#4B7BA7","#0891B2","#6D4EB3","#6B514E","#E67E22","#16A085"
            };
            var rnd = new Random();
            return colors[rnd.Next(colors.Length)];
        }
    }
}
