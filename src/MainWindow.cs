/*
 * Runs the main screen of the workout program: it picks a language, a TCP or USB connection and a
 * member count, and it builds and edits the course sections shown in dataGrid2. memberList,
 * GSD_CourseD_List and GSD_CourseM are shared by the handlers below. Starting a session saves a
 * WORKOUT_M row and one WORKOUT_MEMBER row per member, then opens the WORKOUT dialog with that
 * state. Member names can be loaded from or saved to Excel, and a stored workout can be exported
 * as a workbook with one sheet per member. Each course edit recomputes the section timelines and
 * redraws the HR zone step chart. A long-running task keeps the display and system awake while the
 * program runs.
 */
using LiveCharts;
using LiveCharts.Wpf;
using NAudio.Wave;
using NPOI.HSSF.UserModel;
using NPOI.SS.UserModel;
using NPOI.XSSF.UserModel;
using ZalnoVik.Models;
using ZalnoVik.Properties;
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Forms;
using System.Windows.Input;
using System.Windows.Media;
using static ZalnoVik.USBDevice;
using FileDialog = System.Windows.Forms.FileDialog;
using Path = System.IO.Path;
using Point = System.Windows.Point;

namespace ZalnoVik
{
    /// <summary>
    /// MainWindow.xaml 的互動邏輯
    /// </summary>
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Rebuilt by COMFUCT.InitCom and read through edUsbDevice.SelectedIndex, so its order has
        /// to match the items of that combo box.
        /// </summary>
        private List<ComPort> GSD_ComportList;
        /// <summary>
        /// lang and lang_code are parallel arrays. An edLanguage index picks both the shown name
        /// and the culture code, and that index is what Settings.Default.Language stores. A new
        /// language must go at the same position in both arrays and needs a case in
        /// SetLanguageDictionary, or it falls back to English.
        /// </summary>
        private string[] lang = new string[] { "ENGLISH", "繁體中文", "简体中文" };
        private string[] lang_code = new string[] { "en-US", "zh-TW", "zh-CN" };

        /// <summary>
        /// Replaced by a new record each time BtnStart_Click runs, and its PKEY becomes the parent
        /// key of that session's member rows.
        /// </summary>
        private WORKOUT_M GSD_WorkoutM;
        /// <summary>
        /// Begins as an empty course with PKEY 0 in Window_Loaded and is replaced when a course is
        /// loaded. Its PKEY is stored as WORKOUT_M.CourseM_PKEY.
        /// </summary>
        private CourseM GSD_CourseM;

        /// <summary>
        /// Holds one Member per user slot. EdUserCount_SelectionChanged rebuilds it,
        /// BtnLoadExcel_Click overwrites entries in place, and the same list instance is handed to
        /// WORKOUT.
        /// </summary>
        private List<Member> memberList = new List<Member>();
        private CollectionViewSource viewSource;
        /// <summary>
        /// viewSource2 is bound to GSD_CourseD_List. listViewSource2 is the view built from it, and
        /// it is rebuilt whenever that list is replaced.
        /// </summary>
        private CollectionViewSource viewSource2;
        private ListCollectionView listViewSource2;

        /// <summary>
        /// Maps an edUserCount index to a member count: index 3 gives 9 members and index 9 gives
        /// 50. An index past these 10 entries makes GetUserCount throw.
        /// </summary>
        private int[] iUserCount = new int[] { 1, 2, 4, 9, 16, 25, 36, 49, 32, 50 };

        /// <summary>
        /// Sections of the current course as edited in dataGrid2. Loading a course replaces the
        /// list; btnClear_Click empties it in place.
        /// </summary>
        private List<CourseD> GSD_CourseD_List = new List<CourseD>();
        /// <summary>
        /// True from the moment RefreshDataGrid is called until its delayed UI update has finished.
        /// </summary>
        private bool isRefresh;

        public StepLineSeries GlineX;

        public MainWindow()
        {
            InitializeComponent();
            // Starts the wake-keeping task once, when the window is built; Shutdown releases it.
            PreventPowerSave();
        }

        #region Power fuction

        /// <summary>
        /// The power task blocks on this event. As an AutoResetEvent, one Set releases one waiting
        /// thread and then resets.
        /// </summary>
        private static AutoResetEvent _event = new AutoResetEvent(false);

        /// <summary>
        /// Win32 flags for SetThreadExecutionState, combined with bitwise OR.
        /// </summary>
        [FlagsAttribute]
        public enum EXECUTION_STATE : uint
        {
            ES_AWAYMODE_REQUIRED = 0x00000040,
            ES_CONTINUOUS = 0x80000000,
            ES_DISPLAY_REQUIRED = 0x00000002,
            ES_SYSTEM_REQUIRED = 0x00000001
        }

        /// <summary>
        /// Returns the previous execution state, or 0 when the call fails.
        /// </summary>
        [DllImport("kernel32.dll", CharSet = CharSet.Auto, SetLastError = true)]
        private static extern UInt32 SetThreadExecutionState(EXECUTION_STATE esFlags);


        /// <summary>
        /// The execution state set with ES_CONTINUOUS is tied to the calling thread, so the task
        /// parks on _event instead of returning. LongRunning asks for a dedicated thread rather
        /// than a pool thread, because this one stays blocked for the whole run. Each call starts
        /// another task, and each of them needs its own Set.
        /// </summary>
        public static void PreventPowerSave()
        {
            new Task(() =>
            {
                SetThreadExecutionState(

                      EXECUTION_STATE.ES_CONTINUOUS

                    | EXECUTION_STATE.ES_DISPLAY_REQUIRED

                    | EXECUTION_STATE.ES_SYSTEM_REQUIRED);

                _event.WaitOne();
            }, TaskCreationOptions.LongRunning).Start();
        }

