/*
 * Shows a workout screen as a square grid of UC_WorkoutItem3 tiles, one per member, and can swap
 * that grid for a comparison page. After Init builds the tiles, callers push member data through
 * DispData, fill empty tiles with AddItemList, and set HR_TARGET or CustTargetColor to change the
 * background image. A mouse-enter reveals the title bar, and a background task hides it again once
 * five seconds pass without moving or resizing the window. Digit keys 0 to 6 are passed on to
 * OnMyKeyDown subscribers, and closing is refused unless CanClose is true.
 */
using ZalnoVik.Models;
using System;
using System.Collections.Generic;
using System.Data.SqlTypes;
using System.Linq;
using System.Management;
using System.Threading;
using System.Threading.Tasks;
using System.Timers;
using System.Windows;
using System.Windows.Automation.Peers;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using Timer = System.Timers.Timer;
using System.Windows.Threading;
using System.Diagnostics;
using System.Data.SQLite;
using System.Xml.Serialization;
using LiveCharts.Wpf;
using LiveCharts;
using System.ComponentModel;
using NAudio.Wave;

namespace ZalnoVik
{
	/// <summary>
	/// WORKOUT_Screen2.xaml 的互動邏輯
	/// </summary>
	public partial class WORKOUT_Screen2 : Window
	{
		public WORKOUT_Screen2()
		{
			this.InitializeComponent();
			this.ResizeMode = ResizeMode.CanResize;
			this.WindowStyle = WindowStyle.SingleBorderWindow;

			// Starts on the tile grid; Disp_PageCOMP and Disp_Workout swap the two grids later.
			Grid_Workout_COMP.Visibility = Visibility.Collapsed;
			Grid_Workout.Visibility = Visibility.Visible;

			this.LocationChanged += WORKOUT_Screen2_LocationChanged;
		}

		private List<Member> memberList;
		private int GridCount;

		/// <summary>
		/// Tiles in row-major order as created by Init; DispMode, DispData and AddItemList all work
		/// over this list.
		/// </summary>
		List<UC_WorkoutItem3> itemList = new List<UC_WorkoutItem3>();
		/// <summary>
		/// Indexed by HR_TARGET or CustTargetColor, so whichever is used must stay within 0 to 6.
		/// </summary>
		string[] zone = new string[7] { "target_0.png", "target_1.png", "target_2.png", "target_3.png", "target_4.png", "target_5.png", "target_6.png" };
		object objectLock = new object();

		private void Window_Closed(object sender, EventArgs e)
		{

		}

		public CourseM GSD_CourseM { get; set; }
		public WORKOUT_M GSD_WorkoutM { get; set; }
		public bool CanClose { get; set; }

		/// <summary>
		/// Builds gridCount rows and columns of equal star size and fills them row by row. key
		/// starts at userIndex and is raised before each use, so the first tile shows
		/// memberList[userIndex + 1]. With userIndex -1 and gridCount 2, the four tiles show
		/// members 0 to 3. Tiles past the end of the list stay without a member for AddItemList to
		/// fill. GSD_CourseM and GSD_WorkoutM are copied into tiles here, so set them first.
		/// </summary>
		public void Init(List<Member> memberList, int gridCount, int userIndex)
		{
			this.memberList = memberList;

			this.GridCount = gridCount;

			for (int i = 1; i <= this.GridCount; i++)
			{
				var row = new RowDefinition();
				row.Height = new GridLength(1, GridUnitType.Star);
				this.Grid_Workout.RowDefinitions.Add(row);

				var col = new ColumnDefinition();
				col.Width = new GridLength(1, GridUnitType.Star);
				this.Grid_Workout.ColumnDefinitions.Add(col);
			}
			double gridSpacingLeft = Properties.Settings.Default.間距左;
			double gridSpacingRight = Properties.Settings.Default.間距右;
			double gridSpacingTop = Properties.Settings.Default.間距上;
			double gridSpacingBottom = Properties.Settings.Default.間距下;
			int key = userIndex;
			for (int zi = 0; zi < GridCount; zi++)
			{
				for (int zj = 0; zj < GridCount; zj++)
				{
					key++;
					UC_WorkoutItem3 item = new UC_WorkoutItem3();
					item.Margin = new Thickness(gridSpacingLeft, gridSpacingTop, gridSpacingRight, gridSpacingBottom);

					Grid.SetColumn(item, zj);
					Grid.SetRow(item, zi);
					this.Grid_Workout.Children.Add(item);
					if (key < this.memberList.Count)
					{
						item.ID_Number = this.memberList[key].ID_Number;
						item.UserName = this.memberList[key].UserName;
						item.GSD_CourseM = this.GSD_CourseM;
						item.GSD_WorkoutM = this.GSD_WorkoutM;
					}
					this.itemList.Add(item);
				}
			}
		}

