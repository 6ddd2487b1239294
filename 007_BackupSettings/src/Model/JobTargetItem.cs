using System.ComponentModel;
using BackupSettings.Resources;
using BackupSettings.TreeBrowser;

namespace BackupSettings.Model
{
    /// <summary>
    /// One tab of the job browser: a target with its sources, or (isTarget false) the narrow
    /// placeholder tab that adds one. Each tab has its own mediator table.
    /// </summary>
    public class JobTargetItem : INotifyPropertyChanged
    {
        public int mTabIndex;
        public double mTabWidth;
        private string mTabCaption;
        private bool mIsTabSelected;

        public JobTargetItem(int tabIndex, bool isTarget)
        {
            mTabIndex = tabIndex;
            mTabWidth = isTarget ? 150 : 40;
            mTabCaption = isTarget ? AppStrings.ItemBrowser_BackupTab + tabIndex : string.Empty;
            new Mediator().AddInstance();
        }

        public event PropertyChangedEventHandler PropertyChanged;

        private void OnPropertyChanged(string name)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
        }

        public int TabIndx
        {
            get { return mTabIndex; }
            set { mTabIndex = value; OnPropertyChanged("TabIndx"); }
        }

        public double TabWidth
        {
            get { return mTabWidth; }
            set { mTabWidth = value; OnPropertyChanged("TabWidth"); }
        }

        public string TabCaption
        {
            get { return mTabCaption; }
            set { mTabCaption = value; OnPropertyChanged("TabCaption"); }
        }

        public bool IsTabSelected
        {
            get { return mIsTabSelected; }
            set { mIsTabSelected = value; OnPropertyChanged("IsTabSelected"); }
        }

        /// <summary>The tab's content: the job browser's view of its sources and target.</summary>
        public object TabView { get; set; }
    }
}
