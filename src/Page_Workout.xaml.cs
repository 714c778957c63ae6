using ZalnoVik.Models;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;

namespace ZalnoVik
{
    /// <summary>
    /// Page_Workout.xaml 的互動邏輯
    /// </summary>
    public partial class Page_Workout : Page
    {
        public Page_Workout()
        {
            InitializeComponent();
        }

        private List<UC_WorkoutItem3> itemList = new List<UC_WorkoutItem3>();

        public CourseM GSD_CourseM { get; set; }
        public WORKOUT_M GSD_WorkoutM { get; set; }

        /// <summary>
        /// The zone shown. WORKOUT paints its picture behind the frame, and the page has no
        /// background of its own, so that picture shows through.
        /// </summary>
        public int HR_TARGET { get; set; }

        /// <summary>
        /// Lays out one tile per rider. Layout 1 puts the riders in one row; the others make a
        /// square, 4 by 4 for layout 8 and 5 by 5 for layout 9, whose remaining riders go to the
        /// second screen. Set GSD_CourseM and GSD_WorkoutM before calling.
        /// </summary>
        public void Init(string DeviceName, int Group, int NumberOfUsers, int ItemIndex, List<Member> memberList)
        {
            int rowCount;
            int colCount;
            if (ItemIndex == 1)
            {
                rowCount = 1;
                colCount = NumberOfUsers;
            }
            else if (ItemIndex == 8)
            {
                rowCount = colCount = 4;
            }
            else if (ItemIndex == 9)
            {
                rowCount = colCount = 5;
            }
            else
            {
                rowCount = colCount = (int)Math.Sqrt(NumberOfUsers);
            }

            for (int i = 0; i < rowCount; i++)
            {
                Grid_Workout.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
            }
            for (int i = 0; i < colCount; i++)
            {
                Grid_Workout.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            }

            Thickness margin = new Thickness(Properties.Settings.Default.間距左, Properties.Settings.Default.間距上,
                Properties.Settings.Default.間距右, Properties.Settings.Default.間距下);
            int key = 0;
            for (int zi = 0; zi < rowCount; zi++)
            {
                for (int zj = 0; zj < colCount; zj++)
                {
                    UC_WorkoutItem3 item = new UC_WorkoutItem3();
                    item.Margin = margin;
                    item.GSD_CourseM = GSD_CourseM;
                    item.GSD_WorkoutM = GSD_WorkoutM;
                    Grid.SetColumn(item, zj);
                    Grid.SetRow(item, zi);
                    Grid_Workout.Children.Add(item);
                    if (key < memberList.Count)
                    {
                        item.ID_Number = memberList[key].ID_Number;
                        item.UserName = memberList[key].UserName;
                    }
                    itemList.Add(item);
                    key++;
                }
            }
        }

        public COMFUCT.EDispMode DispMode
        {
            set
            {
                foreach (var item in itemList)
                {
                    item.DispMode = value;
                }
            }
        }

        /// <summary>
        /// Shows the reading on the tile of its rider; false when no tile has that ID.
        /// </summary>
        public bool DispData(Member member)
        {
            UC_WorkoutItem3 itemGrid = itemList.Where(vr => vr.ID_Number == member.ID_Number).FirstOrDefault();
            if (itemGrid == null)
            {
                return false;
            }
            itemGrid.Update(member);
            return true;
        }

        /// <summary>
        /// Clears the tiles whose rider stopped sending.
        /// </summary>
        public void Remove_Timeout_ItemList()
        {
            foreach (UC_WorkoutItem3 item in itemList)
            {
                if (item.Color != null && item.IsTimeout)
                {
                    item.ClearFrame();
                }
            }
        }

        /// <summary>
        /// Gives the first tile without a rider to this one; false when every tile is taken.
        /// </summary>
        public bool AddItemList(Member member)
        {
            UC_WorkoutItem3 item = itemList.Where(vr => vr.ID_Number == null).FirstOrDefault();
            if (item == null)
            {
                return false;
            }
            item.ID_Number = member.ID_Number;
            item.Update(member);
            return true;
        }
    }
}
