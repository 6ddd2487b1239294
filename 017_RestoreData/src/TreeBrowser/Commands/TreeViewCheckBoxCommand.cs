/*
 * Reports a folder checkbox toggle to the mediator. It reads the DirectoryDisplayItem's IsChecked
 * after the click and sends "folderChecked" when it is true, or "folderUnchecked" for any other
 * value. The command is always enabled.
 */
namespace RestoreData.TreeBrowser.Commands
{
    #region using...

    using System.Windows;
    using System.Windows.Markup;
    using RestoreData.TreeBrowser.Controllers;

    #endregion

    public class TreeViewCheckboxCommand : CommandBase<TreeViewCheckboxCommand>
    {
        public override void Execute(object parameter)
        {
            if ((parameter as DirectoryDisplayItem).IsChecked == true)
                Mediator.NotifyColleagues("folderChecked", parameter as DirectoryDisplayItem);
            else
                Mediator.NotifyColleagues("folderUnchecked", parameter as DirectoryDisplayItem);
        }

        public override bool CanExecute(object parameter)
        {
            return true;
        }
    }
}
