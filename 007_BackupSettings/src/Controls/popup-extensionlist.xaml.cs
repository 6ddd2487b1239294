/*
 * Keeps a tree of file extensions, grouped under pictures, docs, music, video and other, in step
 * with the XML extension list at Logging.GetCdpExtensionListPath(). Checkbox states live in static
 * lists on ExtensionViewModel and are written into each entry's sel element by position through
 * FlushSelectionChanges. AddExtension and RemoveExtension edit only the other group and the root's
 * newcount element, save the file, then rebuild the tree by swapping in a new ObjectDataProvider
 * that calls ExtensionViewModel.CreateExtensionList. After each edit the tree is walked to expand
 * and scroll to the affected item, and the static WasChangeMade flag records that the user changed
 * anything.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Xml;
using System.Windows.Data;
using BackupSettings.DataAccess;
using Shared;
using System.Threading;
using System.Windows.Threading;
using BackupSettings.Resources;

namespace BackupSettings.Controls
{
    /// <summary>
    /// Interaction logic for Popup_ExtensionList.xaml
    /// </summary>
    public partial class Popup_ExtensionList : UserControl
    {
        private static Logging mLog = MainWindow.mAppLog;
        /// <summary>
        /// Static, so it outlives the control; the constructor resets it to false, and adding,
        /// removing, checking or unchecking sets it to true.
        /// </summary>
        public static Boolean WasChangeMade = false;

        // use this so we can access the Bring into view function
        public class MyVirtualizingStackPanel : VirtualizingStackPanel
        {
            /// <summary>
            /// Publically expose BringIndexIntoView.
            /// </summary>
            public void BringIntoView(int index)
            {
                // BringIndexIntoView is protected on VirtualizingStackPanel, so this subclass is
                // the only way to call it from outside the panel.
                this.BringIndexIntoView(index);
            }
        }

        public Popup_ExtensionList()
        {
            this.InitializeComponent();
            WasChangeMade = false;

            // Deferred to Background priority because the tree's item containers are not generated
            // until after layout, and ContainerFromIndex returns null before then; this expands
            // the first top-level group once it exists.
            Application.Current.Dispatcher.BeginInvoke(DispatcherPriority.Background, new ThreadStart(() =>
            {
                ((TreeViewItem)ExtensionTree.ItemContainerGenerator.ContainerFromIndex(0)).IsExpanded = true;
            }));
        }

        /// <summary>
        /// Reads the file, copies every group's checkbox states into it and saves it again; a
        /// failure to load is logged and the update step then fails into its own catch, so nothing
        /// is saved.
        /// </summary>
        public void FlushSelectionChanges()
        {
            XmlDocument doc = null;
            XmlNode node = null;

            // handle error opening the Xml file
            try
            {
                doc = new XmlDocument();
                doc.Load(Logging.GetCdpExtensionListPath());
            }
            catch (Exception err)
            {
                mLog.LogError("FlushSelectionChanges: Exception error opening extension list=" + err.Message);
            }

            try
            {
                node = doc.DocumentElement["pictures"];
                UpdateExtensionSelectionByList(node, ExtensionViewModel.mPicExtensionList, ExtensionViewModel.picCount);

                node = doc.DocumentElement["docs"];
                UpdateExtensionSelectionByList(node, ExtensionViewModel.mDocExtensionList, ExtensionViewModel.docCount);

                node = doc.DocumentElement["music"];
                UpdateExtensionSelectionByList(node, ExtensionViewModel.mMusExtensionList, ExtensionViewModel.musCount);

                node = doc.DocumentElement["video"];
                UpdateExtensionSelectionByList(node, ExtensionViewModel.mVidExtensionList, ExtensionViewModel.vidCount);

                node = doc.DocumentElement["other"];
                UpdateExtensionSelectionByList(node, ExtensionViewModel.mNewExtensionList, ExtensionViewModel.newCount);

                doc.Save(Logging.GetCdpExtensionListPath());
            }
            catch (Exception err)
            {
                mLog.LogError("FlushSelectionChanges: Exception error setting selection values=" + err.Message);
            }

        }

        /// <summary>
        /// Matching is by position only: the idx-th view model writes the idx-th child of the group
        /// node, so the file's entry order must match the list order and the node needs at least
        /// listCount children, each with a sel element. A checked item writes "1"; any other
        /// IsChecked value writes "0".
        /// </summary>
        public void UpdateExtensionSelectionByList(XmlNode node, List<ExtensionViewModel> evm, uint listCount)
        {
            // manually update the checkbox state in the XML doc
            for (int idx = 0; idx < listCount; idx++)
            {
                if (evm[idx].IsChecked == true)
                    node.ChildNodes[idx]["sel"].InnerText = "1";
                else
                    node.ChildNodes[idx]["sel"].InnerText = "0";
            }

        }
        /// <summary>
        /// Adds an extension to the other group unless its name already exists in any group, then
        /// rebuilds the tree and scrolls to the extension.
        /// </summary>
        public void AddExtension(String extension)  
        {
            Boolean foundExt = false;
            XmlDocument doc = null;
            XmlNode node = null;
            XmlElement root = null;
            WasChangeMade = true;

            try
            {
                doc = new XmlDocument();
                doc.Load(Logging.GetCdpExtensionListPath());

                root = doc.DocumentElement;
                node = root["pictures"];
            }
            catch (Exception err)
            {
                mLog.LogError("AddExtension: Exception error opening extension list=" + err.Message);
            }

            // manually search for duplicates
            try
            {
                // Walks from the pictures element through every following sibling of the root, so
                // later groups are searched too; elements without ext children, such as newcount,
                // are passed over because node["ext"] is null.
                while (node != null)
                {
                    XmlNode node2 = node["ext"];

                    while (node2 != null)
                    {
                        // Exact, case-sensitive comparison of the name text against the argument.
                        if (node2["name"].InnerText.Equals(extension))
                        {
                           MessageBox.Show(AppStrings.Cdp_ExtExists, SkinSettingsAccess.ProductName);
                            foundExt = true;
                            // Leaves only the inner loop; the outer loop still visits the
                            // remaining groups.
                            break;
                        }
                        node2 = node2.NextSibling;
                    }
                    node = node.NextSibling;
                }
            }
            catch (Exception err)
            {
                mLog.LogError("AddExtension: Exception error searching for duplicates=" + err.Message);
            }

            try
            {
                // create the xml
                if (!foundExt)
                {
                    node = root["other"];

                    // The root's newcount text is parsed, incremented and written back, so "4"
                    // becomes "5".
                    UInt32 cnt = Convert.ToUInt32(root["newcount"].InnerText);
                    XmlElement newCount = root["newcount"];
                    newCount.InnerText = (++cnt).ToString();

                    XmlNode node1 = doc.CreateElement("ext");
                    node.AppendChild(node1);

                    XmlNode node2 = doc.CreateElement("name"); // node2 - extension name
                    node2.InnerText = extension;
                    node1.AppendChild(node2);

                    XmlNode node3 = doc.CreateElement("sel"); // node3 - is selected
                    // A newly added extension starts out selected, with an empty description.
                    node3.InnerText = "1";
                    node1.AppendChild(node3);

                    XmlNode node4 = doc.CreateElement("desc"); // node4 - description
                    node4.InnerText = "";
                    node1.AppendChild(node4);

                    doc.Save(Logging.GetCdpExtensionListPath());
                }
            }
            catch (Exception err)
            {
                mLog.LogError("AddExtension: Exception error creating extension '" + extension + "' =" + err.Message);
            }

            if (!foundExt)
            {
                try
                {
                    // Runs after the new entry is saved, so the current checkbox states are
                    // written into the file that already holds the new entry.
                    FlushSelectionChanges();

                    // Clearing DataContext first makes the bindings drop the old list;
                    // DeferRefresh holds off the provider's query until both ObjectType and
                    // MethodName are set, so CreateExtensionList runs once.
                    this.DataContext = null;
                    ObjectDataProvider valLink = new ObjectDataProvider();
                    using (valLink.DeferRefresh())
                    {
                        valLink.ObjectType = typeof(ExtensionViewModel);
                        valLink.MethodName = "CreateExtensionList";
                    }

                    this.DataContext = valLink;
                }
                catch (Exception err)
                {
                    mLog.LogError("AddExtension: Exception error resetting data context=" + err.Message);
                }
            }

            // Runs even when the extension was a duplicate, so the existing entry is shown
            // instead.
            BringTreeViewItemIntoView(ExtensionTree, extension);

        }

        /// <summary>
        /// Removes the first entry named extension from the other group only, decrements newcount,
        /// saves, rebuilds the tree and scrolls to the Other group; a name that is not found shows
        /// a message and nothing is saved.
        /// </summary>
        public void RemoveExtension(String extension)
        {
            Boolean foundExt = false;
            XmlDocument doc = null;
            XmlNode node = null;
            XmlElement root = null;
            WasChangeMade = true;

            try
            {
                // The checkbox state is written while the view models still match the file's
                // entries by index, before the entry is removed.
                FlushSelectionChanges();

                doc = new XmlDocument();
                doc.Load(Logging.GetCdpExtensionListPath());
                root = doc.DocumentElement;

                // The path fixes the root element name as extensionlist and limits removal to
                // user-added entries under other.
                foreach (XmlNode extNode in doc.SelectNodes("/extensionlist/other/ext"))
                {
                    XmlElement nameNode = extNode["name"];
                    if (nameNode != null && nameNode.InnerText == extension)
                    {
                        node = extNode;
                        break;
                    }
                }

                if(node != null)
                {
                    foundExt = true;
                    node.ParentNode.RemoveChild(node);

                    UInt32 cnt = Convert.ToUInt32(root["newcount"].InnerText);
                    XmlElement newCount = root["newcount"];
                    // Decrementing keeps newcount equal to the number of entries under other, so
                    // "5" becomes "4".
                    newCount.InnerText = (--cnt).ToString();

                    doc.Save(Logging.GetCdpExtensionListPath());
                }
                else
                {
                    MessageBox.Show(AppStrings.Cdp_ExtMissing, SkinSettingsAccess.ProductName);
                }
            }
            catch (Exception err)
            {
                mLog.LogError("AddExtension: Exception error opening extension list=" + err.Message);
            }

            // reinitialize the treeview representation
            if (foundExt)
            {
                try
                {
                    this.DataContext = null;
                    ObjectDataProvider valLink = new ObjectDataProvider();
                    using (valLink.DeferRefresh())
                    {
                        valLink.ObjectType = typeof(ExtensionViewModel);
                        valLink.MethodName = "CreateExtensionList";
                    }

                    this.DataContext = valLink;
                }
                catch (Exception err)
                {
                    mLog.LogError("AddExtension: Exception error resetting data context=" + err.Message);
                }
            }

            BringTreeViewItemIntoView(ExtensionTree, "Other");
        }

        /// <summary>
        /// Depth-first search of the tree's generated containers for a header whose
        /// ExtensionViewModel Name equals item; the match is expanded and scrolled into view, and
        /// any exception is logged rather than thrown.
        /// </summary>
        private void BringTreeViewItemIntoView(ItemsControl container, String item)
        {
           
            try
            {
                if (container != null)
                {
                    container.ApplyTemplate();
                    // Looks for an ItemsPresenter named ItemsHost in the template; when absent,
                    // the visual tree is searched, with one forced layout pass if the first search
                    // finds nothing.
                    ItemsPresenter itemsPresenter = (ItemsPresenter)container.Template.FindName("ItemsHost", container);
                    if (itemsPresenter != null)
                    {
                        // ensures that the ItemsPresenter has been generated
                        itemsPresenter.ApplyTemplate();
                    }
                    else
                    {
                        // The Tree template has not named the ItemsPresenter, so walk the descendents and find the child.
                        itemsPresenter = FindVisualChild<ItemsPresenter>(container);
                        if (itemsPresenter == null)
                        {
                            container.UpdateLayout();
                            itemsPresenter = FindVisualChild<ItemsPresenter>(container);
                        }
                    }

                    // The presenter's first visual child is the panel that hosts the item
                    // containers.
                    Panel itemsHostPanel = (Panel)VisualTreeHelper.GetChild(itemsPresenter, 0);
                    // Ensure that the generator for this panel has been created
                    var test4 = itemsHostPanel.Children;

                    MyVirtualizingStackPanel virtualizingPanel = itemsHostPanel as MyVirtualizingStackPanel;

                    for (int i = 0, count = container.Items.Count; i < count; i++)
                    {
                        TreeViewItem subContainer;
                        if (virtualizingPanel != null)
                        {
                            subContainer = (TreeViewItem)container.ItemContainerGenerator.ContainerFromIndex(i);
                        }
                        else
                        {
                            subContainer = (TreeViewItem)container.ItemContainerGenerator.ContainerFromIndex(i);
                        }

                        // Containers that are virtualized away or not yet generated come back null
                        // and are skipped, so items inside collapsed groups may not be reached.
                        if (subContainer != null)
                        {
                           
                            if (subContainer != null && ((ExtensionViewModel)(subContainer.Header)).Name == item)
                            {
                                subContainer.SetValue(TreeViewItem.IsExpandedProperty, true);
                                subContainer.BringIntoView();

                                // A match stops the search at this level; otherwise the search
                                // recurses into the child's own items.
                                break;
                            }
                            else
                            {
                                // Search the next level for the object.
                                BringTreeViewItemIntoView(subContainer, item);
                            }
                        }
                    }
                }
            }
            catch(Exception err)
            {
                mLog.LogError("BringTreeViewItemIntoView: Exception error=" + err.Message);
            }
            return;
        }

        /// <summary>
        /// Pre-order depth-first search of the visual tree that returns the first element of type
        /// T, or null when none is found.
        /// </summary>
        private T FindVisualChild<T>(Visual visual) where T : Visual
        {
            for (int i = 0; i < VisualTreeHelper.GetChildrenCount(visual); i++)
            {
                Visual child = (Visual)VisualTreeHelper.GetChild(visual, i);
                if (child != null)
                {
                    T correctlyTyped = child as T;
                    if (correctlyTyped != null)
                    {
                        return correctlyTyped;
                    }

                    T descendent = FindVisualChild<T>(child);
                    if (descendent != null)
                    {
                        return descendent;
                    }
                }
            }
            return null;
        }

        /// <summary>
        /// The checkbox handlers only raise WasChangeMade; the states reach the file through
        /// FlushSelectionChanges.
        /// </summary>
        private void cbExtSelect_Checked(object sender, RoutedEventArgs e)
        {
            WasChangeMade = true;
        }

        private void cbExtSelect_Unchecked(object sender, RoutedEventArgs e)
        {
            WasChangeMade = true;
        }
    }
}
