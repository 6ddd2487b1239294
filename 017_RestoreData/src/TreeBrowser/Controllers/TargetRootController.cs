/*
 * Builds and drives the restore-target folder tree. A targetChanged message builds the root list,
 * either a network node with one child per server or a drive node with its first-level folders,
 * and publishes it through DataSource for binding. ItemExpanded and ItemSelected fill children
 * lazily: shares for server nodes, subfolders for the rest. ItemSelected also sets TargetPath and
 * raises the system-pane callback. A lowercase first character on a path marks a drive that is not
 * connected, recorded in mDisconnectedPath. The static _IgnoreSelections flag, shared by every
 * instance, suppresses expansion, selection and target changes.
 */
namespace RestoreData.TreeBrowser.Controllers
{
  using Model;
  using System;
  using System.Collections.Generic;
  using System.ComponentModel;
  using System.IO;
  using System.Linq;
  using System.Runtime.InteropServices;
  using System.Threading;
  using System.Windows;
  using System.Windows.Input;
  using System.Windows.Threading;
  #region Backup Utilities
  using BackupUtilities.Shared;
  using BackupUtil = BackupUtilities.BackupUtil;
  #endregion
  using Alphaleonis.Win32.Filesystem;
  using FolderBrowser.NetworkEnumerator;
  using NativeMethods = BackupUtilities.NativeMethods;
  using NetNativeMethods = FolderBrowser.NetworkEnumerator.NativeMethods;
  using DirectoryInfo = Alphaleonis.Win32.Filesystem.DirectoryInfo;
  using DriveInfo = Alphaleonis.Win32.Filesystem.DriveInfo;
  using Directory = Alphaleonis.Win32.Filesystem.Directory;
  using BackupTargets = BackupSettings.Model.BackupTargets;
  using SkinSettingsAccess = global::Shared.SkinSettingsAccess;
  using FileSystemDataService = TreeBrowser.Model.FileSystemDataService;
  using FolderViewModel = FolderBrowser.FolderViewModel;
  #region Resources
  using Resources;
  #endregion

  /// <summary>
  /// TargetRootController, defines the method and properties for the TargetRoot class
  /// </summary>
  public class TargetRootController : BaseController, INotifyPropertyChanged
  {
    #region Public Variables - used to make calls to source root methods

    /// <summary>
    /// The callback reference for ExpandTargetPath from TargetRoot
    /// </summary>
    public ExpandTargetPathDelegate mExpandTargetPathCallback;

    /// <summary>
    /// The callback reference for CreateFolder from TargetRoot
    /// </summary>
    public CreateFolderDelegate mCreateFolderCallback;

    /// <summary>The enable system pane callback.</summary>
    public EnableSystemPaneDelegate mEnableSystemPane;

    /// <summary>
    /// The ignore selections
    /// </summary>
    public static bool _IgnoreSelections = false;

    /// <summary>
    /// The system path selected
    /// </summary>
    public bool SystemPathSelected = false;

    #endregion

    /// <summary>
    /// The root items
    /// </summary>
    public IList<TargetDisplayItem> mRootItem;

    /// <summary>The data source.</summary>
    private IList<TargetDisplayItem> mDataSource;

    /// <summary>
    /// The target path
    /// </summary>
    private string _targetPath = string.Empty;

    /// <summary>
    /// The target path disconnected status text
    /// </summary>
    private string _targetPathDis = string.Empty;

    /// <summary>
    /// The tab number
    /// </summary>
    private int mTabNumber = 0;

    /// <summary>
    /// The disconnected path
    /// </summary>
    private string mDisconnectedPath = string.Empty;

    /// <summary>
    /// The sky drive path
    /// </summary>
    private string mSkyDrivePath = string.Empty;

    /// <summary>
    /// The os path
    /// </summary>
    private string osPath = GetSpecialFolderPath.GetWindowsFolder().Substring(0, 3).ToLower();

    /// <summary>
    /// The win path
    /// </summary>
    private string winPath = GetSpecialFolderPath.GetWindowsFolder().ToLower();

    /// <summary>
    /// The prog path
    /// </summary>
    private string progPath = GetSpecialFolderPath.GetProgramFilesFolder().ToLower();

    /// <summary>
    /// The prog64 path
    /// </summary>
    private string prog64Path = GetSpecialFolderPath.GetProgramFilesX86Folder().ToLower();

    /// <summary>
    /// The current item
    /// </summary>
    private TargetDisplayItem mCurrentItem;

