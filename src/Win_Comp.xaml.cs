/*
 * Shows a comparison window for the members of one workout session: a column chart of the share of
 * each member's samples in six heart-rate zones, and a line chart of one chosen measure (watts,
 * RPM, pulse or level) over each member's samples. Init stores the session and member list and
 * starts the first draw. The four checkboxes act as a radio group: checking one clears the others,
 * and a manual uncheck moves the check to the next box. Drawing runs on a worker task that queries
 * the database and pushes series into the bound collections through the Dispatcher. The compare
 * and export buttons stay disabled until a draw finishes, and the export button saves the top grid
 * as a JPEG at double resolution.
 */
namespace ZalnoVik
{
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Linq;
    using System.Threading.Tasks;
    using System.Windows;
    using System.Windows.Controls;
    using System.Windows.Media;

    using LiveCharts;
    using LiveCharts.Defaults;
    using LiveCharts.Wpf;

    using ZalnoVik.Models;

    using Brushes = System.Windows.Media.Brushes;
    using Color = System.Windows.Media.Color;
    using SaveFileDialog = System.Windows.Forms.SaveFileDialog;

    /// <summary>
    /// WIN_COMP.xaml에 대한 상호 작용 논리
    /// </summary>
    public partial class WIN_COMP : Window
    {
        /// <summary>
        ///  비교 회원 리스트
        /// </summary>
        private List<Member> GSD_MEMBER_LIST;


        /// <summary>
        ///  선택한 데이터 비교값(와트, RPM, 심박수, 레벨)
        /// </summary>
        private COMP_VALUE SELECT_COMP_VALUE { get; set; }

        /// <summary>
        /// 차트에 표시되는 데이터 타입
        /// </summary>
        private enum COMP_VALUE
        {
            /// <summary>
            /// The values 0 to 3 are used directly as indexes into checkList, so their order must
            /// match the order in which the constructor adds the checkboxes.
            /// </summary>
            WATT,
            RPM,
            PULSE,
            LEVEL,
        }

        /// <summary>
        /// 차트 그리기 플레그
        /// </summary>
        private bool isBusy = false;

        /// <summary>
        /// 차트 그리기 갯수
        /// </summary>
        private int checkedCount;

        /// <summary>
        /// 체크박스스 모음
        /// </summary>
        public List<CheckBox> checkList = new List<CheckBox>();

        /// <summary>
        /// 운동기록 마스터 테이블 객체
        /// </summary>
        public WORKOUT_M GSD_WORKOUT_M { get; private set; }


        /// <summary>
        /// 비교 생성자
        /// </summary>
        public WIN_COMP()
        {
            InitializeComponent();

            // 차트 초기화
            SeriesCollection = new SeriesCollection();
            // SeriesCollection receives one zone-percentage column series per member, and
            // SeriesCollection2 receives one line series per member for the selected measure.
            SeriesCollection2 = new SeriesCollection();

            // Index 0 is blank so that the zone numbers 1 to 6 used as X values in Draw_HR_Chart
            // land on the matching label; zone 1 shows "0 - 60%".
            Labels = new[] { "", "0 - 60%", "61% - 70%", "71% - 80%", "81% - 90%", "91% - 100%", "> 100%" };
            // Zero is shown as an empty label and other values are rounded to whole numbers, so
            // 12.6 is shown as "13".
            YFormatter = value => value == 0 ? "" : value.ToString("0");

            // This order must match COMP_VALUE, because a checkbox's position is cast to
            // COMP_VALUE and COMP_VALUE is cast back to pick the title.
            checkList.Add(ckWATT);
            checkList.Add(ckRPM);
            checkList.Add(ckPULSE);
            checkList.Add(ckLEVEL);


            // Bindings on the window can then reach the public chart properties such as
            // SeriesCollection, Labels and YFormatter.
            this.DataContext = this;
        }

        /// <summary>
        ///  데이터 셋
        /// </summary>
        public SeriesCollection SeriesCollection { get; set; }
        public SeriesCollection SeriesCollection2 { get; set; }


