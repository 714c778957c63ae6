/*
 * A WPF user control that shows one member's live workout readings. Each property setter writes
 * into a private Member. Calories, WATT, RPM, Pulse, LEVEL and Color refresh their own label or
 * background only when the value actually changes; Time, Distance and SPEED are stored but not
 * displayed. Update copies a reported Member's fields in and stamps the time of the call, which
 * IsTimeout checks. It also keeps a thinned history of samples, spaced about ten seconds apart by
 * their TS.
 */
using ZalnoVik.Models;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Windows.Controls;

namespace ZalnoVik
{
    /// <summary>
    /// Interaction logic for UC_WorkoutItem2.xaml
    /// </summary>
    public partial class UC_WorkoutItem2 : UserControl
    {
        /// <summary>
        /// Indexed by Color values 0 to 5; indices 0 and 1 both give the gray background.
        /// </summary>
        private string[] ColorImageName = new string[] { "back_gray.png", "back_gray.png", "back_blue.png", "back_green.png", "back_yellow.png", "back_red.png" };
        private Member GSD_Member = new Member();
        private List<Member> dataList = new List<Member>();
        /// <summary>
        /// Set only by Update, so it stays null until the first sample arrives and IsTimeout
        /// reports false until then.
        /// </summary>
        public DateTime? _lastTime;

        public UC_WorkoutItem2()
        {
            InitializeComponent();
            // Runs after InitializeComponent because the display methods write to the named labels
            // created there.
            ClearFrame();
        }

        public void ClearFrame()
        {
            // Numeric readings are reset to 0, so their labels show "0" rather than blank. Time
            // and Color go to null. The ID, the user name, _lastTime and the history list are left
            // untouched.
            this.LEVEL = 0;
            this.Pulse = 0;
            this.RPM = 0;
            this.WATT = 0;
            this.Distance = 0;
            this.SPEED = 0;
            this.Calories = 0;
            this.Time = null;
            this.Color = null;
        }

        public bool IsTimeout
        {
            get
            {
                if (!_lastTime.HasValue)
                    return false;
                // Example: a last update 59.9 seconds ago gives false, and one 60 seconds ago
                // gives true.
                return ((DateTime.Now - _lastTime.Value).TotalSeconds >= 60);
            }
        }

        public List<Member> Datas
        {
            get { return dataList; }
        }

        public string ID_Number
        {
            get { return GSD_Member.ID_Number; }
            set
            {
                // An equal value returns early, so repeated assignments do not rebuild the title.
                if (GSD_Member.ID_Number == value)
                    return;

                GSD_Member.ID_Number = value;
                DispTitle();
            }
        }

        public string UserName
        {
            get { return GSD_Member.UserName; }
            set
            {
                // Unlike ID_Number, this setter redraws the title even when the name is unchanged.
                GSD_Member.UserName = value;
                DispTitle();
            }
        }


        private void DispTitle()
        {
            var text = new StringBuilder();

            // Builds "ID. Name". For example, ID "7" and name "X" give "7. X". Without an ID only
            // the name appears, and an empty name leaves just the ID.
            if (GSD_Member.ID_Number != null)
            {
                text.Append(GSD_Member.ID_Number);
            }

            if (GSD_Member.UserName != null && GSD_Member.UserName.Length > 0)
            {
                if (text.Length > 0)
                    text.Append(". ");
                text.Append(GSD_Member.UserName);
            }

            lbNo.Content = text.ToString();
        }

        public int? Time
        {
            get { return GSD_Member.Time; }
            set { GSD_Member.Time = value; }
        }

        public int? Distance
        {
            get { return GSD_Member.Distance; }
            set { GSD_Member.Distance = value; }
        }

        public int? Calories
        {
            get { return GSD_Member.Calories; }
            set
            {
                // Comparing int? values treats two nulls as equal, so setting null twice does not
                // redraw the label.
                if (GSD_Member.Calories == value)
                    return;

                GSD_Member.Calories = value;
                DispCalories();
            }
        }