    /// <summary>
    /// Initializes a new instance of the <see cref="TargetRootController"/> class.
    /// </summary>
    public TargetRootController()
    {
      // Each constructor step has its own try, so a failure is logged and the later steps still
      // run.
      try
      {
        mTabNumber = Mediator.mCurrentMediator;
      }
      catch (Exception exp)
      {
        MainWindow.Instance.mAppLog.LogError("TargetRootController: mTabNumber exception error=" + exp.Message);
      }

      try
      {
        // After registering, the named messages reach this controller through MessageNotification.
        Mediator.Register(this, "targetChanged", "getTargetItems", "setTargetPath", "createTargetRootFolder");
      }
      catch (Exception exp)
      {
        MainWindow.Instance.mAppLog.LogError("TargetRootController: Mediator.Register exception error=" + exp.Message);
      }

      try
      {
        // mRootItem has not been built yet, so DataSource starts out null until a targetChanged
        // message fills it.
        DataSource = mRootItem;
      }
      catch (Exception exp)
      {
        MainWindow.Instance.mAppLog.LogError("TargetRootController: mRootItem exception error=" + exp.Message);
      }
    }

    /// <summary>The create folder delegate.</summary>
    /// <param name="tdi">The target display item.</param>
    public delegate void CreateFolderDelegate(TargetDisplayItem tdi);

    /// <summary>The enable system pane delegate.</summary>
    /// <param name="enable">Whether to enable the system pane.</param>
    public delegate void EnableSystemPaneDelegate(bool enable);

    /// <summary>The expand target path delegate.</summary>
    /// <param name="target">The target.</param>
    /// <param name="tabCount">The tab count.</param>
    public delegate void ExpandTargetPathDelegate(string target, int tabCount);

    #region Public Methods and Operators

    /// <summary>The item expanded.</summary>
    /// <param name="sender">The sender.</param>
    /// <param name="e">The e.</param>
    public void ItemExpanded(object sender, RoutedEventArgs e)
    {
      try
      {
        // The flag is static, so while it is set, expansion does nothing in every instance's tree.
        if (_IgnoreSelections)
        {
          return;
        }

        // The wait cursor is cleared in finally on every exit path, including the early returns.
        Mouse.OverrideCursor = Cursors.Wait;
        var dir = (TargetDisplayItem)((System.Windows.Controls.TreeViewItem)e.OriginalSource).Header;
        if (dir == null)
        {
          return;
        }

        // A lowercase first character marks a disconnected drive path (see SetTargetTreePath), so
        // such nodes are not expanded. Server nodes load their shares and all other nodes their
        // subfolders, and the children are rebuilt on each expansion.
        if (!char.IsLower(dir.Path[0]))
        {
          if (dir.NodeType == FolderViewModel.BrowserNodeType.NetworkServer)
          {
            LoadNetworkShares(dir);
          }
          else
          {
            ExpandFolder(dir);
          }

          dir.IsExpanded = true;
        }
      }
      catch (Exception exp)
      {
        MainWindow.Instance.mAppLog.LogError("ItemExpanded: Exception error=" + exp.Message);
      }
      finally
      {
        Mouse.OverrideCursor = null;
      }
    }

