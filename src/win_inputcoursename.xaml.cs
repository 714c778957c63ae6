/*
 * Dialog that asks for a course name. OK stores the trimmed text in GSD_CourseName and closes with
 * DialogResult true, while Cancel closes with false, and the caller reads GSD_CourseName after
 * ShowDialog returns true.
 */
using System;
using System.Windows;
using System.Windows.Controls;

namespace ZalnoVik
{
    /// <summary>
    /// Interaction logic for WIN_InputCourseName.xaml
    /// </summary>
    public partial class WIN_InputCourseName : Window
    {
        public string GSD_CourseName {
            get;
            set;
        }

        public WIN_InputCourseName()
        {
            InitializeComponent();
        }

        private void btnOK_Click(object sender, RoutedEventArgs e)
        {
            GSD_CourseName = edText.Text.Trim();
            // Whitespace-only input is rejected and the dialog stays open, though GSD_CourseName
            // still holds the empty string.
            if (GSD_CourseName.Length == 0)
            {
                System.Windows.MessageBox.Show(COMFUCT.LanguageStr("WIN_InputCourseName_NoInput", ""));
                return;
            }
            this.DialogResult = true;
        }

        private void btnCANCEL_Click(object sender, RoutedEventArgs e)
        {
            this.DialogResult = false;
        }
    }
}
