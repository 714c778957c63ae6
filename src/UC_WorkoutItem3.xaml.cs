/*
 * Shows one rider's live workout on a card with two faces, chosen by DispMode: GRID_1 with level,
 * pulse, RPM and watt labels, and GRID_2 with a chart of pulse, RPM and watt. Update is the live
 * path: on the UI thread it copies a Member sample onto the properties, and every
 * COMFUCT.SAVE_TIME it also writes a WORKOUT_D row and appends a point to the three chart series.
 * InitFromDB instead reloads earlier rows into the same series and sets COUNT so that new rows
 * continue the sequence. The readings themselves live in GSD_Member.
 */
using ZalnoVik.Models;

using System;
using System.Collections.Generic;
using System.Data.Entity;
using System.Diagnostics;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Media.Animation;

namespace ZalnoVik
{
    /// <summary>
    /// UC_WorkoutItem3.xaml에 대한 상호 작용 논리
    /// </summary>
    public partial class UC_WorkoutItem3 : UserControl
    {
        /// <summary>
        /// Holds the time of the latest Update, set on the UI thread; it is null until the first
        /// Update, which keeps IsTimeout false.
        /// </summary>
        public DateTime? _lastTime;
        /// <summary>
        /// Index 0 is the fallback for a Color outside 1 to 6 and holds the same image as color 1,
        /// so entries 1 to 6 map directly to Color values.
        /// </summary>
        string[] ColorImageName = { "user_color1.png",
                                     "user_color1.png",
                                    "user_color2.png",
                                    "user_color3.png",
                                    "user_color4.png",
                                    "user_color5.png",
                                    "user_color6.png" };

        /// <summary>
        /// These are the chart-face backgrounds, indexed the same way as ColorImageName.
        /// </summary>
        string[] ColorImageName2 = { "user_chart1.png",
                                    "user_chart1.png",
                                    "user_chart2.png",
                                    "user_chart3.png",
                                    "user_chart4.png",
                                    "user_chart5.png",
                                    "user_chart6.png" };
        private COMFUCT.EDispMode m_DispMode;

        private Member GSD_Member = new Member();
        /// <summary>
        /// Measures the time since the last saved sample; Update compares it with SAVE_TIME and
        /// restarts it on each save.
        /// </summary>
        private Stopwatch stopwatch = new Stopwatch();

        /// <summary>
        /// When false, SaveToDB returns at once, but samples still reach the chart.
        /// </summary>
        public bool IS_SAVE_DB { get; set; } = true;


          /// <summary>
          /// These point lists are shared by InitFromDB, DoDrawChart and DoDispChart; points are
          /// appended in either display mode but are bound to the series only in chart mode.
          /// </summary>
          LiveCharts.ChartValues<long> chartValues_HR = new LiveCharts.ChartValues<long>();
          LiveCharts.ChartValues<long> chartValues_RPM = new LiveCharts.ChartValues<long>();
          LiveCharts.ChartValues<long> chartValues_WATT = new LiveCharts.ChartValues<long>();

        public UC_WorkoutItem3()
        {
            InitializeComponent();

            DispMode = COMFUCT.EDispMode.WorkoutInfo;

            ClearFrame();
        }

        /// <summary>
        /// Resets the shown readings: the numeric ones go to 0 and Time and Color go to null, each
        /// through its property so that changed labels refresh.
        /// </summary>
        public void ClearFrame()
        {
            LEVEL = 0;
            Pulse = 0;
            RPM = 0;
            WATT = 0;
            Distance = 0;
            SPEED = 0;
            Calories = 0;
            Time = null;
            Color = null;
        }

        /// <summary>
        /// For example, a last sample 75 seconds ago gives true and one 59 seconds ago gives false.
        /// </summary>
        public bool IsTimeout
        {
            get
            {
                if (_lastTime == null) return false;
                return ((DateTime.Now - _lastTime.Value).TotalSeconds >= 60);
            }
        }

