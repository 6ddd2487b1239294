/*
 * Asks a TargetRootController to create a folder by calling its mCreateFolderCallback with its
 * CurrentItem. The command parameter must be that controller, and the command is always enabled.
 */
namespace RestoreData.TreeBrowser.Commands
{
    #region using...

    using System.Windows;
    using System.Windows.Markup;
    using RestoreData.TreeBrowser.Controllers;

    #endregion

    public class TargetRootAddFolderCommand : CommandBase<TargetRootAddFolderCommand>
    {
        public override void Execute(object parameter)
        {
            TargetRootController trc = parameter as TargetRootController;

            // Call our target directory to create a new folder here
            trc.mCreateFolderCallback(trc.CurrentItem);
        }

        public override bool CanExecute(object parameter)
        {
            return true;
        }
    }
}
