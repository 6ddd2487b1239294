using System.ComponentModel;

namespace FolderBrowser
{
    /// <summary>
    /// Base of the browser view models: raises PropertyChanged for the bindings.
    /// </summary>
    public class ViewModelBase : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;

        protected void OnPropertyChanged(string propertyName)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}
