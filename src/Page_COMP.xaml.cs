/*
 * Shows live pulse, RPM and watt curves for up to four workout participants, with one line series
 * per participant in each of three charts. Init stores the member list and workout record, then
 * queues InitGrid and InitDB on the UI dispatcher, in that order, because InitDB's chart binding
 * reads the series arrays that InitGrid fills. Update is then called for each measurement: it
 * finds the member's slot by ID_Number, appends the readings to that slot's value lists and
 * dispatches UpdateChart to rebind them. One slot index is shared by all six arrays and the member
 * list.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Data;
using System.Data.Common;
using System.Windows;
using System.Windows.Controls;
using System.Timers;
using System.Threading;
using LiveCharts;
using LiveCharts.Wpf;
using ZalnoVik.Models;
using System.Windows.Threading;
using System.Threading.Tasks;
using System.Windows.Documents;
using System.Linq;

namespace ZalnoVik
{
    public partial class Page_COMP : Page
    {
        /// <summary>
        /// Slot arrays indexed by the member's position in GSD_MemberList; InitGrid fills them with
        /// the page's four declared series, so only indexes 0 to 3 exist.
        /// </summary>
        public LiveCharts.Wpf.LineSeries[] Pulse_Series = new LiveCharts.Wpf.LineSeries[4];
        public LiveCharts.Wpf.LineSeries[] RPM_Series = new LiveCharts.Wpf.LineSeries[4];
        public LiveCharts.Wpf.LineSeries[] WATT_Series = new LiveCharts.Wpf.LineSeries[4];

        /// <summary>
        /// Value lists per slot, null until InitDB creates them; Update appends to these and
        /// UpdateChart assigns them to the matching series.
        /// </summary>
        public LiveCharts.ChartValues<Int32>[] Pulse_Values = new LiveCharts.ChartValues<Int32>[4];
        public LiveCharts.ChartValues<Int32>[] RPM_Values = new LiveCharts.ChartValues<Int32>[4];
        public LiveCharts.ChartValues<Int32>[] WATT_Values = new LiveCharts.ChartValues<Int32>[4];

        public WORKOUT_M GSD_WorkoutM { get; set; }
        private List<Member> GSD_MemberList { get; set; }

        public Page_COMP()
        {
            this.InitializeComponent();
        }

        /// <summary>
        /// 초기화 처리
        /// </summary>
        /// <param name="workoutM">훈련정보 레코드</param>
        public void Init(List<Member> plist, WORKOUT_M workoutM)
        {
            // 1. 객체 설정
            this.GSD_WorkoutM = workoutM;
            this.GSD_MemberList = plist;

            // 2. UI 스레드에서 초기화
            Task.Run(() =>
            {
                // Task.Run only hands the work back to the UI thread; the two calls stay ordered
                // inside one dispatcher item, because InitDB binds series that InitGrid sets up.
                this.Dispatcher.InvokeAsync(() =>
                {
                    // Grid 설정
                    this.InitGrid();

                    // DB 초기화
                    this.InitDB();
                });
            });
            Thread.Sleep(1);
        }

        /// <summary>
        /// DB Refresh
        /// </summary>
        private void InitDB()
        {
            // 1. 추가대상(ID_Number) 문자열 만들기
            StringBuilder inSql = new StringBuilder();
            foreach (Member member in GSD_MemberList)
            {
                if (inSql.Length > 0)
                {
                    inSql.Append(",");
                }
                // Each ID is quoted and comma-joined, so IDs A1 and B2 give "A1","B2".
                inSql.Append("\"" + member.ID_Number + "\"");
            }
            string strCmp = inSql.ToString();

            // 2. WORKOUT_D 읽어오기
            DatabaseContext database = new DatabaseContext();
            // Keeps rows of this workout whose ID_Number occurs within that joined string.
            IQueryable<WORKOUT_D> query_d = database.WORKOUT_D
                .Where(r => r.WORKOUT_M_PKEY == this.GSD_WorkoutM.PKEY && strCmp.Contains(r.ID_Number));

            // 3. Update Graph
            for (int member_idx = 0; member_idx < GSD_MemberList.Count; member_idx++)
            {
                // 1. Create chart values
                this.Pulse_Values[member_idx] = new LiveCharts.ChartValues<Int32>();
                // Each slot gets new empty lists, so its series starts blank; a fifth member would
                // index past the four-element arrays.
                this.RPM_Values[member_idx] = new LiveCharts.ChartValues<Int32>();
                this.WATT_Values[member_idx] = new LiveCharts.ChartValues<Int32>();

                // 2. Update chart values
                this.UpdateChart(member_idx);
            }
        }

        /// <summary>
        /// 참가자의 측정값을 차트에 추가
        /// </summary>
        public void Update(Member pmember)
        {
            Task.Run(() =>
            {
                // ID_Number에 대응되는 member_idx 찾기
                Int32 member_idx = 0;
                // Linear search by ID_Number; the index is declared outside the loop so the
                // dispatched lambda below reads the matched slot.
                for (member_idx = 0; member_idx < GSD_MemberList.Count; member_idx++)
                {
                    if (GSD_MemberList[member_idx].ID_Number.Equals(pmember.ID_Number))
                    {
                        // Until InitDB has made this member's lists, there is no chart to add to.
                        if (this.Pulse_Values[member_idx] == null)
                        {
                            break;
                        }
                        // Graph update
                        // 1. Add new value
                        this.Pulse_Values[member_idx].Add(pmember.Pulse.GetValueOrDefault(0));
                        this.RPM_Values[member_idx].Add(pmember.RPM.GetValueOrDefault(0));
                        this.WATT_Values[member_idx].Add(pmember.WATT.GetValueOrDefault(0));

                        // 2. Update chart
                        this.Dispatcher.InvokeAsync(() =>
                        {
                            // Runs on the UI thread because it assigns WPF series properties;
                            // member_idx keeps the matched slot, since the loop breaks right
                            // after.
                            this.UpdateChart(member_idx);
                        });
                        Thread.Sleep(1);
                        break;
                    }
                    Thread.Sleep(1);
                }
            });
            Thread.Sleep(1);
        }

        /// <summary>
        /// 차트 갱신
        /// </summary>
        private void UpdateChart(Int32 member_idx)
        {
            // Assigns the slot's current list to each series; after InitDB's new lists are bound,
            // later calls reassign those same list objects.
            this.Pulse_Series[member_idx].Values = this.Pulse_Values[member_idx];
            this.RPM_Series[member_idx].Values = this.RPM_Values[member_idx];
            this.WATT_Series[member_idx].Values = this.WATT_Values[member_idx];
        }

        /// <summary>
        /// 차트 Grid 설정(참가자에 따라 Grid의 보이기/감추기 설정)
        /// </summary>
        private void InitGrid()
        {
            Int32 member_count = GSD_MemberList.Count;
            this.Pulse_Series[0] = this.myPulse1;
            this.Pulse_Series[1] = this.myPulse2;
            this.Pulse_Series[2] = this.myPulse3;
            this.Pulse_Series[3] = this.myPulse4;

            this.RPM_Series[0] = this.myRPM1;
            this.RPM_Series[1] = this.myRPM2;
            this.RPM_Series[2] = this.myRPM3;
            this.RPM_Series[3] = this.myRPM4;

            this.WATT_Series[0] = this.myWATT1;
            this.WATT_Series[1] = this.myWATT2;
            this.WATT_Series[2] = this.myWATT3;
            this.WATT_Series[3] = this.myWATT4;

            for (Int32 idx = 0; idx < 4; idx++)
            {
                if (idx < member_count)
                {
                    // Legend label, e.g. ID_Number A01 and UserName Runner give (A01).Runner.
                    string ID = "(" + GSD_MemberList[idx].ID_Number + ")." + GSD_MemberList[idx].UserName;

                    // PULSE
                    this.Pulse_Series[idx].Visibility = Visibility.Visible;
                    this.Pulse_Series[idx].Title = ID;

                    // RPM
                    this.RPM_Series[idx].Visibility = Visibility.Visible;
                    this.RPM_Series[idx].Title = ID;

                    // WATT
                    this.WATT_Series[idx].Visibility = Visibility.Visible;
                    this.WATT_Series[idx].Title = ID;
                }
                else
                {
                    // Slots past the member count are hidden, not removed, so each chart keeps its
                    // four series; with two members, slots 2 and 3 are hidden.
                    this.Pulse_Series[idx].Visibility = Visibility.Hidden;
                    this.RPM_Series[idx].Visibility = Visibility.Hidden;
                    this.WATT_Series[idx].Visibility = Visibility.Hidden;
                }
            }
        }
    }
}