		public List<UC_WorkoutItem3> ItemList { get { return this.itemList; } }
		int mCustTargetColor;
		public int CustTargetColor
		{
			set
			{
				this.mCustTargetColor = value;
				// Reassigning HR_TARGET redraws the background with the new override.
				this.HR_TARGET = m_HR_TARGET;
			}
			get
			{
				return this.mCustTargetColor;
			}
		}

		int m_HR_TARGET;
		public int HR_TARGET
		{
			set
			{
				this.m_HR_TARGET = value;
				// A non-zero CustTargetColor overrides the zone; 0 means follow HR_TARGET.
				int index = this.CustTargetColor == 0 ? this.m_HR_TARGET : this.CustTargetColor;
				// With CustTargetColor 3 the image is target_3.png, whatever HR_TARGET is.
				string BackgroundPic = this.zone[index];
				this.GRID_MAIN.Background = new ImageBrush(COMFUCT.LoadResourceImage2(BackgroundPic));
			}
			get
			{
				return this.m_HR_TARGET;
			}
		}

		// update current member HR to grid
		public bool DispData(Member member)
		{
			// When the comparison page is shown, it also receives every update, before the tile
			// lookup.
			if (IsDispComp)
			{
				page_comp.Update(member);
			}

			// Matches on ID_Number and takes the first matching tile; returns false when no tile
			// holds this member.
			UC_WorkoutItem3 itemGrid = this.itemList.Where(vr => vr.ID_Number == member.ID_Number).FirstOrDefault();
			if (itemGrid != null)
			{
				itemGrid.Update(member);
				return true;
			}
			return false;
		}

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
		/// Add new member to grid
		/// </summary>
		/// <param name="member"></param>
		/// <returns></returns>
		public bool AddItemList(Member member)
		{
			foreach (UC_WorkoutItem3 item in this.itemList)
			{
				// A null ID_Number marks a tile that Init left empty. The first one found takes
				// the member, and false means every tile is taken.
				if (item.ID_Number == null)
				{
					item.ID_Number = member.ID_Number;
					item.Update(member);
					return true;
				}
			}
			return false;
		}


		private void BtnClose_Click(object sender, RoutedEventArgs e)
		{

		}

		private void Window_Activated(object sender, EventArgs e)
		{

		}

		bool isShowTitle;
		private void Grid_MouseEnter(object sender, MouseEventArgs e)
		{
			// The flag keeps a second mouse-enter from starting another watcher task while one is
			// still running.
			if (isShowTitle) { return; }
			isShowTitle = true;
			this.ResizeMode = ResizeMode.CanResize;
			this.WindowStyle = WindowStyle.SingleBorderWindow;
			stopwatch.Restart();

			// Polls once a second on a pool thread. Moving or resizing restarts the stopwatch, so
			// the title bar hides only after 5 seconds without either. Window properties must be
			// set through Dispatcher.Invoke because this loop runs off the UI thread.
			Task.Run(() =>
			{
				while (true)
				{
					if (this.stopwatch.ElapsedMilliseconds > 5000)
					{
						this.Dispatcher.Invoke(() =>
						{
							this.ResizeMode = ResizeMode.NoResize;
							this.WindowStyle = WindowStyle.None;
						});
						break;
					}
					Thread.Sleep(1000);
				}
				this.stopwatch.Stop();
				isShowTitle = false;
			});
		}

