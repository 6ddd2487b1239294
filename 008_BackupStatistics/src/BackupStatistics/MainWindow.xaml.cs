using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using BackupStatistics.Resources;
using BackupUtilities;
using Shared;
using SqlItemQueue;

namespace BackupStatistics
{
    /// <summary>
    /// The backup history: the report the server adds after every run and, for one run, the
    /// files it backed up.
    /// </summary>
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Set when the window is built; Main logs startup failures here when it exists.
        /// </summary>
        public static Logging mLog = null;

        // Backed-up files are recorded in the backup list and moved to one of the histories after
        // a successful incremental run.
        private static readonly SqlDatabaseType[] mFileDatabases =
            { SqlDatabaseType.SqlBackup, SqlDatabaseType.SqlHistory, SqlDatabaseType.SqlHistoryCdp };

        private List<BackupReport> mReports = new List<BackupReport>();

        public MainWindow()
        {
            mLog = new Logging(Logging.LogFile.BackupStats);

            InitializeComponent();
            SkinSettingsAccess.ReadSettings();

            Title = StatStrings.Title_Recent;
            columnDate.Header = StatStrings.Column_BackupDate;
            columnJob.Header = StatStrings.Column_BackupJob;
            columnType.Header = StatStrings.Column_BackupType;
            columnResult.Header = StatStrings.Column_BackupResult;
            columnTo.Header = StatStrings.Column_BackupTo;
            columnFileTotal.Header = StatStrings.Column_FileTotal;
            columnByteTotal.Header = StatStrings.Column_ByteTotal;
            columnFileNames.Header = StatStrings.Column_FileNames;
            columnSize.Header = StatStrings.Column_Size;
            btnViewResults.Content = StatStrings.Button_ViewBackupResults;
            btnViewList.Content = StatStrings.Button_ViewBackupList;
            btnClear.Content = StatStrings.Button_ClearResults;

            ReadReports();
            ShowList(false);
        }

        /// <summary>
        /// Reads every report row, newest first.
        /// </summary>
        private void ReadReports()
        {
            List<BackupReport> reports = new List<BackupReport>();
            SQLiteReports database = new SQLiteReports(SqlDatabaseType.SqlReports, mLog);

            // The callback runs while the report database is locked: it only collects the rows.
            database.mCallback = msg => { reports.Add(new BackupReport(msg, BackupConfig.Instance)); return true; };
            database.GetSqlItem(int.MaxValue, false);

            mReports = reports;
            lvReports.ItemsSource = mReports;
            mLog.LogText("ReadReports: " + mReports.Count + " backup reports found");
        }

        /// <summary>
        /// Lists the files the run backed up: the job's rows whose backup date falls between the
        /// run's start and end.
        /// </summary>
        private void ReadFiles(BackupReport report)
        {
            List<object> files = new List<object>();
            DateTime start, end, saved;
            bool dated = DateTime.TryParse(report.Item.StartDate, out start) & DateTime.TryParse(report.Item.EndDate, out end);

            foreach (SqlDatabaseType type in mFileDatabases)
            {
                SQLiteFiles database = new SQLiteFiles(type, mLog);
                database.mCallback = (ref SQLiteFileItem msg) =>
                {
                    if (!dated || (DateTime.TryParse(msg.BackupDate, out saved) && saved >= start && saved <= end))
                        files.Add(new { FileName = msg.Path, FileSize = msg.Size.ToFileSize() });
                    return 0;
                };
                for (int first = 0, qty = 500; qty == 500; first += qty)
                    database.GetSqlItem(report.Item.SetGuid, -1, first, 500, DatabaseAccessOptions.ReadOnly, DatabaseQueryOrder.Ascending, ref qty);
            }

            lvFiles.ItemsSource = files;
        }

        /// <summary>
        /// Shows the results list, or with details the files of the selected run.
        /// </summary>
        private void ShowList(bool details)
        {
            lvReports.Visibility = details ? Visibility.Collapsed : Visibility.Visible;
            lvFiles.Visibility = details ? Visibility.Visible : Visibility.Collapsed;
            btnViewResults.Visibility = lvReports.Visibility;
            btnClear.Visibility = lvReports.Visibility;
            btnViewList.Visibility = lvFiles.Visibility;

            tbCaption.Text = details ? StatStrings.Title_Reports : StatStrings.Title_Recent;
            tbEmptyList.Text = details ? StatStrings.EmptyList_Files : StatStrings.EmptyList_Reports;
            tbEmptyList.Visibility = (details ? lvFiles.Items.Count : lvReports.Items.Count) == 0 ? Visibility.Visible : Visibility.Collapsed;
            btnClear.IsEnabled = mReports.Count != 0;
        }

        private void lvReports_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            btnViewResults.IsEnabled = lvReports.SelectedItem != null;
        }

        private void btnViewResults_Click(object sender, RoutedEventArgs e)
        {
            BackupReport report = lvReports.SelectedItem as BackupReport;
            if (report == null)
                return;

            ReadFiles(report);
            ShowList(true);
        }

        private void btnViewList_Click(object sender, RoutedEventArgs e)
        {
            ShowList(false);
        }

        private void btnClear_Click(object sender, RoutedEventArgs e)
        {
            if (MessageBox.Show(this, StatStrings.MsgPurgeResults, SkinSettingsAccess.ProductName, MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
                return;

            SQLiteReports database = new SQLiteReports(SqlDatabaseType.SqlReports, mLog);
            foreach (BackupReport report in mReports)
            {
                database.AccessDatabase(DatabaseAccessType.DatabaseRemove, report.Item.RowId);
            }
            mLog.LogText("Clear List: " + mReports.Count + " backup reports removed");

            ReadReports();
            ShowList(false);
        }
    }
}
