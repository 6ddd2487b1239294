/*
 * Tree node for the target-folder browser that adds a node kind, an expansion flag and a folder
 * icon URI to a directory item. It raises change notifications so bound tree views update:
 * IsExpanded only when the value actually changes, FolderIcon on every set.
 */
namespace RestoreData.TreeBrowser.Controllers
{
  using System.ComponentModel;
  using FolderViewModel = FolderBrowser.FolderViewModel;

  public class TargetDisplayItem : DirectoryDisplayItem, INotifyPropertyChanged
  {
    private string _folderIcon;

    private bool _isExpanded;

    public TargetDisplayItem(bool rootItem)
      : base(rootItem) { }

    public FolderViewModel.BrowserNodeType NodeType { get; set; }

    public bool IsExpanded
    {
      get
      {
        return _isExpanded;
      }

      set
      {
        if (value == _isExpanded)
        {
          return;
        }

        _isExpanded = value;
        OnPropertyChanged("IsExpanded");
      }
    }

    public string FolderIcon
    {
      get
      {
        return _folderIcon;
      }

      set
      {
        _folderIcon = value;
        OnPropertyChanged("FolderIcon");
      }
    }
  }
}