		event KeyEventHandler m_OnMyKeyDown;
		/// <summary>
		/// Subscription is guarded by objectLock, so handlers can be added or removed from several
		/// threads.
		/// </summary>
		public event KeyEventHandler OnMyKeyDown
		{
			add
			{
				lock (this.objectLock) { m_OnMyKeyDown += value; }
			}
			remove
			{
				lock (this.objectLock) { m_OnMyKeyDown -= value; }
			}
		}

		private void Window_PreviewKeyDown(object sender, KeyEventArgs e)
		{
			// Only digits 0 to 6 from the top row or the number pad reach subscribers; every other
			// key is ignored.
			if (e.Key == Key.NumPad0 || e.Key == Key.D0)
			{
				if (m_OnMyKeyDown != null) { m_OnMyKeyDown(this, e); }
			}
			else if (e.Key == Key.NumPad1 || e.Key == Key.D1)
			{
				if (m_OnMyKeyDown != null) { m_OnMyKeyDown(this, e); }
			}
			else if (e.Key == Key.NumPad2 || e.Key == Key.D2)
			{
				if (m_OnMyKeyDown != null) { m_OnMyKeyDown(this, e); }
			}
			else if (e.Key == Key.NumPad3 || e.Key == Key.D3)
			{
				if (m_OnMyKeyDown != null) { m_OnMyKeyDown(this, e); }
			}
			else if (e.Key == Key.NumPad4 || e.Key == Key.D4)
			{
				if (m_OnMyKeyDown != null) { m_OnMyKeyDown(this, e); }
			}
			else if (e.Key == Key.NumPad5 || e.Key == Key.D5)
			{
				if (m_OnMyKeyDown != null) { m_OnMyKeyDown(this, e); }
			}
			else if (e.Key == Key.NumPad6 || e.Key == Key.D6)
			{
				if (m_OnMyKeyDown != null) { m_OnMyKeyDown(this, e); }
			}
		}

		private void Window_Closing(object sender, System.ComponentModel.CancelEventArgs e)
		{
			// The window stays open until the owner sets CanClose.
			e.Cancel = !this.CanClose;
		}

		COMFUCT.EDispMode m_DispMode;
		public COMFUCT.EDispMode DispMode
		{
			get
			{
				return this.m_DispMode;
			}
			set
			{
				this.m_DispMode = value;
				// Pushes the mode to every tile that Init created, so set it after Init.
				foreach (var item in this.itemList)
				{
					item.DispMode = this.m_DispMode;
				}
			}
		}

		public Page_COMP page_comp;
		private void GRID_MAIN_MouseLeave(object sender, MouseEventArgs e)
		{
		}


		Stopwatch stopwatch = new Stopwatch();
		private void WORKOUT_Screen2_LocationChanged(object sender, EventArgs e)
		{
			this.stopwatch.Restart();
		}

		private void Window_SizeChanged(object sender, SizeChangedEventArgs e)
		{
			this.stopwatch.Restart();
		}

		public void UpdateTime(string sTime)
		{
			lbDuration.Content = sTime;
		}

		public bool IsDispComp { get; set; }
		public void Disp_PageCOMP(List<Member> list)
		{
			// The page is created and navigated to once, then re-initialised with the new list on
			// each later call.
			if (this.page_comp == null)
			{
				this.page_comp = new Page_COMP();
				this.MainFrame.NavigationService.Navigate(this.page_comp);
			}
			this.page_comp.Init(list, this.GSD_WorkoutM);
			this.IsDispComp = true;
			Grid_Workout.Visibility = Visibility.Collapsed;
			Grid_Workout_COMP.Visibility = Visibility.Visible;
		}
		public void Disp_Workout()
		{
			this.IsDispComp = false;
			Grid_Workout.Visibility = Visibility.Visible;
			Grid_Workout_COMP.Visibility = Visibility.Collapsed;
		}
	}
}
