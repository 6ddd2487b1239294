using System;
using System.Windows;
using System.Windows.Input;

namespace BackupSettings.Shared
{
    /// <summary>
    /// Helper class used to prevent non-numerical input in a text box
    /// </summary>
    public class NumberTextBox : System.Windows.Controls.TextBox
    {
        static NumberTextBox()
        {
            // A class handler registered in the static constructor applies to every NumberTextBox
            // instance, and only once.
            EventManager.RegisterClassHandler(typeof(NumberTextBox), DataObject.PastingEvent, new DataObjectPastingEventHandler((sender, e) =>
            {
                //On default e.Handle = true and else it will paste an empty string
                if (!IsDataValid(e.DataObject))
                {
                    // An invalid paste is replaced with empty text and left unhandled, which lets
                    // the paste proceed and insert nothing.
                    DataObject d = new DataObject();
                    d.SetText(string.Empty);
                    e.DataObject = d;
                    e.Handled = false;
                }
            }));
        }

        protected override void OnDrop(DragEventArgs e)
        {
            // Marking the drop handled before base.OnDrop is how this override keeps invalid data
            // from being inserted.
            e.Handled = !IsDataValid(e.Data);
            base.OnDrop(e);
        }
        protected override void OnDragOver(DragEventArgs e)
        {
            if (!IsDataValid(e.Data))
            {
                e.Handled = true;
                e.Effects = DragDropEffects.None;
            }
            // Calls base.OnDragEnter, not base.OnDragOver.
            base.OnDragEnter(e);
        }

        /// <summary>
        /// Helper function to prevent pasting of anything else but numbers
        /// </summary>
        /// <param name="data"></param>
        /// <returns></returns>
        private static bool IsDataValid(IDataObject data)
        {
            //accept only positive whole numbers
            bool isValid = false;
            if (data != null)
            {
                string text = data.GetData(DataFormats.Text) as string;
                // The check runs on the pasted text alone, not on the text that would result after
                // the paste; for example, pasting "5" into "0" gives "05".
                if (!String.IsNullOrEmpty(text?.Trim()))
                {
                    int inum = -1;
                    // TryParse accepts surrounding whitespace and a leading "+", so " +7 " is
                    // accepted, while "0", "-3" and values above Int32.MaxValue are rejected.
                    if (Int32.TryParse(text, out inum))
                    {
                        if (inum > 0)
                            isValid = true;
                    }
                }
            }

            return isValid;
        }


        /// <summary>
        /// Only digits and back arrow
        /// </summary>
        /// <param name="e"></param>
        protected override void OnKeyDown(KeyEventArgs e)
        {
            // Only digit keys and Backspace pass; Delete, arrow and Tab keys are also suppressed.
            // The base OnKeyDown is never called, and shifted digit keys such as "!" still pass
            // this check.
            if ((e.Key >= Key.D0 && e.Key <= Key.D9) || (e.Key >= Key.NumPad0 && e.Key <= Key.NumPad9) || e.Key == Key.Back)
            {
                // fine, it's a digit or BackSpace
            }
            else
            {
                e.Handled = true;   //remove character from text box
            }
        }
    }
}
