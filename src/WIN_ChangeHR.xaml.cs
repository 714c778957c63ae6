using System;
using System.Windows;
using System.Windows.Controls;
using ZalnoVik.Models;

namespace ZalnoVik
{
    /// <summary>
    /// WIN_ChangeHR.xaml 的互動邏輯
    /// </summary>
    public partial class WIN_ChangeHR : Window
    {
        public WIN_ChangeHR()
        {
            InitializeComponent();
        }

        public int HR_TargetNo { get; set; }

        private void Button_Click(object sender, RoutedEventArgs e)
        {
            var btn = (Button)sender;
            // Tag comes from the XAML as a string "0" to "6". Setting DialogResult closes the
            // dialog.
            this.HR_TargetNo = Convert.ToInt32(btn.Tag);
            this.DialogResult = true;
        }
    }
}