    /// <summary>The item selected.</summary>
    /// <param name="sender">The sender.</param>
    /// <param name="e">The e.</param>
    public void ItemSelected(object sender, RoutedEventArgs e)
    {
      try
      {
        Mouse.OverrideCursor = Cursors.Wait;
        // CurrentItem is updated and notified even while _IgnoreSelections is set; only the work
        // below is skipped.
        CurrentItem = (e.OriginalSource as System.Windows.Controls.TreeView).SelectedItem as TargetDisplayItem;

        #region Display selected files in the file list

        if (mCurrentItem != null && !_IgnoreSelections)
        {
          // Paths are compared lowercased against the system locations. With Windows at
          // C:\Windows, osPath is "c:\", so selecting "C:\" matches by equality and
          // "C:\Windows\Fonts" matches by containment.
          SystemPathSelected = CurrentItem.Path.ToLower().Equals(osPath) || CurrentItem.Path.ToLower().Contains(winPath)
                                 || CurrentItem.Path.ToLower().Contains(progPath)
                                 || CurrentItem.Path.ToLower().Contains(prog64Path);
          // The callback may be unassigned, in which case nothing is raised.
          this.mEnableSystemPane?.Invoke(SystemPathSelected ? true : false);
          // The network root has no usable path, so the target is blanked. Otherwise a trailing
          // backslash is added beyond a bare drive root: "C:\Data" becomes "C:\Data\", while "C:\"
          // (length 3) stays as is.
          if (mCurrentItem.NodeType == FolderViewModel.BrowserNodeType.MyNetwork)
          {
            TargetPath = string.Empty;
          }
          else if (mCurrentItem.Path.Length > 3)
          {
            TargetPath = mCurrentItem.Path + "\\";
          }
          else
          {
            TargetPath = mCurrentItem.Path;
          }

          // A connected node is expanded on selection, the same as in ItemExpanded. A disconnected
          // one instead shows the recorded disconnected path plus a status note.
          if (!char.IsLower(mCurrentItem.Path[0]))
          {
            if (mCurrentItem.NodeType == FolderViewModel.BrowserNodeType.NetworkServer)
            {
              LoadNetworkShares(mCurrentItem);
            }
            else
            {
              ExpandFolder(mCurrentItem);
            }

            mCurrentItem.IsExpanded = true;
            TargetPathDis = string.Empty;
          }
          else
          {
            TargetPath = mDisconnectedPath;
            TargetPathDis = "(Drive Disconnected)";
          }
        }
        #endregion Display selected files in the file list
      }
      catch (Exception exp)
      {
        MainWindow.Instance.mAppLog.LogError("ItemSelected: Exception error=" + exp.Message);
      }
      finally
      {
        Mouse.OverrideCursor = null;
      }
    }

    /// <summary>
    /// Expands the folder.
    /// </summary>
    /// <param name="dir">The dir.</param>
    private void ExpandFolder(TargetDisplayItem dir)
    {
      try
      {
        #region Expand the selected folder

        if (dir != null)
        {
          // The children are cleared first, so a repeated expansion rebuilds the list rather than
          // appending duplicates.
          dir.ChildItems.Clear();

          // Everything up to the first separator is dropped. For example, "abc/D:\Data" has its
          // first separator at index 3 and becomes "D:\Data".
          if (dir.Path.Contains('/'))
          {
            int index = dir.Path.IndexOfAny(new char[] { '/', '\\' });
            dir.Path = dir.Path.Substring(index + 1);
          }
          // A backslash is appended before listing. A null result leaves the node with no children
          // and keeps ContainsDummyItems unchanged.
          IList<DirectoryInfo> directories = FileSystemDataService.GetChildDirectories(dir.Path + "\\", dir.IsParentVer);

          if (directories != null)
          {
            foreach (TargetDisplayItem x in
              directories.Select(x => new TargetDisplayItem(false) { Name = x.Name, Path = x.FullName, Attrib = x.Attributes }))
            {
              // Each child has its own try, so one bad folder is logged and the remaining folders
              // are still added.
              try
              {
                // Reparse points such as junctions and symbolic links are not offered as targets.
                if ((x.Attrib & FileAttributes.ReparsePoint) == FileAttributes.ReparsePoint)
                {
                  continue;
                }

                if (x.Name == "~sr")
                {
                  continue;
                }

                NativeMethods.SHFILEINFO shfi = default(NativeMethods.SHFILEINFO);
                // The shell display name replaces the file-system name only when the call returns
                // nonzero.
                if (NativeMethods.SHGetFileInfo(x.Path, 128, out shfi, (uint)Marshal.SizeOf(typeof(NativeMethods.SHFILEINFO)), 512) != 0)
                {
                  x.Name = shfi.szDisplayName;
                }

                x.NodeType = FolderViewModel.BrowserNodeType.DriveFolder;
                x.FolderIcon = "pack://application:,,,/AppImages;component/Images/FolderClosed.png";
                x.mParent = dir;
                // IsChecked is nullable, so only a parent checked as true (not null) passes its
                // check to the new child.
                if (dir.IsChecked == true)
                {
                  x.IsChecked = true;
                }

                dir.ChildItems.Add(x);
              }
              catch (Exception exp)
              {
                MainWindow.Instance.mAppLog.LogError("ItemExpanded: Child item error=" + exp.Message + " Name=" + x.Name);
              }
            }

            // The node is marked as really loaded only when the listing returned a list.
            dir.ContainsDummyItems = false;
          }
        }
        #endregion Expand the selected folder
      }
      catch (Exception exp)
      {
        MainWindow.Instance.mAppLog.LogError("ExpandFolder: Exception error=" + exp.Message);
      }
    }

