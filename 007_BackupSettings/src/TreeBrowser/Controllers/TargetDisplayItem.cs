/*
 * Tree node for a target folder that adds an expand flag and an icon path to DirectoryDisplayItem,
 * raising change notifications through the base class's OnPropertyChanged so bound views update
 * when either changes.
 */
using System.Windows.Controls;
using System.Windows.Threading;
using FolderBrowser;
using System.ComponentModel;
using System.Windows;
using BackupUtilities;

namespace BackupSettings.TreeBrowser.Controllers
{
    public class TargetDisplayItem : DirectoryDisplayItem, INotifyPropertyChanged
    {

        private string _folderIcon;
        public FolderViewModel.BrowserNodeType NodeType { get; set; }

        public TargetDisplayItem(bool rootItem) : base(rootItem)
        {
        }

        private bool _isExpanded;
        public bool IsExpanded
        {
            get => _isExpanded;
            set
            {
                // Setting the same value again is ignored, so only real expand or collapse changes
                // notify the view.
                if (value == _isExpanded) return;
                _isExpanded = value;
                OnPropertyChanged("IsExpanded");
            }
        }


        public string FolderIcon
        {
            get => _folderIcon;
            // Unlike IsExpanded, every assignment notifies, even when the value is unchanged.
            set
            {
                _folderIcon = value;
                OnPropertyChanged("FolderIcon");
            }
        }
    }
}
