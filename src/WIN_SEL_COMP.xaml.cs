/*
 * Shows a dialog where the user ticks members to compare, laid out as check boxes four per row.
 * Init must run before the dialog is shown. On OK the chosen members are appended to
 * GSD_SEL_MEMBER and DialogResult becomes true, while Cancel sets it false.
 */
using ZalnoVik.Models;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;

namespace ZalnoVik
{
	/// <summary>
	/// WIN_SEL_COMP.xaml 的互動邏輯
	/// </summary>
	public partial class WIN_SEL_COMP : Window
	{
		public WIN_SEL_COMP()
		{
			this.InitializeComponent();
		}

		private List<Member> memberList;
		/// <summary>
		/// Check boxes made by Init, in member order; btnOK_Click reads their ticks from here.
		/// </summary>
		private List<CheckBox> list = new List<CheckBox>();
		public List<Member> GSD_SEL_MEMBER = new List<Member>();
		/// <summary>
		/// Upper limit on ticked boxes, enforced by btnOK_Click; the lower limit of 2 is fixed.
		/// </summary>
		public int GSD_MAX_COUNT { get; set; } = 4;

		public void Init(List<Member> memberList)
		{
			this.memberList = memberList;

			this.list.Clear();
			int GridCount = 4;
			// Rows are the member count divided by four, rounded up: 10 members give 2 full rows
			// plus one for the remainder, so 3 rows with 2 boxes in the last.
			int count = this.memberList.Count / GridCount;
			if (this.memberList.Count % GridCount > 0)
			{
				count++;
			}
			this.GRID_MEMBER.RowDefinitions.Clear();
			this.GRID_MEMBER.ColumnDefinitions.Clear();
			for (int i = 0; i < count; i++)
			{
				RowDefinition row = new RowDefinition();
				this.GRID_MEMBER.RowDefinitions.Add(row);
			}
			for (int i = 0; i < GridCount; i++)
			{
				ColumnDefinition column = new ColumnDefinition();
				this.GRID_MEMBER.ColumnDefinitions.Add(column);
			}
			this.GRID_MEMBER.Children.Clear();
			int memberIndex = -1;
			for (int i = 0; i < count; i++)
			{
				for (int j = 0; j < GridCount; j++)
				{
					var ckMember = new CheckBox();
					memberIndex++;
					if (memberIndex >= this.memberList.Count)
					{
						break;
					}
					ckMember.Content = this.memberList[memberIndex].ID_Number + "." + this.memberList[memberIndex].UserName;
					// The Tag carries the Member so btnOK_Click can recover it without a lookup.
					ckMember.Tag = this.memberList[memberIndex];
					this.GRID_MEMBER.Children.Add(ckMember);
					ckMember.FontSize = 25;
					ckMember.Foreground = Brushes.White;
					ckMember.SetValue(Grid.ColumnProperty, j);
					ckMember.SetValue(Grid.RowProperty, i);
					ckMember.SetValue(Grid.VerticalAlignmentProperty, VerticalAlignment.Center);
					ckMember.SetValue(Grid.HorizontalAlignmentProperty, HorizontalAlignment.Left);
					this.list.Add(ckMember);
				}
			}
		}

		private void btnOK_Click(object sender, RoutedEventArgs e)
		{
			var itemList = this.list.Where(r => r.IsChecked.GetValueOrDefault(false)).ToList();

			if (itemList.Count < 2)
			{
				MessageBox.Show(COMFUCT.LanguageStr("WIN_SEL_COMP_MSG1", "至少要選擇2個比較值"));
				return;
			}
			if (itemList.Count > GSD_MAX_COUNT)
			{
				// The localized text is formatted again with the count, so a translated string
				// containing {0} also shows the limit.
				MessageBox.Show(String.Format(COMFUCT.LanguageStr("WIN_SEL_COMP_MSG3", String.Format("不可選擇超過{0}個比較值", GSD_MAX_COUNT)), GSD_MAX_COUNT));
				return;
			}

			foreach (var item in itemList)
			{
				var m = (Member)item.Tag;
				this.GSD_SEL_MEMBER.Add(m);
			}
			this.DialogResult = true;
		}


		private void btnCANCEL_Click(object sender, RoutedEventArgs e)
		{
			this.DialogResult = false;
		}
	}
}
