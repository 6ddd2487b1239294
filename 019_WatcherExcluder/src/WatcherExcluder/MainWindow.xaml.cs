/*
 * Lets the user choose folders to exclude from the file watcher. On opening, it loads the current
 * exclusions from WatcherList.xml, then pages through the schedule database, counting items per
 * parent folder outside the Windows folder and suggesting busy folders that are not yet excluded.
 * Adding writes each chosen folder as "folder\*.*" to both the XML file and the on-screen list,
 * and removing deletes the selected entry from both. Default rebuilds the file. These edits change
 * only the file; Apply stops and restarts the service's file watcher over the pipe.
 */
using Alphaleonis.Win32.Filesystem;
using BackupUtilities;
using Microsoft.Win32;
using Shared;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Security.AccessControl;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Xml;
using System.Xml.Linq;
using System.Xml.XPath;
using System.Xml.Xsl;

namespace WatcherExcluder
{
    /// <summary>
    /// Interaction logic for MainWindow.xaml
    /// </summary>
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Entries exactly as stored in WatcherList.xml, folder paths ending in "\*.*"; the
        /// constructor and Add_Click compare against this form.
        /// </summary>
        private ObservableCollection<string> mExcludePaths;
        private PipeClient mServicePipe = new PipeClient(PipeAccess.Service, Logging.LogFile.MainApp);
        /// <summary>
        /// Lower-cased once so that GetSqlItem can compare lower-cased item paths against it with
        /// StartsWith.
        /// </summary>
        private string winPath = BackupUtilities.Shared.GetSpecialFolderPath.GetWindowsFolder().ToLower();
        private ObservableCollection<FrequentItems> freqItems = new ObservableCollection<FrequentItems>();
        /// <summary>
        /// Item count per parent folder, filled by GetSqlItem while the constructor pages through
        /// the database.
        /// </summary>
        private Dictionary<string, int> freqPaths = new Dictionary<string, int>();

        public MainWindow()
        {
            SkinSettingsAccess.ReadSettings();
            InitializeComponent();

            string m = "Your entire system is constantly monitored for changes\r\nif you create a full-system backup. If applications are\r\nconstantly modifying the same folders and files, this can\r\nresult in reduced performance for your PC. To resolve this,\r\nyou can exclude these folders from the monitoring process.\r\n\r\nThis will only exclude folders from incremental backups\r\nand not full-system backups";
            PopupDialog pop = new PopupDialog(Shared.SkinSettingsAccess.ProductName, m, false);
            // ShowDialog blocks here, so the database scan below only starts after the user closes
            // the notice.
            pop.ShowDialog();

            // Exclusions must be loaded before the scan so that folders already excluded can be
            // left out of the suggestions.
            ReadWatcherExclusions();

            try
            {
                SqlItemQueue.SQLiteFiles database = new SqlItemQueue.SQLiteFiles(SqlItemQueue.SqlDatabaseType.SqlSchedule, null);
                database.mCallback = new SqlItemQueue.SQLiteFiles.MessageCallback(GetSqlItem);
                // frameWork is the page size and, through ref, the number of rows the last call
                // returned; a full page of 500 means more may follow. For 1,230 rows the calls
                // start at 0, 500 and 1000, and the loop ends after the third returns 230.
                int frameWork = 500;
                int start = 0;
                while (frameWork == 500)
                {
                    // A return value of 1223 stops paging at once, without advancing start.
                    if (database.GetSqlItem(Guid.Empty, -1, start, 500, SqlItemQueue.DatabaseAccessOptions.DatabaseNone, SqlItemQueue.DatabaseQueryOrder.Ascending, ref frameWork) == 1223)
                        break;

                    start += frameWork;
                }

                foreach (var item in freqPaths)
                {
                    // At first only folders with more than 50 items are suggested, skipping those
                    // already excluded as "folder\*.*"; with counts A=120 and B=7, only A is
                    // listed.
                    if (item.Value > 50 && !mExcludePaths.Contains(item.Key + "\\*.*"))
                    {
                        freqItems.Add(new FrequentItems()
                        {
                            Path = item.Key,
                            Count = item.Value
                        });
                    }
                }

                // If no folder passes the threshold, every folder not yet excluded is listed
                // instead, so the list is not empty whenever the scan counted anything new.
                if (freqItems.Count == 0)
                {
                    foreach (var item in freqPaths)
                    {
                        if (!mExcludePaths.Contains(item.Key + "\\*.*"))
                        {
                            freqItems.Add(new FrequentItems()
                            {
                                Path = item.Key,
                                Count = item.Value
                            });
                        }
                    }
                }

                // The sorted view is a lazy query over freqItems, and it is re-enumerated when
                // DataContext is reset, as Add_Click does.
                FrequentPaths.DataContext = freqItems.OrderByDescending(c => c.Count);
            }
            catch (Exception) { }
        }

        /// <summary>
        /// A row in the suggestions list. IsChecked is a plain field that CheckBox_Click sets and
        /// Add_Click reads and clears.
        /// </summary>
        class FrequentItems
        {
            public bool IsChecked;
            public string Path { get; set; }
            public int Count { get; set; }
        }