        /// <summary>
        /// Rebuilds the chart for an earlier workout: rows for this workout master key and ID
        /// number, ordered by ISEQ, are appended to the three point lists, with a missing reading
        /// stored as 0. The points are added to whatever the lists already hold.
        /// </summary>
        public void InitFromDB(WORKOUT_M workoutM, string id_Number, bool IsSaveDB, COMFUCT.EDispMode dispMode)
        {
            GSD_WorkoutM = workoutM;
            IS_SAVE_DB = IsSaveDB;
            DispMode = dispMode;

            using DatabaseContext db = new DatabaseContext();

            var items = db.WORKOUT_D.Where(r => r.WORKOUT_M_PKEY == GSD_WorkoutM.PKEY && r.ID_Number== id_Number).OrderBy(r => r.ISEQ).ToList();

            // With 5 rows loaded the next saved row gets ISEQ 6, and because COUNT is no longer 0,
            // Update skips its immediate first save.
            this.COUNT = items.Count;
            bool bFirst = true;
            foreach(var objWorkoutD in items)
            {

                chartValues_HR.Add(objWorkoutD.Pulse.GetValueOrDefault(0));
                chartValues_RPM.Add(objWorkoutD.RPM.GetValueOrDefault(0));
                chartValues_WATT.Add(objWorkoutD.WATT.GetValueOrDefault(0));

                if (bFirst)
                {
                    bFirst = false;
                    this.UserName = objWorkoutD.UserName;
                }
            }

            this.ID_Number = id_Number;
            // Restarting here makes the next save happen one SAVE_TIME after loading.
            this.stopwatch.Restart();

            DoDispChart();
        }

        public string ID_Number
        {
            get { return GSD_Member.ID_Number; }
            set
            {
                if (GSD_Member.ID_Number != value)
                {
                    GSD_Member.ID_Number = value;
                    DispTitle();
                }
            }
        }

        /// <summary>
        /// Unlike ID_Number, setting the same name again still redraws the title.
        /// </summary>
        public string UserName
        {
            get { return GSD_Member.UserName; }
            set
            {
                GSD_Member.UserName = value;
                DispTitle();
            }
        }

        /// <summary>
        /// The title is the ID number, then ". " and the name when both exist, so ID "07" with name
        /// "A" gives "07. A"; an empty name is left out. Both faces get the same text.
        /// </summary>
        void DispTitle()
        {
            StringBuilder sb = new StringBuilder();
            if(GSD_Member.ID_Number != null)
            {
                sb.Append(GSD_Member.ID_Number);
            }
            if(GSD_Member.UserName != null && GSD_Member.UserName.Length > 0)
            {
                if (sb.Length > 0)
                    sb.Append(". ");
                sb.Append(GSD_Member.UserName);
            }

            lbNo.Content = sb.ToString();
            lbNo2.Content = lbNo.Content;
        }

        /// <summary>
        /// Switching to chart mode also binds the collected points to the series, so points
        /// gathered while the info face was shown appear at once.
        /// </summary>
        public COMFUCT.EDispMode DispMode
        {
            get { return m_DispMode; }
            set
            {
                m_DispMode = value;
                if (m_DispMode == COMFUCT.EDispMode.WorkoutInfo)
                {
                    GRID_1.Visibility = Visibility.Visible;
                    GRID_2.Visibility = Visibility.Hidden;
                }
                else
                {
                    GRID_1.Visibility = Visibility.Hidden;
                    GRID_2.Visibility = Visibility.Visible;
                    DoDispChart();
                }
            }
        }

        /// <summary>
        /// Time, Distance and SPEED are only stored, and no label shows them.
        /// </summary>
        public int? Time
        {
            get { return GSD_Member.Time; }
            set
            {
                GSD_Member.Time = value;
            }
        }

        public int? Distance
        {
            get { return GSD_Member.Distance; }
            set
            {
                GSD_Member.Distance = value;
            }
        }

        public int? Calories
        {
            get { return GSD_Member.Calories; }
            set
            {
                if (GSD_Member.Calories != value)
                {
                    GSD_Member.Calories = value;
                    DispCalories();
                }
            }
        }