    /// <summary>
    /// Loads the network shares.
    /// </summary>
    /// <param name="dir">The dir.</param>
    private void LoadNetworkShares(TargetDisplayItem dir)
    {
      try
      {
        // The shares of the server named by dir.Path are enumerated. Only disk shares become
        // children, each with the server path, a backslash and the share name as its path, and
        // with IsRootLevel set.
        GetNetShares instance = new GetNetShares();
        List<GetNetShares.SHARE_INFO_1> shares;
        shares = instance.EnumNetShares(dir.Path);

        // The clear happens after enumeration, so if EnumNetShares throws, the existing children
        // are kept.
        dir.ChildItems.Clear();

        foreach (GetNetShares.SHARE_INFO_1 x in shares)
        {
          try
          {
            if (x.shi1_type == 0) /* STYPE_DISKTREE */
            {
              var share = new TargetDisplayItem(false)
              {
                Name = x.shi1_netname,
                Path = dir.Path + "\\" + x.shi1_netname,
                IsRootLevel = true,
                mParent = dir,
                NodeType = FolderViewModel.BrowserNodeType.NetworkShare,
                FolderIcon = "pack://application:,,,/AppImages;component/Images/NetShare.png"
              };
              dir.ChildItems.Add(share);
            }
          }
          catch (UnauthorizedAccessException uae)
          {
            // Per-share errors are only written to the console, and the loop goes on with the next
            // share.
            Console.WriteLine(uae.Message);
          }
          catch (Exception exp)
          {
            Console.WriteLine(exp.Message);
          }
        }

        dir.ContainsDummyItems = false;
      }
      catch (Exception exp)
      {
        MainWindow.Instance.mAppLog.LogError("LoadNetworkShares: Exception error=" + exp.Message);
      }
    }

