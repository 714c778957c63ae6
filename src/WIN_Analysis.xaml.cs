/*
 * Shows one recorded workout session for a chosen member: summary labels, four time series (pulse,
 * RPM, watts, level) and the share of samples in each of six heart-rate zones. Selecting a member
 * or toggling a series checkbox starts DoDrawChart on a worker thread, which reloads that member's
 * detail rows and pushes results back through the Dispatcher. The IsDrawChart flag is shared
 * between the UI handlers and the worker, and lets only one draw run at a time. The window can
 * also open a comparison dialog for the session and save the top grid as a JPEG image.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using ZalnoVik.Models;
using LiveCharts;
using LiveCharts.Defaults;
using LiveCharts.Wpf;

namespace ZalnoVik
{
    /// <summary>
    /// WIN_Analysis.xaml 的互動邏輯
    /// </summary>
    public partial class WIN_Analysis : Window
    {
        public WIN_Analysis(WORKOUT_M workoutM)
        {
            // IsInit is raised around InitializeComponent so the checkbox handlers ignore
            // Checked/Unchecked events fired while the XAML builds the window; GSD_WORKOUT_M is
            // set first because InitDB reads its PKEY.
            IsInit = true;
            GSD_WORKOUT_M = workoutM;
            InitializeComponent();
            IsInit = false;
        }

        /// <summary>
        /// Set when a draw starts and cleared in the last dispatcher callback of DoDrawChart, or
        /// when its read fails. Requests that arrive meanwhile are dropped, not queued.
        /// </summary>
        bool IsDrawChart = false;

        public SeriesCollection SeriesCollection { get; set; }
        public string[] Labels { get; set; }
        public Func<double, string> YFormatter { get; set; }

        public ChartValues<long> Pulse_Values = new ChartValues<long>();
        public ChartValues<long> RPM_Values = new ChartValues<long>();
        public ChartValues<long> WATT_Values = new ChartValues<long>();
        public ChartValues<long> LEVEL_Values = new ChartValues<long>();

        public WORKOUT_M GSD_WORKOUT_M { get; }
        public List<WORKOUT_MEMBER> GSD_WorkoutMember { get; private set; }

        bool IsInit
        {
            get;
            set;
        }

        public List<WORKOUT_D> GSD_WORKOUT_D_LIST { get; private set; }

        private void Window_Initialized(object sender, EventArgs e)
        {
            Clear_Label();

            InitDB();

            SeriesCollection = new SeriesCollection();
            // Index 0 is blank so the seven labels line up with the seven-slot percentage array
            // filled in DoDrawChart, where slot 0 is never used.
            Labels = new[] {"", "0 - 60%", "61% - 70%", "71% - 80%", "81% - 90%", "91% - 100%", "> 100%" };
            // Zero ticks show as empty text; other values are rounded to whole numbers, e.g. 42.6
            // shows as "43".
            YFormatter = value => value == 0d ? "" : value.ToString("0");

            // The window is its own binding source, so the XAML can bind to SeriesCollection,
            // Labels and YFormatter.
            this.DataContext = this;
        }

        private void Clear_Label()
        {
            lbDuration.Content = "";
            lbCalories.Content = "";
            lbRPM_AVG.Content = "";
            lbRPM_MAX.Content = "";
            lbWatt_AVG.Content = "";
            lbWatt_MAX.Content = "";
            lbPulse_AVG.Content = "";
            lbPulse_MAX.Content = "";
            lbSaveName.Content = "";
        }

        private void InitDB()
        {
            using var db = new DatabaseContext();

            // Lists only the members of this session, ordered by ID_Number; the combo box then
            // selects by ID_Number and shows DispName.
            this.GSD_WorkoutMember = db.WORKOUT_MEMBER.Where(r => r.WORKOUT_M_PKEY == this.GSD_WORKOUT_M.PKEY).OrderBy(r => r.ID_Number).ToList();
            this.edUser.ItemsSource = GSD_WorkoutMember;
            this.edUser.SelectedValuePath = "ID_Number";
            this.edUser.DisplayMemberPath = "DispName";
        }

        private void ck_Checked(object sender, RoutedEventArgs e)
        {
            if (IsDrawChart)
            {
                return;
            }
            if (IsInit)
            {
                return;
            }
            if (this.edUser.SelectedIndex == -1)
            {
                return;
            }

            // Unlike the other entry points, this path disables the four checkboxes until
            // DoDrawChart returns, so repeated clicks cannot start more draws.
            IsDrawChart = true;

            this.ckWATT.IsEnabled = false;
            this.ckRPM.IsEnabled = false;
            this.ckPULSE.IsEnabled = false;
            this.ckLEVEL.IsEnabled = false;

            var workoutMember = this.edUser.SelectedItem as WORKOUT_MEMBER;

            Task.Run(() =>
            {
                this.DoDrawChart(workoutMember);

                this.Dispatcher.Invoke(() =>
                {
                    this.ckWATT.IsEnabled = true;
                    this.ckRPM.IsEnabled = true;
                    this.ckPULSE.IsEnabled = true;
                    this.ckLEVEL.IsEnabled = true;
                });
            });
        }

        private void ck_UnChecked(object sender, RoutedEventArgs e)
        {
            if(IsInit)
            {
                return;
            }
            if (this.edUser.SelectedIndex == -1)
            {
                return;
            }

            var workoutMember = this.edUser.SelectedItem as WORKOUT_MEMBER;

            // Goes through TaskDrawChart, which applies the same busy check plus a null check on
            // the selected member.
            TaskDrawChart(workoutMember);
        }

        private void TaskDrawChart(WORKOUT_MEMBER workoutMember)
        {
            if(IsDrawChart)
            {
                return;
            }

            if (workoutMember == null)
            {
                return;
            }
            // Cleared again only by DoDrawChart's final dispatcher callback or by its read-error
            // handler.
            IsDrawChart = true;

            Task.Run(() =>
            {
                DoDrawChart(workoutMember);
            });

        }

        private void DoDrawChart(WORKOUT_MEMBER workoutMember)
        {
            using var db = new DatabaseContext();

            try
            {
                // Rows are ordered by ISEQ so each ChartValues list follows the recorded sample
                // order.
                this.GSD_WORKOUT_D_LIST = db.WORKOUT_D
                        .Where(r => r.WORKOUT_M_PKEY == workoutMember.WORKOUT_M_PKEY && r.ID_Number == workoutMember.ID_Number)
                        .OrderBy(r => r.ISEQ).ToList();
            }
            catch (Exception ex)
            {
                // A failed read ends this draw, so the next request can draw again.
                this.Dispatcher.Invoke(() =>
                {
                    IsDrawChart = false;
                    MessageBox.Show(ex.Message, "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                });
                return;
            }

            // DispSummary blocks on the UI thread, so the labels are filled before the series
            // values are replaced.
            this.DispSummary(workoutMember);

            long fullCount = this.GSD_WORKOUT_D_LIST.Count;
            if (fullCount == 0)
            {
                // Avoids division by zero below; with no rows every zone count is 0, so every
                // percentage is 0.
                fullCount = 1;
            }

            this.Pulse_Values.Clear();
            this.RPM_Values.Clear();
            this.WATT_Values.Clear();
            this.LEVEL_Values.Clear();

            foreach (var row in GSD_WORKOUT_D_LIST)
            {
                // A missing reading is plotted as 0 rather than skipped, so all four series keep
                // the same length.
                Pulse_Values.Add(row.Pulse.GetValueOrDefault(0));
                RPM_Values.Add(row.RPM.GetValueOrDefault(0));
                WATT_Values.Add(row.WATT.GetValueOrDefault(0));
                LEVEL_Values.Add(row.LEVEL.GetValueOrDefault(0));
            }

            this.Dispatcher.InvokeAsync(() =>
            {
                this.mySeries_PULSE.Values = this.Pulse_Values;
                this.mySeries_RPM.Values = this.RPM_Values;
                this.mySeries_WATT.Values = this.WATT_Values;
                this.mySeries_LEVEL.Values = this.LEVEL_Values;

                // Each series is redrawn with the new data but shown only if its checkbox is
                // ticked; Hidden keeps its place in the chart layout.
                this.mySeries_PULSE.Visibility = ckPULSE.IsChecked.GetValueOrDefault(false) ? Visibility.Visible : Visibility.Hidden;
                this.mySeries_RPM.Visibility = ckRPM.IsChecked.GetValueOrDefault(false) ? Visibility.Visible : Visibility.Hidden;
                this.mySeries_WATT.Visibility = ckWATT.IsChecked.GetValueOrDefault(false) ? Visibility.Visible : Visibility.Hidden;
                this.mySeries_LEVEL.Visibility = ckLEVEL.IsChecked.GetValueOrDefault(false) ? Visibility.Visible : Visibility.Hidden;
            });

            double[] list_percentage = new double[7];

            long[] counts = new long[7];

            for (int iHR_ZONE = 1; iHR_ZONE <= 6; iHR_ZONE++)
            {
                // Only rows with a positive pulse count toward a zone; a null Pulse fails the
                // lifted comparison and is left out too.
                var list1 = this.GSD_WORKOUT_D_LIST
                    .Where(r => r.Color == iHR_ZONE && r.Pulse > 0).ToList();

                counts[iHR_ZONE] = list1.Count();
                // The divisor is the full row count, including rows without pulse, so the six
                // values can total below 100. Example: 120 rows, 30 with Color 3 and pulse > 0
                // gives 30 / 120 * 100 = 25.0.
                list_percentage[iHR_ZONE] = Math.Round((double)counts[iHR_ZONE] / fullCount * 100d,1);
            }

            this.Dispatcher.InvokeAsync(() =>
            {
                this.myChart.Value1 = list_percentage[1];
                this.myChart.Value2 = list_percentage[2];
                this.myChart.Value3 = list_percentage[3];
                this.myChart.Value4 = list_percentage[4];
                this.myChart.Value5 = list_percentage[5];
                this.myChart.Value6 = list_percentage[6];

                // Set inside the last UI callback, so a new draw can only start after the gauge
                // values have been applied.
                IsDrawChart = false;

                this.edUser.IsEnabled = true;
            });
        }

        private void DispSummary(WORKOUT_MEMBER workoutMember)
        {
            this.Dispatcher.Invoke(() =>
            {
                this.Clear_Label();

                // Average pulse ignores samples with no positive pulse, e.g. pulses 0, 100, 120
                // average to 110, while the maximum is taken over all rows.
                var filter = this.GSD_WORKOUT_D_LIST.Where(r => r.Pulse > 0).ToList();
                // Duration comes from the session header's TOTAL_TIME in seconds, not from the
                // count of detail rows.
                var dtRunningTime = TimeSpan.FromSeconds((double)this.GSD_WORKOUT_M.TOTAL_TIME);
                // Calories are read from the last row in ISEQ order rather than summed; with no
                // rows this is null and shows as 0.
                long? calories = this.GSD_WORKOUT_D_LIST.LastOrDefault()?.Calories;
                // The nullable Average and Max overloads return null on an empty list, which
                // GetValueOrDefault below turns into 0.
                var avgRPM = this.GSD_WORKOUT_D_LIST.Average( r => r.RPM);
                var maxRPM = this.GSD_WORKOUT_D_LIST.Max(r => r.RPM);
                var avgWATT = this.GSD_WORKOUT_D_LIST.Average(r => r.WATT);
                var maxWATT = this.GSD_WORKOUT_D_LIST.Max(r => r.WATT);
                var avgPULSE = filter.Average(r => r.Pulse);
                var maxPULSE = this.GSD_WORKOUT_D_LIST.Max(r => r.Pulse);

                this.lbSaveName.Content = $"{workoutMember.ID_Number}__{workoutMember.UserName}__{GSD_WORKOUT_M.NDATE}";
                this.lbDuration.Content = dtRunningTime.ToString(@"hh\:mm\:ss");
                this.lbCalories.Content = $"{calories.GetValueOrDefault(0).ToString("0")} Kcal";
                this.lbRPM_AVG.Content = $"{avgRPM.GetValueOrDefault(0).ToString("0")}";
                this.lbRPM_MAX.Content = $"{maxRPM.GetValueOrDefault(0).ToString("0")}";
                this.lbWatt_AVG.Content = $"{avgWATT.GetValueOrDefault(0).ToString("0")} W";
                this.lbWatt_MAX.Content = $"{maxWATT.GetValueOrDefault(0).ToString("0")} W";
                this.lbPulse_AVG.Content = $"{avgPULSE.GetValueOrDefault(0).ToString("0")} Bpm";
                this.lbPulse_MAX.Content = $"{maxPULSE.GetValueOrDefault(0).ToString("0")} Bpm";
            });
        }

        private void edUser_DropDownClosed(object sender, EventArgs e)
        {
            var workoutMember = this.edUser.SelectedItem as WORKOUT_MEMBER;

            TaskDrawChart(workoutMember);
        }

        private void btnComp_Click(object sender, RoutedEventArgs e)
        {
            var list = new List<Member>();
            foreach (var row in this.GSD_WorkoutMember)
            {
                var member = new Member()
                {
                    ID_Number = row.ID_Number,
                    UserName = row.UserName
                };
                list.Add(member);
            }

            var win = new WIN_SEL_COMP();

            // GSD_WORKOUT_M's members are copied into plain Member objects for the selection
            // dialog, with 3 passed as GSD_MAX_COUNT.
            win.GSD_MAX_COUNT = 3;
            win.Init(list);

            win.Owner = this;

            var ret = win.ShowDialog();
            // A cancelled or closed selection dialog returns false or null, and no comparison
            // window is opened.
            if (ret != true)
            {
                return;
            }

            var winCOMP = new WIN_COMP();

            winCOMP.Owner = this;

            // The comparison window receives the same session header and whatever members the
            // selection dialog stored in GSD_SEL_MEMBER.
            winCOMP.Init(GSD_WORKOUT_M, win.GSD_SEL_MEMBER);

            winCOMP.ShowDialog();
        }

        private void btnChartExport_Click(object sender, RoutedEventArgs e)
        {
            if (this.edUser.SelectedIndex == -1)
            {
                return;
            }

            var workoutMember = this.edUser.SelectedItem as WORKOUT_MEMBER;

            // The suggested name combines the member's ID and name with the current local time in
            // the "yyyyMMdd__HHmmss" pattern, so repeated exports get different default names.
            var fileSaveName = $@"{workoutMember.ID_Number}__{workoutMember.UserName}__{DateTime.Now.ToString("yyyyMMdd__HHmmss")}";

            var dlg = new System.Windows.Forms.SaveFileDialog();
            dlg.Filter = "*.jpg|*.jpg";
            dlg.FileName = fileSaveName;
            dlg.OverwritePrompt = true;
            dlg.CheckPathExists = true;

            if (dlg.ShowDialog() == System.Windows.Forms.DialogResult.OK)
            {
                if (System.IO.File.Exists(dlg.FileName))
                {
                    // The user has already confirmed the overwrite prompt, so the old file is
                    // removed before the new one is written.
                    System.IO.File.Delete(dlg.FileName);
                }

                // Renders at 192 DPI into a bitmap twice the grid's size, giving a
                // double-resolution image; e.g. an 800 by 450 grid becomes 1600 by 900 pixels.
                // Width and height are truncated to int before doubling.
                var bmp = new RenderTargetBitmap((int)this.GRID_TOP.ActualWidth * 2, (int)this.GRID_TOP.ActualHeight * 2, 192, 192, PixelFormats.Pbgra32);
                bmp.Render(this.GRID_TOP);

                var encoder = new JpegBitmapEncoder();
                encoder.Frames.Add(BitmapFrame.Create(bmp));

                using (var stream = System.IO.File.Create(dlg.FileName))
                {
                    encoder.Save(stream);
                }
            }
            // Dispose runs whether or not the user confirmed the dialog.
            dlg.Dispose();
        }
    }
}