        /// <summary>
        /// DragMove lets the user move the borderless window by pressing anywhere that raises this
        /// event.
        /// </summary>
        private void Window_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            base.OnMouseLeftButtonDown(e);
            DragMove();
        }

        /// <summary>
        /// The collection is created before the file is loaded, so if WatcherList.xml is missing or
        /// invalid, mExcludePaths stays empty rather than null, though ExcludedPaths is then not
        /// rebound. Each "path" child of the root becomes one entry, in file order.
        /// </summary>
        private void ReadWatcherExclusions()
        {
            try
            {
                XmlDocument x = new XmlDocument();
                mExcludePaths = new ObservableCollection<string>();
                x.Load(Logging.GetAppPath(false) + "\\WatcherList.xml");
                foreach (XmlNode node in x.DocumentElement.SelectNodes("path"))
                {
                    mExcludePaths.Add(node.InnerText);
                }

                ExcludedPaths.ItemsSource = mExcludePaths;
            }
            catch (Exception) { }
        }

        /// <summary>
        /// Callback the database runs for each item. Paths that contain "?" or lie under the
        /// Windows folder are skipped; for the rest, the parent folder is counted. The test uses
        /// lower case, but the key keeps the item's own casing, so C:\Data and c:\data count
        /// separately. It always returns -1.
        /// </summary>
        private int GetSqlItem(ref SqlItemQueue.SQLiteFileItem msg)
        {
            try
            {
                var path = msg.Path.ToLower();
                if (!path.Contains("?") && !path.StartsWith(winPath))
                {
                    path = Alphaleonis.Win32.Filesystem.Path.GetDirectoryName(msg.Path);
                    if (!freqPaths.ContainsKey(path))
                    {
                        freqPaths.Add(path, 1);
                    }
                    else
                    {
                        freqPaths[path] += 1;
                    }


                }

            }
            catch (Exception) { }


            return -1;
        }

        /// <summary>
        /// The process is killed right after Shutdown, so it ends here without waiting for further
        /// shutdown work.
        /// </summary>
        private void Exit_Click(object sender, RoutedEventArgs e)
        {
            System.Windows.Application.Current.Shutdown();
            System.Diagnostics.Process.GetCurrentProcess().Kill();
        }

        private void Add_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // Checked paths are gathered first, because the loop below removes items from
                // freqItems, and removing while enumerating it would throw.
                List<string> sl = new List<string>();
                foreach (FrequentItems fi in freqItems)
                {
                    if (fi.IsChecked)
                    {
                        sl.Add(fi.Path);
                        fi.IsChecked = false;
                    }
                }

                XDocument sXml = XDocument.Load(Logging.GetAppPath(false) + "\\WatcherList.xml");
                foreach (string path in sl)
                {
                    // New entries go to the end of the file but to the top of the on-screen list,
                    // in the "\*.*" form that the constructor's exclusion check looks for.
                    sXml.Root.Add(new XElement("path", path + "\\*.*"));
                    mExcludePaths.Insert(0, path + "\\*.*");
                    FrequentItems fi = freqItems.Where(x => x.Path == path).First();
                    freqItems.Remove(fi);
                }
                // The file is saved once, after all additions; if saving throws, the exception is
                // swallowed after the on-screen lists have already changed.
                sXml.Save(Logging.GetAppPath(false) + "\\WatcherList.xml");

                // refresh observable collection
                FrequentPaths.DataContext = null;
                FrequentPaths.DataContext = freqItems.OrderByDescending(c => c.Count);
            }
            catch (Exception) { }
        }

        private void Remove_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                XDocument xDoc = XDocument.Load(Logging.GetAppPath(false) + "\\WatcherList.xml");
                // Every "path" element anywhere in the file whose text equals the selection is
                // removed, duplicates included; with nothing selected, the selection is null and
                // nothing matches.
                xDoc.Descendants("path").Where(node => node != null && node.Value == (string)ExcludedPaths.SelectedItem).ToList().ForEach(x => x.Remove());
                xDoc.Save(Logging.GetAppPath(false) + "\\WatcherList.xml");
                mExcludePaths.Remove((string)ExcludedPaths.SelectedItem);
                // Clearing and resetting ItemsSource forces the list box to redraw from the
                // collection.
                ExcludedPaths.ItemsSource = null;
                ExcludedPaths.ItemsSource = mExcludePaths;

            }
            catch (Exception) { }
        }

        private void Default_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // The file at GetWatcherListPath is deleted, rebuilt by CreateExclusionList and
                // reloaded; ReadWatcherExclusions replaces mExcludePaths with a new collection and
                // rebinds it.
                Alphaleonis.Win32.Filesystem.File.Delete(Logging.GetWatcherListPath());
                BackupUtilities.BackupConfig.Instance.CreateExclusionList(true);
                ReadWatcherExclusions();
            }
            catch (Exception) { }
        }

        private void Apply_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // Saving exclusions does not touch the running watcher; Apply stops it and, after
                // a 500 ms pause on the UI thread, starts it again through the service pipe.
                PipeServer.MessageStruct fm = new PipeServer.MessageStruct();
                fm.id = PipeServer.MessageFlag.StopFileWatcher;
                mServicePipe.SendMessage(fm);
                Thread.Sleep(500);
                fm.id = PipeServer.MessageFlag.StartFileWatcher;
                mServicePipe.SendMessage(fm);
            }
            catch (Exception) { }
        }

        private void CheckBox_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // The check box's DataContext is its row, whose state is copied to IsChecked. If
                // IsChecked is null, .Value throws and the row keeps its old state.
                CheckBox cb = sender as CheckBox;
                FrequentItems fi = cb.DataContext as FrequentItems;
                fi.IsChecked = cb.IsChecked.Value;
            }
            catch (Exception) { }
        }
    }
}