        /// <summary>
        /// Lets one parked power task finish.
        /// </summary>
        public static void Shutdown()
        {
            _event.Set();
        }
        #endregion

        #region Event_Handler

        /// <summary>
        /// The order of steps matters. edLanguage is filled before its SelectedIndex is set,
        /// because setting it fires EdLanguage_SelectionChanged. That handler loads the dictionary
        /// and runs InitLang, which fills edUserCount, and selecting in edUserCount in turn builds
        /// memberList.
        /// </summary>
        private void Window_Initialized(object sender, EventArgs e)
        {

            Title = Title + " Ver." + COMFUCT.ProductVersion();

            // Copied into COMFUCT's static field here, before any other window can read it.
            COMFUCT.SAVE_TIME = Settings.Default.SAVE_TIME;

            edLanguage.Items.Clear();
            foreach (string item in lang)
            {
                edLanguage.Items.Add(item);
            }

            // Makes sure the database exists before any handler reads or writes it.
            Check_DB();

            edLanguage.SelectedIndex = Settings.Default.Language;
            // -1 means nothing is selected, so the first entry, English, is used.
            if (edLanguage.SelectedIndex == -1)
            {
                edLanguage.SelectedIndex = 0;
            }

            // Builds the serial port list and fills edUsbDevice, passing the saved port name.
            GSD_ComportList = COMFUCT.InitCom(edUsbDevice, Settings.Default.COM);


            edConnSel.Items.Clear();
            edConnSel.Items.Add("TCP");
            edConnSel.Items.Add("USB");
            // Index 1 is USB. BtnStart_Click and edConnSel_DropDownClosed both test these
            // positions.
            edConnSel.SelectedIndex = 1;

            edUsbDevice.Visibility = Visibility.Visible;
        }

        private void Check_DB()
        {
            DatabaseContext.CreateIfMissing();
        }

        /// <summary>
        /// Clears every application-level merged dictionary and adds only the one for the chosen
        /// culture, so any other merged dictionary at that level is dropped too. An unknown code
        /// loads English. InitLang then refreshes the texts that are set from code rather than by
        /// resource lookup.
        /// </summary>
        private void SetLanguageDictionary(String lang)
        {
            ResourceDictionary dict = new ResourceDictionary();
            switch (lang)
            {
                case "en-US":
                    dict.Source = new Uri("..\\Resources\\StringResourcesEN.xaml", UriKind.Relative);
                    break;
                case "zh-TW":
                    dict.Source = new Uri("..\\Resources\\StringResourcesTW.xaml", UriKind.Relative);
                    break;
                case "zh-CN":
                    dict.Source = new Uri("..\\Resources\\StringResourcesCN.xaml", UriKind.Relative);
                    break;
                default:
                    dict.Source = new Uri("..\\Resources\\StringResourcesEN.xaml", UriKind.Relative);
                    break;
            }

            System.Windows.Application.Current.Resources.MergedDictionaries.Clear();
            System.Windows.Application.Current.Resources.MergedDictionaries.Add(dict);
            InitLang();
        }

        /// <summary>
        /// Refreshes the column headers and rebuilds edUserCount from a semicolon-separated
        /// language string with blank entries skipped; for example, "1;2; ;4" gives three items.
        /// Clearing the items fires EdUserCount_SelectionChanged with a null value, which returns
        /// at once. Restoring the index then fires it again, so each language change rebuilds
        /// memberList with default guest names.
        /// </summary>
        private void InitLang()
        {
            number_idColumn.Header = COMFUCT.LanguageStr("number_idColumn", "");
            nameColumn.Header = COMFUCT.LanguageStr("nameColumn", "");

            col_Section.Header = COMFUCT.LanguageStr("SECTION", "");
            col_HR_Zone2.Header = COMFUCT.LanguageStr("HR_Zone", "");
            col_Timer.Header = COMFUCT.LanguageStr("TIMER", "");
            col_TimeLine.Header = COMFUCT.LanguageStr("TimeLine", "");
            col_Filename.Header = COMFUCT.LanguageStr("FILENAME", "");

            var items = COMFUCT.LanguageStr("edUserCount", "").Split(";".ToCharArray()).ToList();
            int idx = edUserCount.SelectedIndex;
            edUserCount.Items.Clear();

            foreach (var item in items)
            {
                string str = item.Trim();
                if (str.Length > 0)
                {
                    edUserCount.Items.Add(str);
                }
            }

            if (idx == -1)
            {
                edUserCount.SelectedIndex = 0;
            }
            else
            {
                edUserCount.SelectedIndex = idx;
            }
        }

        /// <summary>
        /// Rescans the ports each time the list opens. It hands InitCom the currently chosen port
        /// name, or the saved one when nothing is chosen.
        /// </summary>
        private void EdUsbDevice_DropDownOpened(object sender, EventArgs e)
        {
            string save = Settings.Default.COM;
            if (edUsbDevice.SelectedIndex >= 0)
            {
                save = GSD_ComportList[edUsbDevice.SelectedIndex].PortName;
            }
            else
            {
                save = Settings.Default.COM;
            }

            GSD_ComportList = COMFUCT.InitCom(edUsbDevice, save);
        }