        /// <summary>
        ///  Y 축 라벨
        /// </summary>
        public string[] Labels { get; set; }

        /// <summary>
        ///  Y 축 포멧
        /// </summary>
        public Func<double, string> YFormatter { get; set; }


        /// <summary>
        /// 차트표시용 체크박스 체크
        /// </summary>
        /// <param name="sender">보낸객체</param>
        /// <param name="e">이벤트</param>
        private void ck_Checked(object sender, RoutedEventArgs e)
        {
            // Every Checked event is counted, including those arriving while isBusy is set, so the
            // very first one never triggers a draw.
            this.checkedCount++;
            if (this.isBusy == true)
            {
                return;
            }
            // While isBusy is set, the unchecks raised by the loop below return early in
            // ck_UnChecked instead of moving the check to another box.
            this.isBusy = true;
            var ck = sender as CheckBox;
            for (int i = 0; i < checkList.Count; i++)
            {
                if (checkList[i] != ck)
                {
                    checkList[i].IsChecked = false;
                }
            }
            this.isBusy = false;

            // If no box is checked, index stays 0 and WATT is drawn.
            if (this.checkedCount > 1)
            {
                int index = 0;
                for (int i = 0; i < checkList.Count; i++)
                {
                    if (checkList[i].IsChecked == true)
                    {
                        index = i;
                        break;
                    }
                }
                SELECT_COMP_VALUE = (COMP_VALUE)index;
                // This redraw does not set IsDrawChart or disable the buttons; the lock in
                // Draw_Chart still keeps it from overlapping another draw.
                Task.Run(() => { Draw_Chart(); });
            }
        }


        /// <summary>
        /// 차트 표시용 체크박스 언체크
        /// </summary>
        /// <param name="sender">보낸객체</param>
        /// <param name="e">이벤트</param>
        private void ck_UnChecked(object sender, RoutedEventArgs e)
        {
            if (this.isBusy == true)
            {
                return;
            }
            this.isBusy = true;
            var ck = sender as CheckBox;
            int index = 0;
            for (int i = 0; i < checkList.Count; i++)
            {
                if (checkList[i] == ck)
                {
                    index = i;
                    break;
                }
            }
            // Unchecking by hand checks the next box so one always stays checked; unchecking
            // ckLEVEL (3) wraps to ckWATT (0). isBusy is cleared first, so the next box's
            // ck_Checked redraws the chart for it.
            index++;
            if (index >= checkList.Count)
            {
                index = 0;
            }
            this.isBusy = false;
            checkList[index].IsChecked = true;
        }


        /// <summary>
        /// 비교 버튼 클릭
        /// </summary>
        /// <param name="sender">보낸객체</param>
        /// <param name="e">이벤트</param>
        private void btnComp_Click(object sender, RoutedEventArgs e)
        {
            // Prevents a second click from queuing another draw while one is running; Draw_Chart
            // clears the flag when it finishes.
            if (this.IsDrawChart == true)
            {
                return;
            }
            this.btnComp.IsEnabled = false;
            this.btnChartExport.IsEnabled = false;

            this.IsDrawChart = true;

            int index = 0;
            for (int i = 0; i < checkList.Count; i++)
            {
                if (checkList[i].IsChecked == true)
                {
                    index = i;
                    break;
                }
            }
            SELECT_COMP_VALUE = (COMP_VALUE)index;

            Task.Run(() => { Draw_Chart(); });
        }
        /// <summary>
        /// Set on the UI thread and cleared on the worker thread at the end of Draw_Chart.
        /// </summary>
        private bool IsDrawChart { get; set; }

