/*
 * Forwards a list-view checkbox click to the mediator as "fileItemChecked" with the
 * FileDisplayItem, or with null for any other parameter type. CanExecute always returns true.
 */
namespace RestoreData.TreeBrowser.Commands
{
    #region using...

    using System.Windows;
    using System.Windows.Markup;
    using RestoreData.TreeBrowser.Controllers;

    #endregion

    public class ListViewCheckboxCommand : CommandBase<ListViewCheckboxCommand>
    {
        public override void Execute(object parameter)
        {
            Mediator.NotifyColleagues("fileItemChecked", parameter as FileDisplayItem);
        }

        public override bool CanExecute(object parameter)
        {
            return true;
        }
    }
}