    /// <summary>The message notification.</summary>
    /// <param name="message">The message.</param>
    /// <param name="args">The args.</param>
    public override void MessageNotification(string message, object args)
    {
      switch (message)
      {
        #region TargetSelectedChanged
        case "targetChanged":
          try
          {
            // The return runs inside the try, so finally still resets the cursor.
            if (_IgnoreSelections)
            {
              return;
            }

            Mouse.OverrideCursor = Cursors.Wait;
            var item = args as BackupTargets;

            // The rebuild is skipped when a tree already exists and the target's RootDir equals
            // the current item's Name.
            if (DataSource != null && mCurrentItem != null && item.RootDir == mCurrentItem.Name)
            {
              break;
            }

            // A fresh list replaces the previous tree. It is published through DataSource at the
            // end of this case.
            mRootItem = new List<TargetDisplayItem>();

            if (item.IsNetworkDevice)
            {
              var net = new TargetDisplayItem(true)
              {
                Name = AppStrings.ItemBrowser_NodeNetwork,
                Path = AppStrings.ItemBrowser_NodeNetwork,
                NodeType = FolderViewModel.BrowserNodeType.MyNetwork,
                FolderIcon = "pack://application:,,,/AppImages;component/Images/MyNetwork.png"
              };

              mRootItem.Add(net);
              NetNodes nn = new NetNodes();
              List<string> computers;
              // Only servers offering disk resources across the global network are listed. Each
              // returned name becomes a server node.
              computers = nn.EnumerateNetworkNodes(NetNativeMethods.ResourceScope.RESOURCE_GLOBALNET, NetNativeMethods.ResourceType.RESOURCETYPE_DISK, NetNativeMethods.ResourceUsage.RESOURCEUSAGE_ALL, NetNativeMethods.ResourceDisplayType.RESOURCEDISPLAYTYPE_SERVER);
              net.ChildItems.Clear();

              foreach (string serverName in computers)
              {
                // Server nodes start with no shares. Because their NodeType is NetworkServer, the
                // expansion and selection handlers later fill them through LoadNetworkShares.
                TargetDisplayItem server = new TargetDisplayItem(true) 
                { 
                  Name = serverName,
                  Path = serverName,
                  IsRootLevel= false,
                  mParent = net,
                  NodeType = FolderViewModel.BrowserNodeType.NetworkServer,
                  FolderIcon = "pack://application:,,,/AppImages;component/Images/MyComputer.png"
                };

                net.ChildItems.Add(server);
              }

              net.ContainsDummyItems = false;
            }
            else
            {
              // The display name is the volume label plus the drive letter. For example, RootDir
              // "D:\" with label "Backup" gives "Backup (D:)".
              var rootNode = new TargetDisplayItem(true)
              {
                Name = new DriveInfo(item.RootDir).VolumeLabel + " (" + item.RootDir.Substring(0, 2) + ")",
                Path = item.RootDir,
                NodeType = FolderViewModel.BrowserNodeType.LogicalDrive,
                FolderIcon = "pack://application:,,,/AppImages;component/Images/drive.png"
              };

              mRootItem.Add(rootNode);

              // The buffer holds 512 characters, and its capacity is passed by reference as the
              // available length.
              var sb = new System.Text.StringBuilder(512);
              var csb = sb.Capacity;
              NativeMethods.WNetGetConnection(item.RootDir[0].ToString() + ":", sb, ref csb);

              // For a mapped network drive, the buffer holds the remote path, and RootDir is
              // overwritten on the passed-in BackupTargets object. rootNode.Path keeps the drive
              // path assigned above.
              if (sb.Length > 0)
              {
                item.RootDir = sb.ToString();
              }

              rootNode.ChildItems.Clear();

              // A remote path starts with a backslash, which is not lowercase, so it is listed
              // like a connected drive.
              if (!char.IsLower(item.RootDir[0]))
              {
                IList<DirectoryInfo> directories;
                directories = FileSystemDataService.GetChildDirectories(item.RootDir, false);

                if (directories != null)
                {
                  foreach (TargetDisplayItem x in
                    directories.Select(x => new TargetDisplayItem(false) { Name = x.Name, Path = x.FullName, Attrib = x.Attributes }))
                  {
                    if (((x.Attrib & FileAttributes.ReparsePoint) != FileAttributes.ReparsePoint))
                    {
                      #region Get folder icon

                      // The shell display-name lookup is done only for local paths, not for UNC
                      // paths.
                      if (!x.Path.StartsWith("\\\\"))
                      {
                        NativeMethods.SHFILEINFO shfi = default(NativeMethods.SHFILEINFO);
                        if (NativeMethods.SHGetFileInfo(x.Path, 128, out shfi, (uint)Marshal.SizeOf(typeof(NativeMethods.SHFILEINFO)), 512) != 0)
                        {
                          x.Name = shfi.szDisplayName;
                        }
                      }

                      x.NodeType = FolderViewModel.BrowserNodeType.DriveFolder;
                      x.FolderIcon = "pack://application:,,,/AppImages;component/Images/FolderClosed.png";
                      x.mParent = rootNode;
                      rootNode.ChildItems.Add(x);
                      #endregion
                    }
                  }

                  rootNode.ContainsDummyItems = false;
                }
              }
              else
              {
                // This branch records the disconnected path only when none is recorded yet.
                // SetTargetTreePath can overwrite it later.
                if (mDisconnectedPath == string.Empty)
                {
                  mDisconnectedPath = item.RootDir;
                }
              }
            }

            // Reassigning DataSource raises the change notification, which makes bound views pick
            // up the new tree.
            DataSource = mRootItem;
          }
          catch (Exception exp)
          {
            MainWindow.Instance.mAppLog.LogError("MessageNotification: TargetSelectedChanged error=" + exp.Message);
          }
          finally
          {
            Mouse.OverrideCursor = null;
          }

          break;
        #endregion
        #region CreateFolder
        case "createTargetRootFolder":
          try
          {
            var newFolderName = args as string;
            // Names with illegal characters are refused with a message box, and nothing is
            // created.
            if (BackupUtil.IsIllegalCharacter(newFolderName))
            {
              MessageBox.Show("A folder name can't contain any of the following characters: *\\/:*?\"<>|", SkinSettingsAccess.ProductName);
              return;
            }

            // Check if the name already exists    
            foreach (DirectoryDisplayItem child in mCurrentItem.ChildItems)
            {
              // The comparison is case-insensitive through ToUpper, so "Docs" is rejected when
              // "DOCS" exists.
              if (child.Name.ToUpper() == newFolderName.ToUpper())
              {
                MessageBox.Show("A folder with this name already exists.", SkinSettingsAccess.ProductName);
                return;
              }
            }

            // Exactly one separator is placed between the parent path and the new name. "C:\" plus
            // "New" gives "C:\New", and "C:\Data" plus "New" gives "C:\Data\New".
            var newPath = mCurrentItem.Path[mCurrentItem.Path.Length - 1] == '\\'
                            ? mCurrentItem.Path + newFolderName : mCurrentItem.Path + "\\" + newFolderName;
            // If creation throws, the catch logs the error, and no child is added to the tree.
            Directory.CreateDirectory(newPath);

            mCurrentItem.ChildItems.Add(new TargetDisplayItem(false)
            {
              Name = newFolderName,
              Path = newPath,
              Attrib = FileAttributes.Directory,
              NodeType = FolderViewModel.BrowserNodeType.DriveFolder,
              FolderIcon = "pack://application:,,,/AppImages;component/Images/FolderClosed.png"
            });

            // This runs later at Background priority, after the UI has processed the Add. It then
            // marks the last child, the one just added, as root level.
            Application.Current.Dispatcher.BeginInvoke(DispatcherPriority.Background, new ThreadStart(delegate // This is done to allow the list to refresh
            {
              mCurrentItem.ChildItems[mCurrentItem.ChildItems.Count - 1].IsRootLevel = true;
            }));
          }
          catch (Exception exp)
          {
            MainWindow.Instance.mAppLog.LogError("MessageNotification: CreateTargetRootFolder error=" + exp.Message);
          }

          break;
        #endregion CreateFolder
      }
    }