        /// <summary>
        /// Copies IDs and names from the first sheet into the existing memberList entries. Row 0 is
        /// a header, and sheet row n fills memberList[n-1]. Rows past the member count are ignored
        /// and no members are added: with 4 members and 10 data rows, only rows 1 to 4 are read.
        /// </summary>
        private void BtnLoadExcel_Click(object sender, RoutedEventArgs e)
        {
            #region Excel

            OpenFileDialog fileDialog = new OpenFileDialog();
            fileDialog.CheckFileExists = true;
            fileDialog.DefaultExt = ".xlsx";
            fileDialog.Filter = "Excel Files (*.xls;*.xlsx)|*.xls;*.xlsx";

            if (fileDialog.ShowDialog() != System.Windows.Forms.DialogResult.OK)
            {
                fileDialog.Dispose();
                return;
            }

            string strFilename = fileDialog.FileName;

            IWorkbook workbook;
            // FileShare.ReadWrite lets the file be read while another program has it open. The
            // stream closes at the end of the using block, and only the workbook built from it is
            // used after that.
            using (FileStream stream = new FileStream(strFilename, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
            {
                // .xls is the binary format read by HSSF; every other extension goes to XSSF.
                if (Path.GetExtension(strFilename).ToLower() == ".xls")
                {
                    workbook = new HSSFWorkbook(stream);
                }
                else
                {
                    workbook = new XSSFWorkbook(stream);
                }
            }

            ISheet sheet = workbook.GetSheetAt(0);

            // LastRowNum is the zero-based index of the last row, so the loop uses <= to include
            // it.
            for (int rowIndex = 1; rowIndex <= sheet.LastRowNum; rowIndex++)
            {
                if (rowIndex > memberList.Count)
                {
                    break;
                }

                Member item = memberList[rowIndex - 1];
                IRow row = sheet.GetRow(rowIndex);

                // Reading stops at the first row that is empty or whose ID cell is missing, is
                // neither number nor text, or holds text that is not an integer.
                ICell cell = row?.GetCell(0); // ID_Number
                if (cell == null)
                {
                    break;
                }

                if (cell.CellType == CellType.Numeric)
                {
                    // A numeric ID is truncated and padded to two digits: 7 or 7.9 gives "07",
                    // while 123 stays "123".
                    item.ID_Number = ((int)cell.NumericCellValue).ToString("00");
                }
                else if (cell.CellType == CellType.String)
                {
                    try
                    {
                        item.ID_Number = Convert.ToInt32(cell.StringCellValue).ToString("00");
                    }
                    catch (Exception)
                    {
                        break;
                    }
                }
                else
                {
                    break;
                }

                cell = row.GetCell(1); // UserName
                if (cell != null)
                {
                    // Only text cells set the name; a numeric name cell leaves the previous name
                    // in place.
                    if (cell.CellType == CellType.String)
                    {
                        item.UserName = cell.StringCellValue;
                    }
                }
            }

            workbook.Close();

            #endregion

            // Rebinding and then refreshing makes dataGrid show the values just written into the
            // existing Member objects.
            viewSource = (CollectionViewSource)FindResource("viewSource");
            COMFUCT.BindingViewSource(viewSource, memberList);

            COMFUCT.RefreshDataGrid(dataGrid);
        }


        /// <summary>
        /// Validates the connection and group, resets each member's previous data, saves the
        /// session records and runs WORKOUT as a modal dialog while this window is hidden.
        /// </summary>
        private void BtnStart_Click(object sender, RoutedEventArgs e)
        {
            string strPortName = "";

            if (edConnSel.SelectedIndex == 1)
            {
                if (edUsbDevice.SelectedIndex < 0)
                {
                    System.Windows.MessageBox.Show(COMFUCT.LanguageStr("PleaseSelectUsbDevice", "Please select a USB device"));
                    return;
                }
            }

            // Value is nullable. A null group is not greater than 3, so it passes this check and
            // becomes 0 through GetValueOrDefault below.
            if (edGroup.Value > 3)
            {
                System.Windows.MessageBox.Show(COMFUCT.LanguageStr("GroupLimit", "Group Limit [0 - 3]"));
                return;
            }

            if (edConnSel.SelectedIndex == 1)
            {
                strPortName = GSD_ComportList[edUsbDevice.SelectedIndex].PortName;
            }
            else
            {
                strPortName = "TCP/IP";
            }

            foreach (var item in memberList)
            {
                item.Clear();
            }

            // The window stays hidden until the workout dialog closes or an exception is caught.
            Visibility = Visibility.Hidden;

            try
            {
                using DatabaseContext db = new DatabaseContext();
                // PKEY 0 marks a new row whose key is assigned by the database when it is saved.
                GSD_WorkoutM = new WORKOUT_M();
                GSD_WorkoutM.PKEY = 0;
                GSD_WorkoutM.CourseM_PKEY = GSD_CourseM.PKEY;
                GSD_WorkoutM.NDATE = DateTime.Now;
                db.WORKOUT_M.Add(GSD_WorkoutM);

                // This first save must run before the loop, because every member row copies
                // GSD_WorkoutM.PKEY.
                db.SaveChanges();

                foreach (var item in memberList)
                {
                    var workoutMember = new WORKOUT_MEMBER();
                    workoutMember.WORKOUT_M_PKEY = GSD_WorkoutM.PKEY;
                    workoutMember.ID_Number = item.ID_Number;
                    workoutMember.UserName = item.UserName;
                    db.WORKOUT_MEMBER.Add(workoutMember);
                }

                db.SaveChanges();

                // Everything the session needs is passed in; the member and section lists go in as
                // the same instances this window holds.
                var win = new WORKOUT(strPortName, edGroup.Value.GetValueOrDefault(0), GSD_UserCount, GSD_ItemIndex, memberList, GSD_CourseM, GSD_CourseD_List, GSD_WorkoutM);
                win.ShowDialog();
            }
            catch (Exception ex)
            {
                System.Windows.MessageBox.Show(ex.Message, "Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }

            // Reached both after the dialog closes and after an exception, so the window always
            // reappears.
            Visibility = Visibility.Visible;
        }

        private void BtnExportExcel_Click(object sender, RoutedEventArgs e)
        {
            // WIN_WorkoutM is where the user picks a stored workout; the export runs only when it
            // returns true.
            WIN_WorkoutM win = new WIN_WorkoutM();
            win.Owner = this;
            if (win.ShowDialog().GetValueOrDefault(false))
            {
                WORKOUT_M workoutM = win.GSD_WorkoutM;
                DoExportExcel(workoutM);
            }

        }

        #region Export Excel

        /// <summary>
        /// Writes one workbook into the chosen folder, with one sheet for each member of the
        /// workout whose ID is not null. The export button stays disabled during the export, and
        /// the progress bar advances once per member. Explorer opens on the folder after the write
        /// succeeds.
        /// </summary>
        private void DoExportExcel(WORKOUT_M workoutM)
        {
            FolderBrowserDialog folderBrowserDialog = new FolderBrowserDialog();
            folderBrowserDialog.ShowNewFolderButton = true;
            folderBrowserDialog.SelectedPath = System.Windows.Forms.Application.StartupPath;
            if (folderBrowserDialog.ShowDialog() != System.Windows.Forms.DialogResult.OK)
            {
                folderBrowserDialog.Dispose();
                return;
            }

            btnExportExcel.IsEnabled = false;

            string path = folderBrowserDialog.SelectedPath;
            folderBrowserDialog.Dispose();
            folderBrowserDialog = null;

            List<WORKOUT_MEMBER> dataList;
            using DatabaseContext db = new DatabaseContext();
            // Member rows are read once here. DoExportToExcel2 runs a separate query, with its own
            // context, for each member's data rows.
            dataList = db.WORKOUT_MEMBER.Where(r => r.WORKOUT_M_PKEY == workoutM.PKEY).ToList();

            string strFilename = GetExcelFilename2(path);

            IWorkbook workbook = new XSSFWorkbook();
            myProgress.Maximum = dataList.Count;
            myProgress.Value = 0;
            for (int i = 0; i < dataList.Count; i++)
            {
                myProgress.Value = i + 1;
                // The loop runs on the UI thread, so DoEvents lets the progress bar repaint
                // between sheets.
                System.Windows.Forms.Application.DoEvents();

                WORKOUT_MEMBER item = dataList[i];

                if (item.ID_Number != null)
                {
                    // n counts every member, including those skipped for a null ID, so sheet
                    // numbers can have gaps. Member 1 with ID "01" and name "Guest1" gives
                    // "(1)01_Guest1".
                    var ws = workbook.CreateSheet(GetSheetName(i + 1, item));
                    DoExportToExcel2(ws, item, path, workoutM);
                }
            }

            try
            {
                // FileMode.Create would overwrite a file, but GetExcelFilename2 has already picked
                // a name that does not exist.
                using (FileStream fs = new FileStream(strFilename, FileMode.Create))
                {
                    workbook.Write(fs);
                }
            }
            catch (Exception ex)
            {
                System.Windows.MessageBox.Show(ex.Message, "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                btnExportExcel.IsEnabled = true;
                return;
            }

            System.Windows.MessageBox.Show(COMFUCT.LanguageStr("ExportDone", ""));
            btnExportExcel.IsEnabled = true;

            COMFUCT.ShellExecute(System.IntPtr.Zero, "open", "explorer.exe", path, path
                  , COMFUCT.ShowCommands.SW_SHOWNORMAL);

            myProgress.Value = 0;
        }

        /// <summary>
        /// Fills one sheet with a header row and one row per WORKOUT_D record of this member in
        /// this workout, ordered by ISEQ. Rows are matched by workout key and ID_Number, so members
        /// sharing an ID get the same rows. A null field leaves its cell empty.
        /// </summary>
        private void DoExportToExcel2(ISheet ws, WORKOUT_MEMBER workoutMember, string path, WORKOUT_M workoutM)
        {
            List<WORKOUT_D> list;
            using DatabaseContext db = new DatabaseContext();
            list = db.WORKOUT_D.Where(r => r.WORKOUT_M_PKEY == workoutM.PKEY)
                .Where(r => r.ID_Number == workoutMember.ID_Number).OrderBy(r => r.ISEQ)
                .ToList();


            IRow row = ws.CreateRow(0);
            row.CreateCell(0).SetCellValue("ID Number");
            row.CreateCell(1).SetCellValue("Name");
            row.CreateCell(2).SetCellValue("Time");
            row.CreateCell(3).SetCellValue("Calories");
            row.CreateCell(4).SetCellValue("WATT");
            row.CreateCell(5).SetCellValue("RPM");
            row.CreateCell(6).SetCellValue("Pulse");
            row.CreateCell(7).SetCellValue("LEVEL");
            row.CreateCell(8).SetCellValue("HR ZONE");

            for (int i = 0; i < list.Count; i++)
            {
                var item = list[i];


                row = ws.CreateRow(i + 1);

                if (workoutMember.ID_Number != null)
                {
                    row.CreateCell(0).SetCellValue(workoutMember.ID_Number);
                }

                if (workoutMember.UserName != null)
                {
                    row.CreateCell(1).SetCellValue(workoutMember.UserName);
                }

                if (item.Time != null)
                {
                    // TS is a count of seconds: 3725 gives "01:02:05". The hh specifier shows only
                    // the hours within a day, so 90000 seconds, which is 25 hours, is shown as
                    // "01:00:00".
                    TimeSpan sp = TimeSpan.FromSeconds(item.TS.Value);
                    row.CreateCell(2).SetCellValue(sp.ToString(@"hh\:mm\:ss"));
                }

                if (item.Calories != null)
                {
                    row.CreateCell(3).SetCellValue(item.Calories.Value);
                }

                if (item.WATT != null)
                {
                    row.CreateCell(4).SetCellValue(item.WATT.Value);
                }

                if (item.RPM != null)
                {
                    row.CreateCell(5).SetCellValue(item.RPM.Value);
                }

                if (item.Pulse != null)
                {
                    row.CreateCell(6).SetCellValue(item.Pulse.Value);
                }

                if (item.LEVEL != null)
                {
                    row.CreateCell(7).SetCellValue(item.LEVEL.Value);
                }

                if (item.Color != null)
                {
                    // With a pulse of 0, or none, the HR zone is written as 0 whatever Color holds.
                    if (item.Pulse.GetValueOrDefault(0) == 0)
                    {
                        row.CreateCell(8).SetCellValue(0);
                    }
                    else
                    {
                        row.CreateCell(8).SetCellValue(item.Color.Value);
                    }
                }
            }
        }

        /// <summary>
        /// Writes one workbook holding one sheet for a single UC_WorkoutItem2, with Distance and
        /// SPEED columns that the per-member export does not have. Here TS is already a TimeSpan.
        /// </summary>
        private void DoExportToExcel(UC_WorkoutItem2 item, string path)
        {
            string strFilename = GetExcelFilename(item, path);

            IWorkbook workbook = new XSSFWorkbook();

            ISheet ws = workbook.CreateSheet();
            IRow row = ws.CreateRow(0);
            row.CreateCell(0).SetCellValue("ID Number");
            row.CreateCell(1).SetCellValue("Name");
            row.CreateCell(2).SetCellValue("Time");
            row.CreateCell(3).SetCellValue("Distance");
            row.CreateCell(4).SetCellValue("Calories");
            row.CreateCell(5).SetCellValue("WATT");
            row.CreateCell(6).SetCellValue("SPEED");
            row.CreateCell(7).SetCellValue("RPM");
            row.CreateCell(8).SetCellValue("Pulse");
            row.CreateCell(9).SetCellValue("LEVEL");

            for (int i = 0; i < item.Datas.Count; i++)
            {
                var data = item.Datas[i];


                row = ws.CreateRow(i + 1);

                if (item.ID_Number != null)
                {
                    row.CreateCell(0).SetCellValue(item.ID_Number);
                }

                if (item.UserName != null)
                {
                    row.CreateCell(1).SetCellValue(item.UserName);
                }

                if (data.Time != null)
                {
                    TimeSpan sp = data.TS.Value;
                    row.CreateCell(2).SetCellValue(sp.ToString(@"hh\:mm\:ss"));
                }

                if (data.Distance != null)
                {
                    row.CreateCell(3).SetCellValue(data.Distance.Value);
                }

                if (data.Calories != null)
                {
                    row.CreateCell(4).SetCellValue(data.Calories.Value);
                }

                if (data.WATT != null)
                {
                    row.CreateCell(5).SetCellValue(data.WATT.Value);
                }

                if (data.SPEED != null)
                {
                    row.CreateCell(6).SetCellValue(data.SPEED.Value);
                }

                if (data.RPM != null)
                {
                    row.CreateCell(7).SetCellValue(data.RPM.Value);
                }

                if (data.Pulse != null)
                {
                    row.CreateCell(8).SetCellValue(data.Pulse.Value);
                }

                if (data.LEVEL != null)
                {
                    row.CreateCell(9).SetCellValue(data.LEVEL.Value);
                }
            }

            using (FileStream fs = new FileStream(strFilename, FileMode.Create))
            {
                workbook.Write(fs);
            }
        }

        /// <summary>
        /// Names the file from the current time in the pattern yyyyMMdd_HHmmss. While that name
        /// exists, an underscore and the 8-character base of a random file name are appended, and
        /// the check is repeated until a free name is found.
        /// </summary>
        private string GetExcelFilename2(string path)
        {
            DateTime dtNow = DateTime.Now;
            string strFile = dtNow.ToString("yyyyMMdd_HHmmss");

            string strExt2 = "";
            string strFilename;
            while (true)
            {
                strFilename = System.IO.Path.Combine(path, strFile + strExt2 + ".xlsx");
                if (!System.IO.File.Exists(strFilename))
                {
                    break;
                }

                strExt2 = "_" + System.IO.Path.GetFileNameWithoutExtension(System.IO.Path.GetRandomFileName());
            }

            return strFilename;
        }

        /// <summary>
        /// Uses ID_Number as the file name, or a random name when the ID is null or empty. If the
        /// file already exists, an underscore and a random part are added until the name is free;
        /// ID "03" gives "03.xlsx" first.
        /// </summary>
        private string GetExcelFilename(UC_WorkoutItem2 item, string path)
        {
            string strFile = "";
            if (item.ID_Number != null)
            {
                if (strFile.Length > 0)
                {
                    strFile += "_";
                }

                strFile += item.ID_Number;
            }

            if (strFile.Length == 0)
            {
                strFile = System.IO.Path.GetRandomFileName();
            }


            string strExt = "";
            string strFilename;
            while (true)
            {
                strFilename = System.IO.Path.Combine(path, strFile + strExt + ".xlsx");
                if (!System.IO.File.Exists(strFilename))
                {
                    break;
                }

                strExt = "_" + System.IO.Path.GetFileNameWithoutExtension(System.IO.Path.GetRandomFileName());
            }

            return strFilename;
        }

        /// <summary>
        /// Builds "(no)ID_Name". With only a name it gives "(2)_Guest2", and with neither it gives
        /// "(3)".
        /// </summary>
        private string GetSheetName(int no, WORKOUT_MEMBER item)
        {
            string str = "";
            if (item.ID_Number != null)
            {
                str = item.ID_Number ?? "";
            }

            if (item.UserName != null)
            {
                str = str + "_" + item.UserName;
            }

            return string.Format("({0}){1}", no, str);
        }

        #endregion Export Excel
        #endregion

        private void EdLanguage_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // The index is saved at once, so the next start restores this language in
            // Window_Initialized.
            Settings.Default.Language = edLanguage.SelectedIndex;
            Settings.Default.Save();

            SetLanguageDictionary(lang_code[edLanguage.SelectedIndex]);
        }

        #region Member List

        /// <summary>
        /// A null selection, such as while InitLang clears the items, is ignored. Otherwise
        /// memberList is rebuilt with default entries, which replaces any imported names. A count
        /// of 4 gives 01/Guest1 through 04/Guest4.
        /// </summary>
        private void EdUserCount_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            object obj = edUserCount.SelectedValue;
            if (obj == null)
            {
                return;
            }

            GSD_ItemIndex = edUserCount.SelectedIndex;
            GSD_UserCount = GetUserCount(GSD_ItemIndex);

            memberList.Clear();

            for (int i = 1; i <= GSD_UserCount; i++)
            {
                Member member = new Member();
                member.ID_Number = i.ToString("00");
                member.UserName = "Guest" + i.ToString();
                memberList.Add(member);
            }

            viewSource = (CollectionViewSource)FindResource("viewSource");
            COMFUCT.BindingViewSource(viewSource, memberList);

            COMFUCT.RefreshDataGrid(dataGrid);
        }

        /// <summary>
        /// The selected index and the member count it maps to; both are passed to WORKOUT.
        /// </summary>
        public int GSD_ItemIndex { get; private set; }
        public int GSD_UserCount { get; private set; }

        /// <summary>
        /// Has no range check, so an index of -1 or 10 or more throws.
        /// </summary>
        private int GetUserCount(int itemIndex)
        {
            return iUserCount[itemIndex];
        }
        #endregion

        private void edConnSel_DropDownClosed(object sender, EventArgs e)
        {
            // Index 0 is TCP, which needs no port, so the USB selector is hidden.
            if (edConnSel.SelectedIndex == 0)
            {
                edUsbDevice.Visibility = Visibility.Hidden;
            }
            else
            {
                edUsbDevice.Visibility = Visibility.Visible;
            }
        }

        /// <summary>
        /// Starts with an empty, unsaved course and binds dataGrid2 to the empty section list. The
        /// handler that sets defaults for new rows is attached to that view.
        /// </summary>
        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            viewSource2 = (CollectionViewSource)FindResource("viewSource2");

            GSD_CourseM = new CourseM();
            GSD_CourseM.PKEY = 0;
            GSD_CourseM.CourseName = "";

            listViewSource2 = COMFUCT.BindingViewSource(viewSource2, GSD_CourseD_List);
            listViewSource2.CurrentChanged += ListViewSource2_CurrentChanged;
        }

        /// <summary>
        /// Gives a row added through the grid its defaults: HR zone 1 and a section number equal to
        /// the list count. AddNew has already put the item into the list, so the first row gets 1
        /// and the fifth gets 5. Changes made while a refresh is pending are skipped.
        /// </summary>
        private void ListViewSource2_CurrentChanged(object sender, EventArgs e)
        {
            if (isRefresh)
            {
                return;
            }

            if (listViewSource2.IsAddingNew)
            {
                var item = (CourseD)listViewSource2.CurrentItem;
                item.HR_Zone = 1;
                item.SECTION = GSD_CourseD_List.Count;
            }
        }

        /// <summary>
        /// Waits on a worker thread so the 100 ms wait does not block the UI. CellEditEnding fires
        /// before the edited value reaches the item, so the delay lets it land before TimerTimesp
        /// is read. isRefresh stays true until the UI update has run, and
        /// ListViewSource2_CurrentChanged ignores changes made meanwhile.
        /// </summary>
        private void RefreshDataGrid()
        {
            isRefresh = true;

            Task.Run(() =>
            {
                Thread.Sleep(100);

                // The timelines are worked out on the UI thread, where the grid edits and replaces
                // the course list.
                Dispatcher.Invoke(new Action(() =>
                {
                    TimeSpan totTime = new TimeSpan();
                    for (int i = 0; i < GSD_CourseD_List.Count; i++)
                    {
                        CourseD courseD = GSD_CourseD_List[i];

                        // Timelines are cumulative. Sections of 60 s and 90 s give
                        // "00:00:00~00:01:00" and then "00:01:01~00:02:30".
                        if (i == 0)
                        {
                            courseD.TimeLine = "00:00:00~" + courseD.TimerTimesp.ToString("hh\\:mm\\:ss");
                            totTime = totTime.Add(courseD.TimerTimesp);
                        }
                        else
                        {
                            // The one-second step moves only the start, so a later section's end
                            // is the running total.
                            TimeSpan st = totTime.Add(new TimeSpan(0, 0, 1));
                            totTime = totTime.Add(courseD.TimerTimesp);

                            courseD.TimeLine = st.ToString("hh\\:mm\\:ss") + "~" + totTime.ToString("hh\\:mm\\:ss");
                        }
                    }

                    // Any failure while refreshing the grid or drawing the chart is swallowed, so
                    // the timelines are kept.
                    try
                    {
                        COMFUCT.RefreshDataGrid(dataGrid2);
                        DoDrawChart();
                    }
                    catch (Exception)
                    {

                    }
                }));

                // Dispatcher.Invoke has already returned, so the UI work is done when the flag is
                // cleared on this worker thread.
                isRefresh = false;
            });
        }

        /// <summary>
        /// Loads a stored course through WIN_CourseM in reader mode and swaps in its header and
        /// sections. IS_INIT is cleared as soon as RefreshDataGrid returns, before its delayed
        /// update runs.
        /// </summary>
        private void Button_Click(object sender, RoutedEventArgs e)
        {
            WIN_CourseM win = new WIN_CourseM();
            win.DialogMode = WIN_CourseM.EDialogMode.Reader;
            win.Owner = this;
            if ((win.ShowDialog()).GetValueOrDefault())
            {
                IS_INIT = true;
                GSD_CourseM = win.GSD_CourseM;
                GSD_CourseD_List = win.GSD_ListCourseD;

                // GSD_CourseD_List is replaced here, so the view is rebuilt and CurrentChanged is
                // attached to the new view.
                listViewSource2 = COMFUCT.BindingViewSource(viewSource2, GSD_CourseD_List);
                listViewSource2.CurrentChanged += ListViewSource2_CurrentChanged;

                RefreshDataGrid();
                IS_INIT = false;
            }
        }

        private void dataGrid2_CellEditEnding(object sender, DataGridCellEditEndingEventArgs e)
        {
            // DisplayIndex is the column's current on-screen position, so moving columns changes
            // which edits trigger a refresh here.
            if (e.Column.DisplayIndex == 2)
            {
                RefreshDataGrid();
            }
            else if (e.Column.DisplayIndex == 3)
            {
                RefreshDataGrid();
            }
        }

        #region Chart

        public Func<long, string> YFormatter { get; set; }

        public SeriesCollection SeriesCollection { get; set; }

        public bool IS_INIT { get; private set; }


        /// <summary>
        /// Redraws the chart on demand from the current section list.
        /// </summary>
        private void Button_Click_1(object sender, RoutedEventArgs e)
        {
            DoDrawChart();
        }



        /// <summary>
        /// Adds one chart point for every 10 units of TIMER in each section whose HR_Zone is 1 to
        /// 6. A section with TIMER 35 and zone 3 adds three points of 3, and a section under 10
        /// adds none. Sections outside that range are skipped without a gap. The last valid zone is
        /// added once more so the step line reaches the end, and with no valid sections the series
        /// is empty.
        /// </summary>
        private void DoDrawChart()
        {

            ChartValues<long> myChartValues = new ChartValues<long>();
            long last = -1;
            foreach (var item in GSD_CourseD_List)
            {
                if (item.HR_Zone > 0 && item.HR_Zone <= 6)
                {
                    long count = item.TIMER / 10;
                    last = item.HR_Zone;
                    for (int i = 0; i < count; i++)
                    {
                        myChartValues.Add(item.HR_Zone);

                    }
                }
            }

            if (last > 0)
            {
                myChartValues.Add(last);
            }


            mySeries.Values = myChartValues;
        }

        #endregion


        private void btnClear_Click(object sender, RoutedEventArgs e)
        {
            if (System.Windows.MessageBox.Show(COMFUCT.LanguageStr("ConfirmClear", ""), "Confirm", MessageBoxButton.OKCancel) == MessageBoxResult.OK
                )
            {
                // The list is cleared in place, so the view bound to it stays valid.
                GSD_CourseD_List.Clear();
                COMFUCT.RefreshDataGrid(dataGrid2);
                DoDrawChart();
            }
        }

        /// <summary>
        /// An empty course is refused. Otherwise WIN_CourseM in save mode receives the same section
        /// list instance.
        /// </summary>
        private void btnSave_Click(object sender, RoutedEventArgs e)
        {
            if (GSD_CourseD_List.Count == 0)
            {
                System.Windows.MessageBox.Show(COMFUCT.LanguageStr("NODATA", ""));
                return;
            }

            WIN_CourseM win = new WIN_CourseM();
            win.Owner = this;
            win.DialogMode = WIN_CourseM.EDialogMode.Save;
            win.GSD_ListCourseD = GSD_CourseD_List;
            if (win.ShowDialog().GetValueOrDefault())
            {
                System.Windows.MessageBox.Show("Save done.");
            }
        }

        /// <summary>
        /// Picks an MP3 for the double-clicked row, writes its path into that cell and its length
        /// into the Timer cell and TimerTimesp, then recomputes the timelines. With no selected
        /// cell, FirstOrDefault returns a default DataGridCellInfo whose Item is null.
        /// </summary>
        private void DataGridCell_MouseDoubleClick(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            var item = dataGrid2.SelectedCells.FirstOrDefault();
            if (item.Item == null)
            {
                return;
            }

            var ofd = new OpenFileDialog();
            ofd.CheckFileExists = true;
            ofd.DefaultExt = ".mp3";
            ofd.Filter = "MP3 files (*.mp3)|*.mp3|All files (*.*)|*.*";
            if (ofd.ShowDialog() == System.Windows.Forms.DialogResult.OK)
            {
                string filename = ofd.FileName;

                if (listViewSource2.CurrentItem == null)
                {
                    return;
                }


                // dynamic defers the Text lookup to run time, so it throws if the column's cell
                // element has no Text property.
                dynamic cell = item.Column.GetCellContent(item.Item);
                cell.Text = filename;

                // An unreadable file gives a zero length, so the row's timer becomes 00:00:00.
                TimeSpan sp = GetMP3_TotTime(filename);


                CourseD course1 = dataGrid2.CurrentItem as CourseD;


                dynamic cell2 = col_Timer.GetCellContent(course1);
                cell2.Text = sp.ToString(@"hh\:mm\:ss");

                course1.TimerTimesp = sp;

                RefreshDataGrid();
                // Restores the grid's current row after the refresh has been queued.
                dataGrid2.CurrentItem = course1;
            }
        }

        /// <summary>
        /// Reads the total play time through NAudio. Any failure to open or parse the file returns
        /// a zero TimeSpan instead of throwing.
        /// </summary>
        private TimeSpan GetMP3_TotTime(string filename)
        {
            try
            {
                Mp3FileReader reader = new Mp3FileReader(filename);
                TimeSpan sp = reader.TotalTime;
                reader.Dispose();
                return sp;
            }
            catch (Exception)
            {
                return new TimeSpan();
            }
        }

        /// <summary>
        /// Lets the user pick a stored workout, then opens its analysis maximized as a modal
        /// window.
        /// </summary>
        private void btnAnalysis_Click(object sender, RoutedEventArgs e)
        {
            var win = new WIN_WorkoutM();
            win.Owner = this;
            if (win.ShowDialog().GetValueOrDefault(false))
            {
                var workoutM = win.GSD_WorkoutM;

                var winAna = new WIN_Analysis(workoutM);
                winAna.Owner = this;
                winAna.WindowState = WindowState.Maximized;
                winAna.ShowDialog();
            }

        }

        private void dataGrid2_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {

        }

        /// <summary>
        /// Saves memberList in the same layout BtnLoadExcel_Click reads: a header row, the ID in
        /// column 0 and the name in column 1 from row 1 on. A saved file can therefore be loaded
        /// back, where text IDs are parsed back to numbers.
        /// </summary>
        private void btnSaveUser_Click(object sender, RoutedEventArgs e)
        {
            var sfd = new SaveFileDialog();
            sfd.Filter = "*.xlsx|*.xlsx";
            sfd.DefaultExt = "*.xlsx";
            sfd.CheckPathExists = true;
            sfd.OverwritePrompt = true;
            if (sfd.ShowDialog() != System.Windows.Forms.DialogResult.OK)
            {
                sfd.Dispose();
                return;
            }

            string strFilename = sfd.FileName;
            sfd.Dispose();


            btnSaveUser.IsEnabled = false;

            IWorkbook workbook = new XSSFWorkbook();

            ISheet ws = workbook.CreateSheet("MemberList");

            IRow row = ws.CreateRow(0);
            row.CreateCell(0).SetCellValue("ID Number");
            row.CreateCell(1).SetCellValue("Name");

            for (int i = 0; i < memberList.Count; i++)
            {
                var item = memberList[i];

                // Keeps the UI painting while the rows are built.
                System.Windows.Forms.Application.DoEvents();

                row = ws.CreateRow(i + 1);
                row.CreateCell(0).SetCellValue(item.ID_Number);
                row.CreateCell(1).SetCellValue(item.UserName);

            }

            try
            {
                using (FileStream fs = new FileStream(strFilename, FileMode.Create))
                {
                    workbook.Write(fs);
                }
            }
            catch (Exception ex)
            {
                System.Windows.MessageBox.Show(ex.Message, "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                btnSaveUser.IsEnabled = true;
                return;
            }

            System.Windows.MessageBox.Show(COMFUCT.LanguageStr("ExportDone", "Export Done."));

            COMFUCT.ShellExecute(System.IntPtr.Zero, "open", "explorer.exe", strFilename, "", COMFUCT.ShowCommands.SW_SHOWNORMAL);


            btnSaveUser.IsEnabled = true;
        }

        /// <summary>
        /// 更新某一列的 HR_ZONE
        /// </summary>
        private void Refresh_HR_Zone_DataGrid(CourseD item, int idx)
        {
            col_HR_Zone2.GetCellContent(item);
            // Stores the combo box index as the row's zone value, so it is -1 when nothing is
            // selected.
            item.vHR_Zone = idx;
            RefreshDataGrid();

            // This runs inside the dispatched action, and RefreshDataGrid has only queued its
            // delayed work by this point.
            isBusy = false;
        }

        /// <summary>
        /// Set when cbHR_Zone_DropDownClosed starts its dispatched update, so a second close is
        /// ignored until that update runs.
        /// </summary>
        private bool isBusy { get; set; } = false;
        /// <summary>
        /// Applies the chosen HR zone to the current row. Nothing happens while a course is loading
        /// or when there is no current row. If the current row is the new-item placeholder, a real
        /// row is added first.
        /// </summary>
        private void cbHR_Zone_DropDownClosed(object sender, EventArgs e)
        {
            if (IS_INIT)
            {
                return;
            }
            if (dataGrid2.CurrentItem == null)
            {
                return;
            }
            if (dataGrid2.CurrentItem == CollectionView.NewItemPlaceholder)
            {
                // The view now has IsAddingNew set, which is the case
                // ListViewSource2_CurrentChanged fills with default zone and section.
                dataGrid2.CurrentItem = listViewSource2.AddNew();
            }
            if (!(dataGrid2.CurrentItem is CourseD))
            {
                return;
            }
            // isBusy is cleared only in Refresh_HR_Zone_DataGrid, after the dispatched update has
            // run.
            if (isBusy) { return; }  // 防止過快使用，而導致 NullRefenceException

            isBusy = true;

            var senderCombobox = sender as System.Windows.Controls.ComboBox;
            var idx = senderCombobox.SelectedIndex;
            // Commits the pending cell edit so the row object holds it before it is read.
            dataGrid2.CommitEdit();
            var item = dataGrid2.CurrentItem as CourseD;
            // The update is queued back onto the UI thread after this handler has returned.
            Task.Run(() =>
            {
                Dispatcher.Invoke(new Action(() =>
                {

                    Refresh_HR_Zone_DataGrid(item, idx);

                    // Moves focus to the row's filename column after the zone is set.
                    var cellInfo = new System.Windows.Controls.DataGridCellInfo(dataGrid2.CurrentItem, col_Filename);
                    dataGrid2.CurrentCell = cellInfo;
                }));
            });
        }
    }
}