        void DispCalories()
        {
        }


        public int? WATT
        {
            get { return GSD_Member.WATT; }
            set
            {
                if (GSD_Member.WATT != value)
                {
                    GSD_Member.WATT = value;
                    DispWATT();
                }
            }
        }

        void DispWATT()
        {
            if (GSD_Member.WATT.HasValue)
            {
                lbWatt.Content = string.Format("{0}", GSD_Member.WATT);
            }
            else
            {
                lbWatt.Content = "";
            }
        }

        public int? SPEED
        {
            get { return GSD_Member.SPEED; }
            set
            {
                GSD_Member.SPEED = value;
            }
        }

        public int? RPM
        {
            get { return GSD_Member.RPM; }
            set
            {
                if (GSD_Member.RPM != value)
                {
                    GSD_Member.RPM = value;
                    DispRPM();
                }
            }
        }

        void DispRPM()
        {
            if (GSD_Member.RPM.HasValue)
            {
                lbRPM.Content = string.Format("{0}", GSD_Member.RPM);
            }
            else
            {
                lbRPM.Content = "";
            }
        }


        public int? Pulse
        {
            get { return GSD_Member.Pulse; }
            set
            {
                if (GSD_Member.Pulse != value)
                {
                    GSD_Member.Pulse = value;
                    DispPulse();
                }
            }
        }

        void DispPulse()
        {
            if (GSD_Member.Pulse.HasValue)
            {
                lbPulse.Content = string.Format("{0}", GSD_Member.Pulse);
            }
            else
            {
                lbPulse.Content = "";
            }
        }

        public int? LEVEL
        {
            get { return GSD_Member.LEVEL; }
            set
            {
                if (GSD_Member.LEVEL != value)
                {
                    GSD_Member.LEVEL = value;
                    DispLEVEL();
                }
            }
        }

        void DispLEVEL()
        {
            if (GSD_Member.LEVEL.HasValue)
            {
                lbLevel.Content = string.Format("{0}", GSD_Member.LEVEL);
            }
            else
            {
                lbLevel.Content = "";
            }
        }

        public int? Color
        {
            get { return GSD_Member.Color; }
            set
            {
                if (GSD_Member.Color != value)
                {
                    GSD_Member.Color = value;
                    DispColor();
                }
            }
        }

        void DispColor()
        {
            BitmapImage image;
            if((GSD_Member.Color.HasValue) && (GSD_Member.Color.Value >=1) && (GSD_Member.Color.Value <= 6))
            {
                image = COMFUCT.LoadResourceImage2(ColorImageName[ GSD_Member.Color.Value]);
            }
            else
            {
                image = COMFUCT.LoadResourceImage2(ColorImageName[0]);
            }
            // The card's background image is what shows the color, and the chart face gets the
            // matching image below.
            GRID_1.Background = new ImageBrush(image);


            BitmapImage image2;
            if ((GSD_Member.Color.HasValue)  && (GSD_Member.Color.Value >= 1) && (GSD_Member.Color.Value <= 6))
            {
                image2 = COMFUCT.LoadResourceImage2(ColorImageName2[GSD_Member.Color.Value]);
            }
            else
            {
                image2 = COMFUCT.LoadResourceImage2(ColorImageName2[0]);
            }
            GRID_2.Background = new ImageBrush(image2);
        }

        public CourseM GSD_CourseM { get; set; }

        public WORKOUT_M GSD_WorkoutM { get; set; }
        public long COUNT { get; set; }