        /// <summary>
        /// 초기화
        /// </summary>
        /// <param name="WORKOUT_M">운동기록 마스터 테이블 객체</param>
        /// <param name="SEL_MEMBER">비교 회원 리스트</param>
        internal void Init(WORKOUT_M WORKOUT_M, List<Member> SEL_MEMBER)
        {
            this.GSD_MEMBER_LIST = SEL_MEMBER;
            this.GSD_WORKOUT_M = WORKOUT_M;


            // NO becomes the member's position in the list and selects the brush from the four
            // colours in Draw_HR_Chart, so a member gets the same colour in both charts.
            for (int i = 0; i < this.GSD_MEMBER_LIST.Count; i++)
            {
                this.GSD_MEMBER_LIST[i].NO = i;
            }

            this.IsDrawChart = true;
            this.SELECT_COMP_VALUE = COMP_VALUE.WATT;
            this.btnComp.IsEnabled = false;
            this.btnChartExport.IsEnabled = false;

            // The first draw shows watts; the buttons are re-enabled by Draw_Chart when it
            // completes.
            Task.Run(() => { Draw_Chart(); });
        }


        /// <summary>
        /// 차트 그리기
        /// </summary>
        private void Draw_Chart()
        {
            try
            {
                // One draw at a time: a draw started meanwhile waits, then clears and draws again.
                lock (this.checkList)
                {
                    Draw_HR_Chart();
                }
            }
            catch (Exception ex)
            {
                // The exception is caught on the worker thread, so it is shown through the
                // Dispatcher; the buttons below are re-enabled even after a failure.
                this.Dispatcher.Invoke(() => MessageBox.Show(ex.Message, "Error", MessageBoxButton.OK, MessageBoxImage.Error));
            }

            this.IsDrawChart = false;
            this.Dispatcher.Invoke(new Action(delegate ()
            {
                this.btnComp.IsEnabled = true;
                this.btnChartExport.IsEnabled = true;
            }));
        }

        /// <summary>
        /// 구간별 데이터 그리기
        /// </summary>
        private void Draw_HR_Chart()
        {
            using DatabaseContext dc = new DatabaseContext();
            // The collections are bound to the charts, so they are changed only on the UI thread;
            // Invoke waits, so clearing finishes before any new series is added.
            this.Dispatcher.Invoke(new Action(delegate ()
            {
                SeriesCollection.Clear();
                SeriesCollection2.Clear();

            }));
            Brush[] BColors = { COMFUCT.HR_Zone_BColor11, COMFUCT.HR_Zone_BColor12, COMFUCT.HR_Zone_BColor13, COMFUCT.HR_Zone_BColor14 };

            // All detail rows of the session are loaded in one query, and each member's rows are
            // then filtered in memory.
            List<WORKOUT_D> data1 = dc.WORKOUT_D.Where(r => r.WORKOUT_M_PKEY == GSD_WORKOUT_M.PKEY).OrderBy(r => r.ID_Number).ThenBy(r => r.ISEQ).ToList();


            foreach (var workoutMember in GSD_MEMBER_LIST)
            {
                var chartValues1 = new ChartValues<ObservablePoint>();

                var data2 = data1.Where(r => r.ID_Number == workoutMember.ID_Number).ToList();
                var cnt = data2.Count;
                // A member with no rows gets a divisor of 1, so all six zone values become 0
                // instead of dividing by zero.
                if (cnt == 0) cnt = 1;

                for (int iHR_ZONE = 1; iHR_ZONE <= 6; iHR_ZONE++)
                {
                    // Only rows with a positive pulse count toward a zone, while the divisor
                    // counts all of the member's rows. With 40 rows and 10 of them in zone 3 with
                    // a pulse, zone 3 gets 10 / 40 * 100 = 25.0.
                    var _cnt = data2.Where(r => r.Color == iHR_ZONE && r.Pulse > 0).Count();
                    double val = Math.Round(_cnt / (double)(cnt) * 100.0, 1);
                    chartValues1.Add(new ObservablePoint(iHR_ZONE, val));
                }
                // The samples are ordered by ISEQ, so each line series runs in sample order.
                var data3 = data1.Where(r => r.ID_Number == workoutMember.ID_Number).OrderBy(r => r.ISEQ).ToList();
                var chartValues2 = new ChartValues<double>();
                foreach (var row in data3)
                {
                    double v = 0;

                    // A missing (null) value of the chosen measure is plotted as 0.
                    if (SELECT_COMP_VALUE == COMP_VALUE.WATT)
                    {
                        v = row.WATT ?? 0;
                    }
                    else if (SELECT_COMP_VALUE == COMP_VALUE.RPM)
                    {
                        v = row.RPM ?? 0;

                    }
                    else if (SELECT_COMP_VALUE == COMP_VALUE.PULSE)
                    {
                        v = row.Pulse ?? 0;

                    }
                    else if (SELECT_COMP_VALUE == COMP_VALUE.LEVEL)
                    {
                        v = row.LEVEL ?? 0;
                    }
                    chartValues2.Add(v);
                }
                // Each member's two series are added in one synchronous call, so the series appear
                // in member order.
                this.Dispatcher.Invoke(new Action(delegate ()
                {
                    SeriesCollection.Add(new ColumnSeries
                    {
                        Title = workoutMember.UserName,
                        Values = chartValues1,
                        Fill = BColors[workoutMember.NO ?? 0],
                        MaxColumnWidth = 60,
                        FontSize = 18,
                        DataLabels = true,
                        LabelPoint = point => point.Y.ToString("0.0") + "%",

                    });

                    SeriesCollection2.Add(new LineSeries
                    {
                        Fill = Brushes.Transparent,
                        Stroke = BColors[workoutMember.NO ?? 0],
                        LineSmoothness = 0.5,
                        StrokeThickness = 2,
                        Title = workoutMember.UserName,
                        DataLabels = false,
                        PointGeometry = null,
                        Values = chartValues2
                    });

                    // The title is the content of the checkbox at the position of the selected
                    // enum value; it is set once per member, so with an empty member list it is
                    // left unchanged.
                    lbTitle.Content = this.checkList[(int)this.SELECT_COMP_VALUE].Content;
                }));
            }

        }

