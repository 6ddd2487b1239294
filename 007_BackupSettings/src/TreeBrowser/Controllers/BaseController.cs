using System.Collections.Generic;
using System.ComponentModel;

namespace BackupSettings.TreeBrowser.Controllers
{
    /// <summary>
    /// A controller of the job browser: a mediator colleague whose view binds to it. The IColleague
    /// calls a controller does not take part in return nothing.
    /// </summary>
    public abstract class BaseController : IColleague, INotifyPropertyChanged
    {
        private readonly Mediator mMediator = new Mediator();

        public Mediator Mediator
        {
            get { return mMediator; }
        }

        public event PropertyChangedEventHandler PropertyChanged;

        protected void OnPropertyChanged(string propertyName)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        public abstract void MessageNotification(string message, object args);

        public virtual List<string> GetSourceTreeItems()
        {
            return new List<string>();
        }

        public virtual string GetDisconnectedPath()
        {
            return string.Empty;
        }

        public virtual void SetSourceTreeItems(List<string> items)
        {
        }

        public virtual void SetTargetDriveItem(string target)
        {
        }

        public virtual string GetTargetTreePath()
        {
            return string.Empty;
        }

        public virtual void SetTargetTreePath(string target, int tabCount)
        {
        }
    }
}