        /// <summary>
        /// The timestamp is taken on a pool thread, then the values are applied on the UI thread
        /// through Dispatcher.InvokeAsync, because the properties update labels. Every sample
        /// refreshes the labels, but only the first sample and later ones spaced at least SAVE_TIME
        /// apart are saved and charted.
        /// </summary>
        public void Update(Member member)
        {

            Task.Run(() =>
            {

                DateTime _lastTime = DateTime.Now;

                this.Dispatcher.InvokeAsync(() =>
                {
                    this._lastTime = _lastTime;
                    this.Time = member.Time;
                    this.Distance = member.Distance;
                    this.Calories = member.Calories;
                    this.WATT = member.WATT;
                    this.SPEED = member.SPEED;
                    this.RPM = member.RPM;
                    this.Pulse = member.Pulse;
                    this.LEVEL = member.LEVEL;
                    this.Color = member.Color;

                    // The first sample of a fresh card is saved at once, with Time taken from
                    // member.TS in whole seconds, so TS must have a value here; COUNT becomes 1,
                    // so this row has ISEQ 1.
                    if (this.COUNT == 0)
                    {
                        this.stopwatch.Restart();
                        member.Time = (int)member.TS.Value.TotalSeconds;
                        this.COUNT++;
                        SaveToDB(member);
                        DoDrawChart(member);
                        return;
                    }

                    // Later samples are saved once SAVE_TIME has passed since the last save, and
                    // Time is overwritten with those elapsed seconds. With a 10 s SAVE_TIME, a
                    // sample at 10.4 s stores 10. The caller's member object is changed too.
                    var elapsed = this.stopwatch.Elapsed;
                    if (elapsed.TotalSeconds >= COMFUCT.SAVE_TIME.TotalSeconds)
                    {
                        member.Time = (int)elapsed.TotalSeconds;
                        this.stopwatch.Restart();
                        // COUNT is raised before SaveToDB so that the new row's ISEQ equals the
                        // new count.
                        this.COUNT++;

                        SaveToDB(member);
                        DoDrawChart(member);
                    }

                });
            });
        }

        /// <summary>
        /// Writes one WORKOUT_D row linked to GSD_WorkoutM.PKEY, with TS stored as whole seconds
        /// and ISEQ set to COUNT. Any exception, including one from a null GSD_WorkoutM or TS, is
        /// caught and dropped; the row is then lost, but Update still adds the chart point.
        /// </summary>
        private void SaveToDB(Member member)
        {
            if (IS_SAVE_DB == false) return;

            try
            {
                using DatabaseContext db = new DatabaseContext();
                WORKOUT_D workoutD = new WORKOUT_D
                {
                    Time = member.Time,
                    Distance = member.Distance,
                    Calories = member.Calories,
                    WATT = member.WATT,
                    SPEED = member.SPEED,
                    RPM = member.RPM,
                    Pulse = member.Pulse,
                    LEVEL = member.LEVEL,
                    Color = member.Color,
                    TS = (long)member.TS.Value.TotalSeconds,
                    ISEQ = COUNT,
                    ID_Number = member.ID_Number,
                    WORKOUT_M_PKEY = GSD_WorkoutM.PKEY
                };

                db.WORKOUT_D.Add(workoutD);
                db.SaveChanges();
            }catch(Exception)
            {
            }
        }

        /// <summary>
        /// Appends one point per series, with a missing reading stored as 0; the series are bound
        /// here only in chart mode, and DoDispChart binds them later when that mode is chosen.
        /// </summary>
        private void DoDrawChart(Member member)
        {
            chartValues_HR.Add(member.Pulse.GetValueOrDefault(0));
            chartValues_RPM.Add(member.RPM.GetValueOrDefault(0));
            chartValues_WATT.Add(member.WATT.GetValueOrDefault(0));

            if (DispMode == COMFUCT.EDispMode.WorkoutChart)
            {
                mySeries_HR.Values = chartValues_HR;
                mySeries_RPM.Values = chartValues_RPM;
                mySeries_WATT.Values = chartValues_WATT;
            }
        }

        /// <summary>
        /// Binds the shared point lists to the three series in chart mode and does nothing on the
        /// info face.
        /// </summary>
        private void DoDispChart()
        {
            if (DispMode == COMFUCT.EDispMode.WorkoutChart)
            {
                mySeries_HR.Values = chartValues_HR;
                mySeries_RPM.Values = chartValues_RPM;
                mySeries_WATT.Values = chartValues_WATT;
            }
        }

    }
}