    /// <summary>The set target tree path.</summary>
    /// <param name="target">The target.</param>
    /// <param name="tabCount">The tab count.</param>
    public override void SetTargetTreePath(string target, int tabCount)
    {
      // Nothing happens until a targetChanged message has built the tree.
      if (mRootItem == null)
      {
        return;
      }

      // UNC paths and connected drive paths are handed to the expand callback. Dispatcher.Invoke
      // waits until the callback has finished on the UI thread. A lowercase (disconnected) path is
      // only shown as TargetPath.
      if (target[0] == '\\' || !char.IsLower(target[0]))
      {
        Application.Current.Dispatcher.Invoke(DispatcherPriority.Background, new ThreadStart(delegate // This is done to allow the list to refresh
        {
          this.mExpandTargetPathCallback?.Invoke(target, tabCount);
        }));
      }
      else
      {
        TargetPath = target;
      }

      // For drive paths, a drive that is not ready is recorded with its first letter lowercased.
      // For example, "E:\Backup" becomes "e:\Backup", which ItemSelected then treats as
      // disconnected.
      if (target[0] != '\\')
      {
        var di = new DriveInfo(target);
        if (!di.IsReady)
        {
          mDisconnectedPath = char.ToLower(target[0]) + target.Substring(1);
        }
      }

      // The same list is reassigned so that the DataSource notification refreshes the bindings.
      DataSource = mRootItem;
    }

    #endregion

    /// <summary>
    /// Gets the current item.
    /// </summary>
    /// <value>
    /// The current item.
    /// </value>
    public TargetDisplayItem CurrentItem
    {
      get { return mCurrentItem; }
      set
      {
        mCurrentItem = value;
        // CurrentItem raises a notification on every set, even when the same item is assigned
        // again.
        OnPropertyChanged(nameof(CurrentItem));
      }
    }

    /// <summary>Gets or sets the data source.</summary>
    /// <value>The data source.</value>
    public IList<TargetDisplayItem> DataSource
    {
      get
      {
        return mDataSource;
      }

      set
      {
        mDataSource = value;
        OnPropertyChanged("DataSource");
      }
    }

    /// <summary>
    /// Gets or sets the target path from TreeViewController.
    /// </summary>
    /// <value>
    /// The target path.
    /// </value>
    public string TargetPath
    {
      get
      {
        return _targetPath;
      }

      set
      {
        // TargetPath notifies only when the value actually changes, so repeated assignments cause
        // no extra UI updates.
        if (value == _targetPath)
        {
          return;
        }

        _targetPath = value;
        OnPropertyChanged("TargetPath");
      }
    }

    /// <summary>
    /// Gets the target path dis.
    /// </summary>
    /// <value>
    /// The target path dis.
    /// </value>
    public string TargetPathDis
    {
      get
      {
        return _targetPathDis;
      }

      set
      {
        // TargetPathDis also notifies only on a real change. ItemSelected sets it to the
        // disconnected note or clears it.
        if (value == _targetPathDis)
        {
          return;
        }

        _targetPathDis = value;
        OnPropertyChanged("TargetPathDis");
      }
    }
  }
}
