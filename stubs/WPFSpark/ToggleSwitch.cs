// Stands in for WPFSpark's ToggleSwitch control. The callers set no attribute of their own on it:
// they use only IsChecked, Checked, Unchecked, Click, IsEnabled and layout properties, which all
// come from ToggleButton, so the stand-in is a plain ToggleButton.
using System.Windows.Controls.Primitives;

namespace WPFSpark
{
    public class ToggleSwitch : ToggleButton
    {
    }
}
