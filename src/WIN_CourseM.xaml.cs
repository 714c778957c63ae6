/*
 * Shows up to ten courses from the CourseM table as buttons in a two-column grid and reacts to a
 * click according to DialogMode. In Reader mode a click loads that course's CourseD rows in
 * SECTION order into GSD_ListCourseD and closes the dialog with a true result. In Save mode a
 * click asks for a new course name and writes it to CourseM. It then replaces all CourseD rows of
 * that course with the entries of GSD_ListCourseD, so the caller must set DialogMode, and for Save
 * mode also GSD_ListCourseD, before any button is clicked.
 */
using ZalnoVik.Models;
using System;
using System.Collections.Generic;
using System.Data.Entity;
using System.Linq;
using System.Windows;
using System.Windows.Controls;

namespace ZalnoVik
{
    /// <summary>
    /// WIN_CourseM.xaml 的互動邏輯
    /// </summary>
    public partial class WIN_CourseM : Window
    {
        public enum EDialogMode  // 課程視窗模式
        {
            Reader, // 非編輯模式
            Save    // 可編輯模式
        }

        public WIN_CourseM()
        {
            InitializeComponent();
        }

        private void Window_Initialized(object sender, EventArgs e)
        {
            //讀取課程主檔
            using var DB = new DatabaseContext();
            // PKEY order fixes which course lands in which cell, so the layout is the same each
            // time the window opens.
            var SQL = DB.CourseM.OrderBy(r => r.PKEY);  //讀取 CourseM
            int Counter = 0;  //記數從0開始  //紀錄計算CourseM幾筆資料由0開始
            var TableData = SQL.ToList();
            
            myButtonGrid.Children.Clear();
            // i is the grid column and j the row, so buttons fill down column 0 before column 1;
            // for example Counter 7 is placed at column 1, row 2.
            for (int i = 0; i < 2; i++)
            {
                for (int j = 0; j < 5; j++)
                {
                    // With fewer than ten rows in CourseM, only that many buttons are laid out.
                    if (Counter >= TableData.Count)
                    {
                        // This leaves only the inner loop; each later outer pass breaks again at
                        // once, so no further buttons are added.
                        break;
                    }
                    //系統自動配置按鈕
                    Button btnAdd = new Button();
                    btnAdd.Style = (Style)Application.Current.Resources["ButtonStyle1"];
                    //將Button掛接到Grid中
                    myButtonGrid.Children.Add(btnAdd);
                    //指定Button在Grid中的行列位置
                    btnAdd.SetValue(Grid.ColumnProperty, i);
                    btnAdd.SetValue(Grid.RowProperty, j);
                    btnAdd.FontSize = 18;
                    btnAdd.Margin = new Thickness(5);
                    // The buttons take rows 0 to 9 in PKEY order.
                    btnAdd.Tag = TableData[Counter];
                    btnAdd.Content = TableData[Counter].CourseName;
                    btnAdd.Click += Btn_Click;
                    Counter = Counter + 1;
                }
            }
        }        

        // 課程視窗模式：讀取記錄或編輯記錄(叫出窗口時,告訴窗口需要進入哪個模式)
        public EDialogMode DialogMode { get; set; }  // DialogMode必須為公開

        // 視窗介面(View)與邏輯(MVVM中的ViewModel程式)之間溝通的橋梁，可進行雙向資料通訊
        // For CourseD
        public List<CourseD> GSD_ListCourseD { get; set; }

        // For CourseM
        public CourseM GSD_CourseM { get; set; }

        private void Btn_Click(object sender, RoutedEventArgs e)
        {
            var TempBtn = (Button)sender;
            GSD_CourseM = (CourseM)TempBtn.Tag;

            if (DialogMode == EDialogMode.Reader)
            {
                // 查詢主功能表(CourseM)的明細功能表(CourseD)
                using var DB = new DatabaseContext();
                var SQL = DB.CourseD.Where(r => r.CourseM_PKEY == GSD_CourseM.PKEY).OrderBy(r => r.SECTION);
                List<CourseD> CourseDs = SQL.ToList();

                GSD_ListCourseD = CourseDs; //將讀到的資料列表放在GSD_ListCourseD中
                // Setting DialogResult closes the window and makes the caller's ShowDialog return
                // true.
                DialogResult = true;
            }
            else
            {
                WIN_InputCourseName DialogForm = new WIN_InputCourseName
                {
                    Owner = this    //WIN_InputCourseName上面要掛一個WIN_CourseM
                };
                DialogForm.edText.Text = GSD_CourseM.CourseName;
                // Cancelling the name dialog changes nothing in the database and keeps this window
                // open.
                if (DialogForm.ShowDialog() == true)
                {
                    // 若是寫入模式，取回DialogForm傳回的課程名稱改回CourseM.CourseName，然後存檔
                    GSD_CourseM.CourseName = DialogForm.GSD_CourseName; 
                    // 更新
                    using var DB = new DatabaseContext();
                    var CourseMData = DB.CourseM.Where(r=>r.PKEY==GSD_CourseM.PKEY).FirstOrDefault();
                    CourseMData.CourseName = GSD_CourseM.CourseName;
                    // 更新後一定要存檔
                    DB.SaveChanges();
                    // 將新的名稱帶回課程名稱列表上
                    TempBtn.Content = GSD_CourseM.CourseName;

                   
        
                    string strSQL = "delete from CourseD where CourseM_PKEY={0}";
                    // All existing CourseD rows of the course are deleted before the loop re-adds
                    // them, so the detail list is replaced rather than merged.
                    DB.Database.ExecuteSqlCommand(strSQL, GSD_CourseM.PKEY);
                    int SerialNo = 0; 
                    // GSD_ListCourseD is read here without a null check.
                    foreach (var ROW in GSD_ListCourseD)  
                    {
                        SerialNo++;
                        CourseD CourseDData = new CourseD();  
                                     //來源資料　//放置資料 //是否一致   //不包含欄位
                        COMFUCT.CopyRecord(ROW, CourseDData, true,new List<string>() { "TimeLine","TimerTimesp"});                       
                        CourseDData.CourseM_PKEY = GSD_CourseM.PKEY;
                        // Sections are renumbered from 1 in list order; a list of three entries
                        // yields sections 1, 2 and 3 whatever their earlier values.
                        CourseDData.SECTION = SerialNo;
                        DB.CourseD.Add(CourseDData);
                    }
                    // The new details are saved in a second SaveChanges, after the course name was
                    // already stored by the first one.
                    DB.SaveChanges();

                    // 將模式切換視窗的結果設為true(return true)
                        DialogResult = true;
                }

            }

        }
    }
}
