/*
 * Exports workout records to Excel. After the user picks a folder, each item in ItemList that has
 * an ID number is written to its own .xlsx workbook, and a progress bar advances once per item.
 * The click handler drives the loop, DoExportToExcel builds and saves one workbook, and
 * GetExcelFilename picks a name in the folder that does not yet exist. The caller must assign
 * ItemList before the export button is clicked. When the loop ends, a message is shown and the
 * folder is opened in Explorer.
 */
using System;
using System.Collections.Generic;
using System.IO;
using NPOI.SS.UserModel; 
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Forms;

namespace ZalnoVik
{
    /// <summary>
    /// Interaction logic for WIN_Export.xaml
    /// </summary>
    public partial class WIN_Export : Window
    {
        /// <summary>
        /// Items to export, assigned by the caller and read only when the export button is clicked.
        /// </summary>
        public List<UC_WorkoutItem2> ItemList;

        public WIN_Export()
        {
            InitializeComponent();
        }

        private void BtnExportExcel_Click(object sender, RoutedEventArgs e)
        {
            FolderBrowserDialog folderBrowserDialog = new FolderBrowserDialog();
            folderBrowserDialog.ShowNewFolderButton = true;
            folderBrowserDialog.SelectedPath = System.Windows.Forms.Application.StartupPath;
            // Cancelling writes nothing and leaves the export button enabled.
            if (folderBrowserDialog.ShowDialog() != System.Windows.Forms.DialogResult.OK)
            {
                folderBrowserDialog.Dispose();
                return;
            }
            // The button stays disabled until the loop ends, so a second click cannot start an
            // overlapping export while DoEvents pumps messages.
            btnExportExcel.IsEnabled = false;
            string folderName = folderBrowserDialog.SelectedPath;
            folderBrowserDialog.Dispose();
            folderBrowserDialog = null;

            // Skipped items are counted too, so the bar still reaches Maximum at the end.
            myProgress.Maximum = ItemList.Count;
            myProgress.Value = 0;

            for (int i = 0; i < ItemList.Count; i++)
            {
                myProgress.Value = i + 1;
                // Pumps pending window messages so the progress bar repaints during this
                // synchronous loop on the UI thread.
                System.Windows.Forms.Application.DoEvents();
                var item = ItemList[i];
                // Items without an ID number produce no file.
                if (item.ID_Number == null)
                    continue;
                DoExportToExcel(item, folderName);
            }
            System.Windows.MessageBox.Show(COMFUCT.LanguageStr("ExportDone", ""));
            btnExportExcel.IsEnabled = true;
            // Open the folder
            COMFUCT.ShellExecute(IntPtr.Zero, "open", "explorer.exe", folderName, folderName, COMFUCT.ShowCommands.SW_SHOWNORMAL);
        }

        private void DoExportToExcel(UC_WorkoutItem2 item, string path)
        {
            var filename = GetExcelFilename(item, path);

            IWorkbook workbook//First Create a Workbook
                = new NPOI.XSSF.UserModel.XSSFWorkbook();
            ISheet sheet1 = workbook.CreateSheet();
            IRow row1 = sheet1.CreateRow(0);
            row1.CreateCell(0).SetCellValue("ID Number");
            row1.CreateCell(1).SetCellValue("Name");
            row1.CreateCell(2).SetCellValue("Time");
            row1.CreateCell(3).SetCellValue("Distance");
            row1.CreateCell(4).SetCellValue("Calories");
            row1.CreateCell(5).SetCellValue("WATT");
            row1.CreateCell(6).SetCellValue("SPEED");
            row1.CreateCell(7).SetCellValue("RPM");
            row1.CreateCell(8).SetCellValue("Pulse");
            row1.CreateCell(9).SetCellValue("LEVEL");

            // Sheet row i+1 holds Datas[i], and the ID and name are repeated on every row. A null
            // field leaves its cell uncreated.
            for (int i = 0; i < item.Datas.Count; i++)
            {
                var data = item.Datas[i];
                var rowI = sheet1.CreateRow(i + 1);
                if (item.ID_Number != null) rowI.CreateCell(0).SetCellValue(item.ID_Number);
                if (item.UserName != null) rowI.CreateCell(1).SetCellValue(item.UserName);
                if (data.Time != null)
                {
                    // Time is a count of seconds written as text, so 3725 becomes 01:02:05.
                    TimeSpan ts = TimeSpan.FromSeconds((int)data.Time);
                    var s = ts.ToString(@"hh\:mm\:ss");
                    rowI.CreateCell(2).SetCellValue(s);
                }
                if (data.Distance != null) rowI.CreateCell(3).SetCellValue((int)data.Distance);
                if (data.Calories != null) rowI.CreateCell(4).SetCellValue((int)data.Calories);
                if (data.WATT != null) rowI.CreateCell(5).SetCellValue((int)data.WATT);
                if (data.SPEED != null) rowI.CreateCell(6).SetCellValue((int)data.SPEED);
                if (data.RPM != null) rowI.CreateCell(7).SetCellValue((int)data.RPM);
                if (data.Pulse != null) rowI.CreateCell(8).SetCellValue((int)data.Pulse);
                if (data.LEVEL != null) rowI.CreateCell(9).SetCellValue((int)data.LEVEL);
            }

            // FileMode.Create would overwrite a file, but GetExcelFilename has already picked a
            // name that did not exist.
            using (FileStream fs = new FileStream(filename, FileMode.Create))
            {
                workbook.Write(fs);
            }
        }

        private string GetExcelFilename(UC_WorkoutItem2 item, string path)
        {
            // 檔名 = [會員id(AB這類的名稱)]，如果沒有, 就取隨機名稱
            string filename = "";
            if (item.ID_Number != null)
            {
                if (filename.Length > 0)
                    filename += "_";
                filename += item.ID_Number;
            }
            if (filename.Length == 0)
                filename = Path.GetRandomFileName();

            // 取得一個完整的檔名
            string fullname;
            string suffix = "";
            // Keeps adding a new random suffix until the name is free. For example, if A12.xlsx
            // exists, the next try is A12_ followed by eight random characters.
            while (true)
            {
                fullname = Path.Combine(path, filename + suffix + ".xlsx");
                if (File.Exists(fullname) == false)
                    break;
                suffix = "_" + Path.GetFileNameWithoutExtension(Path.GetRandomFileName());
            }
            return fullname;
        }
    }
}