        /// <summary>
        /// 차트 이미지로 저장
        /// </summary>
        /// <param name="sender">보낸객체</param>
        /// <param name="e">이벤트</param>
        private void btnChartExport_Click(object sender, RoutedEventArgs e)
        {
            // The default file name is the current local time, for example 20240131_154500.jpg in
            // the yyyyMMdd_HHmmss form.
            string Fname = DateTime.Now.ToString("yyyyMMdd_HHmmss") + ".jpg";
            SaveFileDialog d = new SaveFileDialog();

            d.Filter = "*.jpg|*.jpg";
            d.FileName = Fname;
            d.OverwritePrompt = true;
            d.CheckPathExists = true;
            if (d.ShowDialog() == System.Windows.Forms.DialogResult.OK)
            {
                // The dialog has already asked the user to confirm overwriting, so an existing
                // file is removed before the new one is written.
                if (File.Exists(d.FileName))
                {
                    File.Delete(d.FileName);
                }

                // Both the size and the DPI are doubled, so an 800 by 600 grid becomes a 1600 by
                // 1200 bitmap at 192 DPI with the same layout.
                var rtb = new System.Windows.Media.Imaging.RenderTargetBitmap(
                              (int)GRID_TOP.ActualWidth * 2, (int)GRID_TOP.ActualHeight * 2, 96d * 2, 96d * 2, PixelFormats.Pbgra32);

                rtb.Render(GRID_TOP);

                System.Windows.Media.Imaging.JpegBitmapEncoder encoder = new System.Windows.Media.Imaging.JpegBitmapEncoder();
                encoder.Frames.Add(System.Windows.Media.Imaging.BitmapFrame.Create(rtb));

                // The using block closes the stream once the encoder has written the single JPEG
                // frame.
                using (System.IO.Stream stream = File.Create(d.FileName))
                {
                    encoder.Save(stream);
                }
            }
            // Releases the WinForms dialog after it has been used, whether or not the user saved a
            // file.
            d.Dispose();
        }
    }
}