        private void DispCalories()
        {
            if (GSD_Member.Calories.HasValue)
            {
                // A null value clears the label instead of printing text, which keeps an unknown
                // reading distinct from 0.
                lbCalories.Content = $"{GSD_Member.Calories}";
            }
            else
            {
                lbCalories.Content = "";
            }
        }

        public int? WATT
        {
            get { return GSD_Member.WATT; }
            set
            {
                if (GSD_Member.WATT == value)
                    return;

                GSD_Member.WATT = value;
                DispWATT();
            }
        }

        private void DispWATT()
        {
            if (GSD_Member.WATT.HasValue)
            {
                lbWatt.Content = $"{GSD_Member.WATT}";
            }
            else
            {
                lbWatt.Content = "";
            }
        }


        public int? SPEED
        {
            get { return GSD_Member.SPEED; }
            set { GSD_Member.SPEED = value; }
        }

        public int? RPM
        {
            get { return GSD_Member.RPM; }
            set
            {
                if (GSD_Member.RPM == value)
                    return;

                GSD_Member.RPM = value;
                DispRPM();
            }
        }

        private void DispRPM()
        {
            if (GSD_Member.RPM.HasValue)
            {
                lbRPM.Content = $"{GSD_Member.RPM}";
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
                if (GSD_Member.Pulse == value)
                    return;

                GSD_Member.Pulse = value;
                DispPulse();
            }
        }


        private void DispPulse()
        {
            if (GSD_Member.Pulse.HasValue)
            {
                lbPulse.Content = $"{GSD_Member.Pulse}";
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
                if (GSD_Member.LEVEL == value)
                    return;

                GSD_Member.LEVEL = value;
                DispLEVEL();
            }
        }

        private void DispLEVEL()
        {
            if (GSD_Member.LEVEL.HasValue)
            {
                lbLevel.Content = $"{GSD_Member.LEVEL}";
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
                if (GSD_Member.Color == value)
                    return;

                GSD_Member.Color = value;
                DispColor();
            }
        }

        private void DispColor()
        {
            System.Windows.Media.Imaging.BitmapImage bmp;

            // A null or out-of-range Color, such as 6 or -1, falls back to the image at index 0 so
            // the array is never indexed outside its bounds.
            if (GSD_Member.Color.HasValue && GSD_Member.Color.Value >= 0 && GSD_Member.Color.Value <= 5)
            {
                bmp = COMFUCT.LoadResourceImage(ColorImageName[GSD_Member.Color.Value]);
            }
            else
            {
                bmp = COMFUCT.LoadResourceImage(ColorImageName[0]);
            }

            this.myBackground.Background = new System.Windows.Media.ImageBrush(bmp);
        }

        public void Update(Member member)
        {
            // The timestamp is taken from the local clock at the time of the call, not from
            // member.TS, so IsTimeout measures how long since this control last received data.
            this._lastTime = DateTime.Now;
            this.Time = member.Time;
            this.Distance = member.Distance;
            this.Calories = member.Calories;
            this.WATT = member.WATT;
            this.SPEED = member.SPEED;
            this.RPM = member.RPM;
            this.Pulse = member.Pulse;
            this.LEVEL = member.LEVEL;
            this.Color = member.Color;

            // The first sample is always kept.
            if (dataList.Count == 0)
            {
                dataList.Add(member);
            }
            else
            {
                Member lastitem = dataList.LastOrDefault();
                // The gap is measured from the last kept sample, not from the last one received,
                // so samples that arrive in between are dropped.
                TimeSpan? tsWorkout = member.TS - lastitem.TS;

                // Math.Round uses banker's rounding here. A gap of 9.5 seconds rounds to 10 and is
                // kept, while 9.4 rounds to 9 and is skipped. The stored item is the member passed
                // in, not the control's own copy.
                if (Math.Round(tsWorkout.Value.TotalSeconds, 0) >= 10)
                {
                    dataList.Add(member);
                }
            }
        }
    }
}
