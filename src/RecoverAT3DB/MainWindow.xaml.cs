/*
 * Restores worksheet (MUNKALAP) records into the AT3DB database on a local BaseX server from a
 * folder of numbered zip backups, with a small WPF window that drives the work. A generated button
 * starts RecoverMethod on a background thread. That thread talks to the UI only through the locked
 * LogStack queue and the locked StopFlag, plus the dialogs it raises. A 100 ms timer drains the
 * queue into the log box and enables or disables the controls depending on whether the thread is
 * alive. Recovery first makes the existing IDs contiguous, then appends the backups with IDs
 * shifted past the highest existing ID. A final count check either sets BACKEDUP to OK or removes
 * it.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Threading;
using System.Windows.Forms;
using PeTitan.DataBase;
using Ionic.Zip;
using System.Linq;
using System.IO;
using System.Xml;

namespace RecoverAT3DB
{
    public partial class Window1 : Window
    {
        #region Private datamembers
        /// <summary>
        /// Windows Forms timer, so its ticks run on the UI thread, where touching the WPF controls
        /// is allowed.
        /// </summary>
        private System.Windows.Forms.Timer StatusTimer = null;
        /// <summary>
        /// Holds the thread most recently started by a button; the timer treats the app as busy
        /// while it is alive.
        /// </summary>
        private Thread WorkerThread = null;
        private object LoggerLock = new object();
        /// <summary>
        /// FIFO of timestamped log lines written by the worker and consumed by the timer; always
        /// accessed under LoggerLock.
        /// </summary>
        private List<String> LogStack = new List<string>();
        /// <summary>
        /// Maps a button caption to the method its thread runs; the caption is also the lookup key
        /// when the button is clicked.
        /// </summary>
        private Dictionary<String, ThreadStart> ActionButtons = new Dictionary<string, ThreadStart>();
        /// <summary>
        /// Set by the Stop button and polled by the worker between backup files; guarded by
        /// StopFlagLock.
        /// </summary>
        private Boolean StopFlag = false;
        private object StopFlagLock = new object();
        #endregion

        #region tester specific things
        /// <summary>
        /// Must run before SetupActionButtons, which creates one button per entry here; a duplicate
        /// caption makes Add throw.
        /// </summary>
        private void AddActionButtons()
        {
            ActionButtons.Add("RECOVER", new ThreadStart(RecoverMethod));
        }

        /// <summary>
        /// Runs on the worker thread and gives each worksheet ID exactly one node: either the
        /// restored sheet or a blank placeholder. Example: the database holds IDs 1..5 and the
        /// folder has 1.zip..3.zip. The backups go in as IDs 6, 7 and 8, and the final check
        /// expects 3 + 5 = 8 nodes.
        /// </summary>
        private void RecoverMethod()
        {
            Log("Recovery started.");

            FolderBrowserDialog folderDialog = new System.Windows.Forms.FolderBrowserDialog();
            {
                // Tries the backup folder under Program Files (x86), then the same path without "
                // (x86)", then the bare Program Files (x86) folder as the dialog's start path.
                string defaultBackupDir = Environment.GetFolderPath(
                    Environment.SpecialFolder.ProgramFilesX86) + @"\PeTitan\AutoTeszt3Szerver\_Backup\database";
                if (!Directory.Exists(defaultBackupDir))
                {
                    defaultBackupDir = defaultBackupDir.Replace(" (x86)", "");
                    if (!Directory.Exists(defaultBackupDir))
                        defaultBackupDir = Environment.GetFolderPath(
                        Environment.SpecialFolder.ProgramFilesX86);
                };
                folderDialog.SelectedPath = defaultBackupDir;
            }
            try
            {
                bool exit = false;
                // The dialog is shown through the application dispatcher, so it runs on the UI
                // thread; the result comes back through the captured exit variable.
                System.Windows.Application.Current.Dispatcher.Invoke(new Action(() => { exit = (folderDialog.ShowDialog() != System.Windows.Forms.DialogResult.OK); }));
                if (exit)
                {
                    Log("Cancel pressed at folder selection, operation interrupted.");
                    return;
                }
            }
            catch (System.Exception Ex)
            {
                // Reports the error and rethrows it, which ends the worker thread.
                System.Windows.MessageBox.Show(Ex.Message, "HIBA");
                throw Ex;
            }

            String zipFolder;
            OldBaseX bdb;
            int worksheetsInDB, maxAzonosito;
            zipFolder = folderDialog.SelectedPath;

            Log("Zip folder selected by user.");

            try
            {
                // If the connection fails, the method ends after logging, and ROOT's BACKEDUP
                // attribute is left untouched.
                bdb = new OldBaseX("localhost", 1984, "sysdba", "DB_PASSWORD_PLACEHOLDER");
            }
            catch (System.Exception ex)
            {
                Log("Failed to connect to database. " + ex.Message);
                Log("RECOVERY FAILED.");
                return;
            }
            Log("Connected to BaseX server.");
            bdb.Command("open AT3DB");
            Log("Database AT3DB opened.");
            worksheetsInDB = 0;
            maxAzonosito = 0;

            // Asks only when worksheets already exist. Yes deletes every MUNKALAP node, so the
            // backups keep their own IDs. No keeps them, and the backups are appended with shifted
            // IDs.
            if (bdb.QueryResultCount("ROOT/MUNKALAP") > 0)
            {
                if (System.Windows.MessageBox.Show(
                    @"Töröljük a meglévő munkalapokat? Ha az igen-t választod, akkor először töröljük az AT3DB-ből az esetlegesen benne található munkalapokat, majd beleírjuk a backup tartalmát. Ha a nem-et választod, akkor az AT3DB-ben lévő munkalapok mögé írjuk be folytatólagosan a backup-ban lévő munkalapokat megnövelt munkalap azonosítóval.",
                    "", MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes)
                {
                    bdb.Query(@"delete node ROOT/MUNKALAP");
                    Log("Existing worksheets deleted.");
                }
                else Log("Existing worksheets preserved.");
            }
            // Recounted here because the delete above may have emptied the set; with zero nodes
            // maxAzonosito stays 0 and no shift is applied.
            worksheetsInDB = bdb.QueryResultCount("ROOT/MUNKALAP");
            if (worksheetsInDB > 0)
            {
                // Takes the first string of the max() result as the highest existing ID.
                maxAzonosito = Convert.ToInt32(bdb.QueryToStr(@"max(ROOT/MUNKALAP/@AZONOSITO)")[0]);
                // More nodes than the highest ID means some IDs repeat, so no gap-filling can make
                // count and ID agree.
                if (worksheetsInDB > maxAzonosito)
                {
                    Log("Highest worksheet ID is lower than the number of worksheets in AT3DB. Operation failed.");
                    // On every failure path BACKEDUP is removed, so only a run that passes the
                    // final check leaves the OK marker.
                    bdb.Query(@"delete node ROOT/@BACKEDUP");
                    Log("RECOVERY FAILED.");
                    return;
                }
                if (worksheetsInDB < maxAzonosito)
                {
                    Log("There are missing worksheets in AT3DB. Checking and recovering in progress...");
                    // Fills every missing ID with an empty node. Example: IDs 1, 2 and 4 give
                    // count 3 and max 4, so a blank #3 is inserted and the count becomes 4.
                    for (int i = 1; i <= maxAzonosito; i++)
                        if (bdb.QueryResultCount("ROOT/MUNKALAP[@AZONOSITO = {0}]/@AZONOSITO", i) == 0)
                        {
                            bdb.Query("insert node <MUNKALAP AZONOSITO=\"{0}\"></MUNKALAP> into ROOT", i.ToString());
                            Log("Worksheet #{0} inserted as blank.", i.ToString());
                        }
                }
                worksheetsInDB = bdb.QueryResultCount("ROOT/MUNKALAP");
                maxAzonosito = Convert.ToInt32(bdb.QueryToStr(@"max(ROOT/MUNKALAP/@AZONOSITO)")[0]);
                // Rechecked after filling; the later shift by maxAzonosito relies on IDs 1..max
                // each being present exactly once.
                if (worksheetsInDB != maxAzonosito)
                {
                    Log("Highest worksheet ID and the number of worksheets in AT3DB are mismatching. Operation failed.");
                    bdb.Query(@"delete node ROOT/@BACKEDUP");
                    Log("RECOVERY FAILED.");
                    return;
                }
                Log("Highest worksheet ID and the number of worksheets in AT3DB are matching ({0}). Worksheet numbers will be increased by {0} before restoring from backup.", maxAzonosito);
            }

            DirectoryInfo dir = new DirectoryInfo(zipFolder);
            // Only files matching *.zip are considered; their names decide which IDs are restored.
            FileInfo[] zips = dir.GetFiles("*.zip");
            Log("Zip folder readed. {0} files counted.", zips.Length);
            int maxAzon = 0;
            foreach (FileInfo zip in zips)
            {
                try
                {
                    // Parses the part before ".zip" as an ID. Names that are not integers, such as
                    // "old.zip", throw and are silently skipped.
                    int i = Convert.ToInt32(zip.Name.Substring(0, zip.Name.IndexOf(".zip")));
                    if (i > maxAzon) maxAzon = i;
                }
                catch { }
            }
            Log("Highest worksheet ID by zip filenames is {0}.", maxAzon.ToString());
            // Walks every ID from 1 to the highest file number, so gaps in the file names become
            // blank worksheets rather than being skipped.
            for (int i = 1; i <= maxAzon; i++)
            {
                try
                {
                    String zipFileName = i.ToString() + ".zip";
                    String path = zipFolder + @"\" + zipFileName;
                    using ZipFile z = ZipFile.Read(path);
                    // Accepts only archives holding a single entry.
                    if (z.Entries.Count == 1)
                    {
                        ZipEntry e = z.Entries.ElementAt(0);
                        // The entry name must equal the archive name with "zip" changed to "xml",
                        // for example 7.zip must contain exactly 7.xml.
                        if (zipFileName.Replace("zip", "xml") == e.FileName)
                        {
                            MemoryStream output = new MemoryStream();
                            e.Password = "ZIP_PASSWORD_PLACEHOLDER";
                            e.Extract(output);
                            // Rewinds the memory stream so the reader starts at the beginning of
                            // the extracted data.
                            output.Position = 0;
                            // Disposed early on the accepted path; the entry has already been
                            // copied into memory, so the archive is no longer needed.
                            z.Dispose();
                            if (output.Length > 0)
                            {
                                StreamReader reader = new StreamReader(output);
                                string text = reader.ReadToEnd();
                                try
                                {
                                    XmlDocument munkalapXml = new XmlDocument();
                                    munkalapXml.LoadXml(text);
                                    // The root element must be MUNKALAP with an AZONOSITO
                                    // attribute; any other document is treated as not a worksheet.
                                    if (munkalapXml.SelectSingleNode(@"MUNKALAP/@AZONOSITO") != null)
                                    {
                                        // The ID inside the XML must match the file number;
                                        // otherwise the slot is filled with a blank.
                                        if (munkalapXml.SelectSingleNode(@"MUNKALAP/@AZONOSITO").Value == i.ToString())
                                        {
                                            // Applies the shift. Example: file 3.zip with
                                            // maxAzonosito = 5 is stored as worksheet #8.
                                            munkalapXml.DocumentElement.Attributes["AZONOSITO"].Value = (i + maxAzonosito).ToString();
                                            // Braces in attribute values and text are doubled, so the query keeps
                                            // them as characters instead of evaluating them as expressions.
                                            foreach (XmlNode node in munkalapXml.SelectNodes(@"//@*|//text()"))
                                                if (node.NodeType != XmlNodeType.CDATA)
                                                    node.Value = node.Value.Replace("{", "{{").Replace("}", "}}");
                                            // Inserts the whole root element, including the
                                            // shifted ID and the escaped values, under ROOT.
                                            bdb.Query("insert node {0} into ROOT", munkalapXml.DocumentElement.OuterXml);
                                            if (maxAzonosito == 0)
                                                Log("Worksheet #{0} recovered.", munkalapXml.SelectSingleNode(@"MUNKALAP/@AZONOSITO").Value);
                                            else
                                                Log("Worksheet #{0} recovered. Original ID was #{1}, it has been incremented by {2}.",
                                                    munkalapXml.SelectSingleNode(@"MUNKALAP/@AZONOSITO").Value, i, maxAzonosito);
                                        }
                                        else
                                        {
                                            // Each rejection path below inserts a blank at the
                                            // shifted ID, keeping the count equal to maxAzon +
                                            // maxAzonosito.
                                            Log("The backup file name ({0}) and the ID of the worksheet in it ({1}) are not matching.", zipFileName, munkalapXml.SelectSingleNode(@"MUNKALAP/@AZONOSITO").Value);
                                            InsertBlank(bdb, i + maxAzonosito);
                                        }
                                    }
                                    else
                                    {
                                        Log("File ({0}) is not a worksheet.", e.FileName);
                                        InsertBlank(bdb, i + maxAzonosito);
                                    }
                                }
                                catch (XmlException)
                                {
                                    Log("File ({0}) is not an XML.", e.FileName);
                                    InsertBlank(bdb, i + maxAzonosito);
                                }
                                catch (System.Exception ex)
                                {
                                    // A database error leaves the slot empty, so the final count
                                    // check fails the recovery.
                                    Log("File ({0}) could not be written to AT3DB. {1}", e.FileName, ex.Message);
                                }
                            }
                            else
                            {
                                Log("File ({0}) length is zero.", e.FileName);
                                InsertBlank(bdb, i + maxAzonosito);
                            }
                        }
                        else
                        {
                            Log("The backup file name ({0}) and the containing file name ({1}) are not matching.", zipFileName, e.FileName);
                            InsertBlank(bdb, i + maxAzonosito);
                        }
                    }
                    else
                    {
                        Log("Zip file ({0}) contains less or more than one file. Dropped.", zipFileName);
                        InsertBlank(bdb, i + maxAzonosito);
                    }
                    // Checked only after an archive opened without an exception. Breaking out
                    // leaves later IDs with no node, so the final count check fails the recovery.
                    lock (StopFlagLock)
                    {
                        if (StopFlag)
                        {
                            Log("Recovery aborted by user.");
                            break;
                        }
                    }
                }
                catch
                {
                    // Any exception not caught inside, such as a missing or unreadable zip, still
                    // fills the slot with a blank.
                    Log("Zip file not accessible ({0}).", i.ToString() + ".zip");
                    InsertBlank(bdb, i + maxAzonosito);
                }
            }

            int totalWorksheets = bdb.QueryResultCount("ROOT/MUNKALAP");
            // Success needs one node per ID from 1 to maxAzon + maxAzonosito; any slot left empty
            // makes the totals differ.
            if (totalWorksheets == maxAzon + maxAzonosito)
                Log("Highest worksheet ID and the number of worksheets in AT3DB are matching. Operation succesful.");
            else
            {
                Log("Highest worksheet ID and the number of worksheets in AT3DB are mismatching. Operation failed.");
                bdb.Query(@"delete node ROOT/@BACKEDUP");
                Log("RECOVERY FAILED.");
                return;
            }
            // Clears any existing BACKEDUP attribute first, so that inserting the new OK attribute
            // does not clash with an old one.
            bdb.Query(@"delete node ROOT/@BACKEDUP");
            bdb.Query(@"insert node (attribute {'BACKEDUP'} {'OK'}) into ROOT");

            Log("RECOVERY DONE.");
        }

        /// <summary>
        /// Adds an empty MUNKALAP with the given ID, so numbering stays contiguous when a backup
        /// cannot be restored.
        /// </summary>
        private void InsertBlank(OldBaseX bdb, int id)
        {
            bdb.Query(@"insert node <MUNKALAP AZONOSITO=""{0}""></MUNKALAP> into ROOT", id.ToString());
            Log("Worksheet #{0} inserted as blank.", id.ToString());
        }
        #endregion

        /// <summary>
        /// Inicializálja az eseménykezelőket, és a generálja az action gombokat
        /// </summary>
        public Window1()
        {
            // Starts the status timer before the buttons are created; until a thread exists, the
            // timer treats the app as idle.
            InitializeComponent();
            StatusTimer = new System.Windows.Forms.Timer();
            StatusTimer.Interval = 100;
            StatusTimer.Tick += new EventHandler(StatusTimer_Tick);
            StatusTimer.Start();

            // Fills the dictionary first, because SetupActionButtons only renders what it
            // contains.
            AddActionButtons();
            SetupActionButtons();
        }

        #region UI
        /// <summary>
        /// Berajzolja az action gombokat a képernyőre
        /// </summary>
        private void SetupActionButtons()
        {
            // Adds one button per dictionary entry to spTestButtons, each sharing the same click
            // handler.
            foreach (KeyValuePair<string, ThreadStart> pair in ActionButtons)
            {
                System.Windows.Controls.Button but = new System.Windows.Controls.Button();
                but.Content = pair.Key;
                but.Margin = new Thickness(0, 0, 0, 10);
                but.Click += new RoutedEventHandler(actionButton_Click);
                spTestButtons.Children.Add(but);
            }
        }

        /// <summary>
        /// Lefigyeli a dinamikusan létrehozott gombokra kattintást. A gomb Content-jéből kiderül, hogy melyik eseményről
        /// van szó. A gomb tartalma alapján lekérdezi a hozzá rendelt kommunikációs eseményt is, és elindítja, blokkolja
        /// a gombokat és jelzi a felületen is.
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void actionButton_Click(object sender, RoutedEventArgs e)
        {
            // Reads the caption back to find which ThreadStart to run.
            String which = (String)((System.Windows.Controls.Button)sender).Content;
            WorkerThread = new Thread(ActionButtons[which]);
            // The worker uses a single-threaded apartment, the same model as the UI thread; it
            // also raises message boxes.
            WorkerThread.SetApartmentState(ApartmentState.STA);
            WorkerThread.Start();
            // The flag is reset only after Start, so the worker can already be running when it is
            // cleared.
            lock (StopFlagLock)
            {
                StopFlag = false;
            }
        }

        /// <summary>
        /// Only requests a stop; the worker notices it after finishing its current backup file.
        /// </summary>
        private void btnStop_Click(object sender, RoutedEventArgs e)
        {
            lock (StopFlagLock)
            {
                StopFlag = true;
            }
        }

        /// <summary>
        /// Kitűnik, ha fut az action, hogy ne vegye számba, hogy exitelj rajta.
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void Window_Closing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            // The Exit button is disabled by the timer exactly while the worker thread is alive,
            // so the window cannot close mid-recovery.
            if (!btnExit.IsEnabled)
                e.Cancel = true;
        }

        /// <summary>
        /// Rendszeresen fut le. Kezeli az action gombokat fut-e az éppen aktuális event a kommunikációban
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void StatusTimer_Tick(object sender, EventArgs e)
        {
            // With no thread yet, or a finished one, the controls return to the idle state. The
            // checks avoid setting properties that already hold the target value.
            if (WorkerThread == null || !WorkerThread.IsAlive)
            {
                if (!btnExit.IsEnabled) btnExit.IsEnabled = true;
                if (!spTestButtons.IsEnabled) spTestButtons.IsEnabled = true;
                if (btnStop.Visibility == System.Windows.Visibility.Visible) btnStop.Visibility = System.Windows.Visibility.Collapsed;
            }
            else
            {
                if (btnExit.IsEnabled) btnExit.IsEnabled = false;
                if (spTestButtons.IsEnabled) spTestButtons.IsEnabled = false;
                if (btnStop.Visibility == System.Windows.Visibility.Collapsed) btnStop.Visibility = System.Windows.Visibility.Visible;
            }
            // Lines are removed from the queue even when logging is unchecked, so they are dropped
            // rather than kept for later display.
            lock (LoggerLock)
            {
                if (LogStack.Count > 0)
                {
                    while (LogStack.Count > 0)
                    {
                        if (cbLoggingEnabled.IsChecked.GetValueOrDefault())
                            tbLog.AppendText(LogStack.First() + "\r\n");
                        LogStack.RemoveAt(0);
                    }
                    // Scrolls once per batch rather than once per line.
                    if (cbLoggingEnabled.IsChecked.GetValueOrDefault()) tbLog.ScrollToEnd();
                }
            }
        }

        /// <summary>
        /// Exit gomb action-je
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void btnExit_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }
        #endregion

        #region Logger
        /// <summary>
        /// Only queues the line; it appears on screen at the next timer tick.
        /// </summary>
        private void Log(String Message)
        {
            lock (LoggerLock)
            {
                // Prefixes each line with a millisecond timestamp, for example "2020.01.31
                // 14:05:09.123: ".
                LogStack.Add(DateTime.Now.ToString("yyyy.MM.dd HH:mm:ss.fff") + ": " + Message);
            }
        }

        /// <summary>
        /// Formats with String.Format, so calls that pass arguments must escape literal braces.
        /// Calls without arguments go to the plain overload and are never formatted.
        /// </summary>
        private void Log(String Message, params object[] Args)
        {
            Log(String.Format(Message, Args));
        }
        #endregion

        /// <summary>
        /// Törli a naplókat az ablakból.
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void btnClearLog_Click(object sender, RoutedEventArgs e)
        {
            // Clears only the text on screen; lines still queued appear at the next tick.
            tbLog.Clear();
        }

    }
}
