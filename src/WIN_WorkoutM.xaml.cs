/*
 * A WPF dialog lists workout header records with the highest key first, lets the user pick one to
 * hand back to the caller, and deletes either one record or every record along with the WORKOUT_D
 * and WORKOUT_MEMBER rows that reference it. Window_Initialized loads the list and binds it
 * through a view source. The button handlers then read and change that same view. The caller reads
 * the picked record after the dialog returns true.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using ZalnoVik.Models;
using System.Data;
using System.Data.SQLite;
using System.Windows.Controls;
using System.Windows.Media.TextFormatting;
using System.Windows.Media.Media3D;
using System.Windows.Documents;
using System.Windows.Data;
using LiveCharts;
using LiveCharts.Wpf;

namespace ZalnoVik
{
    /// <summary>
    /// Interaction logic for WIN_WorkoutM.xaml
    /// </summary>
    public partial class WIN_WorkoutM : Window
    {
        /// <summary>
        /// The view every handler reads; it is only set in Window_Initialized, so the handlers rely
        /// on that having run first.
        /// </summary>
        private ListCollectionView listCollectionView;
        private CollectionViewSource viewSource;
        public WIN_WorkoutM()
        {
            InitializeComponent();
        }

        private void btnDelete_Click_1(object sender, RoutedEventArgs e)
        {
            // An empty list returns before asking, so CurrentItem is never read when there is
            // nothing to delete.
            if (listCollectionView.Count == 0)
                return;
            if (MessageBox.Show(COMFUCT.LanguageStr("WIN_WorkoutM_MSG1", "確定刪除?"), "Confirm", MessageBoxButton.OKCancel,
                MessageBoxImage.Question) == MessageBoxResult.OK)
            {
                var item = (listCollectionView.CurrentItem as WORKOUT_M);
                //從table 刪除
                DatabaseContext dbEntities = new DatabaseContext();
                // The key is passed as a {0} parameter, not pasted into the SQL text; the header
                // row and its linked rows are removed by three separate commands.
                dbEntities.Database.ExecuteSqlCommand("delete FROM WORKOUT_M where PKEY = {0}", item.PKEY);
                dbEntities.Database.ExecuteSqlCommand("delete FROM WORKOUT_D where WORKOUT_M_PKEY = {0}", item.PKEY);
                dbEntities.Database.ExecuteSqlCommand("delete FROM WORKOUT_MEMBER where WORKOUT_M_PKEY = {0}", item.PKEY);
                ////DataGrid 刪除
                listCollectionView.Remove(item);
                //重整dataGrid
                COMFUCT.RefreshDataGrid(dataGrid);
            }
        }
        /// <summary>
        /// Stays null unless OK is pressed while at least one row is listed.
        /// </summary>
        public WORKOUT_M GSD_WorkoutM { get; private set; } = null;

        private void Window_Initialized(object sender, EventArgs e)
        {
            //dataGrid -------------------start
            viewSource = (CollectionViewSource)FindResource("viewSource");
            List<WORKOUT_M> listObject = new DatabaseContext().WORKOUT_M.OrderByDescending(r => r.PKEY).ToList();
            listCollectionView = COMFUCT.BindingViewSource(viewSource, listObject);
            //dataGrid -------------------end

        }

        private void btnOK_Click(object sender, RoutedEventArgs e)
        {
            if (listCollectionView.Count == 0)
            {
                // Setting DialogResult closes the modal window; with nothing listed it returns
                // false and GSD_WorkoutM stays null.
                DialogResult = false;
                return;
            }
            GSD_WorkoutM = listCollectionView.CurrentItem as WORKOUT_M;
            DialogResult = true;
        }

        private void btnDeleteall_Click(object sender, RoutedEventArgs e)
        {
            if (listCollectionView.Count == 0)
                return;
            if (MessageBox.Show(COMFUCT.LanguageStr("WIN_WorkoutM_MSG1", "確定刪除?"), "Confirm", MessageBoxButton.OKCancel,
                MessageBoxImage.Question) == MessageBoxResult.OK)
            {
                //從table 刪除
                DatabaseContext dbEntities = new DatabaseContext();
                // All three tables are cleared with no filter; the view itself is only refreshed,
                // and the window then closes.
                dbEntities.Database.ExecuteSqlCommand(String.Format("delete FROM WORKOUT_M"));
                dbEntities.Database.ExecuteSqlCommand(String.Format("delete FROM WORKOUT_D"));
                dbEntities.Database.ExecuteSqlCommand(String.Format("delete FROM WORKOUT_MEMBER"));
                ////重整dataGrid
                COMFUCT.RefreshDataGrid(dataGrid);
                Close();
            }
        }
    }
}
