/*
 * Runs one workout session window: it collects text lines from either a serial-port module or TCP
 * clients, decodes each line's hex payload into a Member reading, and routes readings to the main
 * page, an optional second screen and a comparison page. Producers (the serial DataReceived
 * handler and one task per TCP client) split incoming bytes into lines and push them onto a queue
 * shared under oLock. A single processing loop, started once from Window_Activated, drains that
 * queue through GetData and DecodeData into DispData. A second loop, Main_RunProc, ticks every 500
 * ms to show elapsed time. When course sections were given, it also steps through them by their
 * cumulative end times, changing the zone background and audio, and it ends the session when the
 * total time runs out. The constructor must prepare the sections, layout and transport before
 * activation starts these loops, and the shared CancellationTokenSource stops them all on close.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Ports;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media;
using ZalnoVik.Models;
using ZalnoVik.Properties;

namespace ZalnoVik
{
    /// <summary>
    /// Workout.xaml 的互動邏輯
    /// </summary>
    public partial class WORKOUT
    {
        #region 全域變數

        /// <summary>
        /// Static, so the lock is shared by every WORKOUT instance. It guards Enqueue and Dequeue
        /// on queue between the producers (the serial DataReceived handler and the per-client TCP
        /// tasks) and the processing loop.
        /// </summary>
        private static object oLock = new object();

        /// <summary>
        /// Sum of every section's TIMER in seconds, set only when course sections exist;
        /// Main_RunProc ends the session once elapsed time reaches it.
        /// </summary>
        private TimeSpan GSD_TotalTime;

        private WORKOUT_Screen2 workoutScreen2;
        private SerialPort serialPort;
        private string DeviceName;
        /// <summary>
        /// Backing field for Group. When it is above zero, DecodeData drops readings whose group
        /// byte differs; zero accepts every group.
        /// </summary>
        private int mGroup = 0;
        /// <summary>
        /// True only when the constructor received at least one course section; it gates the
        /// countdown in Main_RunProc, section audio in PlayMP3 and the second screen's countdown
        /// panel.
        /// </summary>
        private bool IsCountDown { get; set; }

        private int NumberOfUsers;
        private List<Member> memberList;

        /// <summary>
        /// Set from the layout in the constructor and passed to the second screen's Init; it stays
        /// 0 for layouts above 9.
        /// </summary>
        private int GridCount;

        /// <summary>
        /// Zone chosen by the user with keys 0-6 or the HR dialog; 0 means follow the course
        /// section's zone (see DispBackground).
        /// </summary>
        private int mCustTargetColor = 0;
        private int m_HR_TARGET = 0;
        /// <summary>
        /// Index into GSD_CourseD_List of the section now running; Main_RunProc moves it forward as
        /// elapsed time passes each section's TS_TimerLine.
        /// </summary>
        public int GSD_CourseD_INDEX { get; private set; } = 0;

        /// <summary>
        /// The constructor replaces this with the caller's list and writes Idx and TS_TimerLine
        /// into its items.
        /// </summary>
        private List<CourseD> GSD_CourseD_List = new List<CourseD>();

        public CourseM GSD_CourseM { get; set; }

        public WORKOUT_M GSD_WorkoutM { get; set; }

        /// <summary>
        /// Background images indexed by the zone number from DispBackground, so valid zones are 0
        /// to 6; any other index throws IndexOutOfRangeException.
        /// </summary>
        private String[] zone = new String[] {
            "target_0.png",
            "target_1.png",
            "target_2.png",
            "target_3.png",
            "target_4.png",
            "target_5.png",
            "target_6.png" };

        /// <summary>
        /// Holds the partial serial line between DataReceived calls, so a line split across two
        /// events is joined before it is queued.
        /// </summary>
        private StringBuilder sb = new StringBuilder();

        /// <summary>
        /// Complete text lines from the serial port or any TCP client, waiting for the processing
        /// loop started in Window_Activated.
        /// </summary>
        private Queue<string> queue = new Queue<string>();

        private TcpListener tcpListener;

        private Page_COMP page_comp = new Page_COMP();

        private Page_Workout page_workout = new Page_Workout();

        /// <summary>
        /// Display mode toggled by btnCHANGE_Click and copied to the workout page and the second
        /// screen; it starts at the enum's default value.
        /// </summary>
        private COMFUCT.EDispMode GSD_DispMode;
        /// <summary>
        /// Set by Main_RunProc when it starts; DecodeData stamps each reading with the time since
        /// then.
        /// </summary>
        private DateTime GSD_StartTime;

        /// <summary>
        /// Moved to the current time whenever Main_RunProc enters a new section.
        /// </summary>
        private DateTime GSD_L_START = DateTime.Now;

        /// <summary>
        /// Window_Activated runs on every activation; this flag lets only the first one start the
        /// background loops.
        /// </summary>
        private bool IsFirstTime = true;

        /// <summary>
        /// One token source for the whole session. The processing loop, Main_RunProc, the TCP
        /// accept loop and every client task read its token, and Window_Closed or BtnClose_Click
        /// cancels it.
        /// </summary>
        private CancellationTokenSource cts = new CancellationTokenSource();
        #endregion 全域變數



        #region 建構式

        /// <summary>
        /// Prepares the course timeline, layout, second screen and transport. Exceptions from
        /// InitComport, such as a bad COM_PARM or a port that will not open, propagate out of the
        /// constructor, so the caller gets no window in that case.
        /// </summary>
        public WORKOUT(
            string DeviceName,
            int Group,
            int NumberOfUsers,
            int ItemIndex,
            List<Member> memberList,
            CourseM courseM,
            List<CourseD> courseD_List,
            WORKOUT_M workout_m)
        {
            InitializeComponent();

            cts = new CancellationTokenSource();

            GSD_CourseM = courseM;
            GSD_CourseD_List = courseD_List;
            GSD_WorkoutM = workout_m;

            // With sections, the window runs as a countdown course and shows the section labels;
            // without them it only counts elapsed time.
            if (GSD_CourseD_List.Count > 0)
            {
                IsCountDown = true;
                this.lbSectionTime.Visibility = Visibility.Visible;
                this.lbSection.Visibility = Visibility.Visible;

                var TotalTime = GSD_CourseD_List.Sum(r => r.TIMER);
                GSD_TotalTime = TimeSpan.FromSeconds(TotalTime);

                // Each TS_TimerLine is the cumulative end of its section, with one extra second
                // added to the first. For sections whose TimerTimesp are 60 s and 120 s, the lines
                // are 61 s and 181 s, which Main_RunProc compares against elapsed time to find the
                // current section.
                for (int i = 0; i < GSD_CourseD_List.Count; i++)
                {
                    GSD_CourseD_List[i].Idx = i;
                    if (i == 0)
                    {
                        GSD_CourseD_List[i].TS_TimerLine = GSD_CourseD_List[i].TimerTimesp + TimeSpan.FromSeconds(1);
                    }
                    else
                    {
                        GSD_CourseD_List[i].TS_TimerLine = GSD_CourseD_List[i - 1].TS_TimerLine.Add(GSD_CourseD_List[i].TimerTimesp);
                    }
                }

                GSD_CourseD_INDEX = 0;
                // This runs while HasScreen2 is still false, so the zone reaches only the main
                // window and page here.
                GSD_HR_TARGET = (int)GSD_CourseD_List[GSD_CourseD_INDEX].HR_Zone;
            }
            else
            {
                this.lbSectionTime.Visibility = Visibility.Hidden;
                this.lbSection.Visibility = Visibility.Hidden;
            }

            this.DeviceName = DeviceName;
            this.Group = Group;
            this.ItemIndex = ItemIndex;
            this.NumberOfUsers = NumberOfUsers;
            HasScreen2 = false;

            // ItemIndex picks the layout. A value of 1 uses one cell per user, and any other value
            // up to 7 uses the truncated square root of the user count, so 10 users give 3. Values
            // 8 and 9 open a second screen with a grid count of 4 or 5.
            if (ItemIndex == 1)
            {
                GridCount = this.NumberOfUsers;
            }
            else if (ItemIndex <= 7)
            {
                GridCount = (int)Math.Sqrt(this.NumberOfUsers);
            }
            else if (ItemIndex == 8)
            {
                GridCount = 4;
                // The second screen forwards its key presses to DoCheckKey through OnMyKeyDown, so
                // digit and Escape keys work from either window. It is created here but shown only
                // later, in Window_Activated.
                workoutScreen2 = new WORKOUT_Screen2();
                workoutScreen2.OnMyKeyDown += WorkoutScreen2_OnMyKeyDown;
                workoutScreen2.Grid_COUNT_DOWN.Visibility = IsCountDown ? Visibility.Visible : Visibility.Hidden;
                HasScreen2 = true;
            }
            else if (ItemIndex == 9)
            {
                GridCount = 5;
                workoutScreen2 = new WORKOUT_Screen2();
                workoutScreen2.OnMyKeyDown += WorkoutScreen2_OnMyKeyDown;
                workoutScreen2.Grid_COUNT_DOWN.Visibility = IsCountDown ? Visibility.Visible : Visibility.Hidden;
                HasScreen2 = true;
            }

            this.memberList = memberList;

            InitGrid();


            // The device name selects the transport: exactly "TCP/IP" starts the listener, and any
            // other value is taken as a serial port name.
            IsTcpServer = DeviceName.Equals("TCP/IP");
            if (IsTcpServer)
            {
                InitTcpServer();
            }
            else
            {
                InitComport();
            }

            MainFrame.Navigate(page_workout);

            // Assigning the zone again, now that HasScreen2 may be true, lets DispBackground pass
            // it to the second screen as well.
            if (GSD_CourseD_List.Count > 0)
            {
                GSD_CourseD_INDEX = 0;
                GSD_HR_TARGET = (int)GSD_CourseD_List[GSD_CourseD_INDEX].HR_Zone;
            }
        }

        #endregion 建構式
       


        private void Window_Closed(object sender, EventArgs e)
        {
            // This also cancels the loops and stops the TCP listener when the window closes some
            // other way. The session time is written to the database only by BtnClose_Click.
            cts.Cancel();
            if (tcpListener != null)
            {
                tcpListener.Stop();
            }
        }



        #region window

        #region COMM PORT
        /// <summary>
        /// COM_PARM is a comma-separated setting whose first four fields are baud rate, data bits,
        /// parity and stop bits. With fewer than four fields no port is built. A bad numeric field
        /// throws from int.Parse before the port is opened, and only a failed Open is rewrapped
        /// with the device name. The port name is saved as the COM setting only after it opens.
        /// </summary>
        private void InitComport()
        {
            string[] COM_PARM = Settings.Default.COM_PARM.Split(",".ToCharArray());
            if (COM_PARM.Length < 4)
            {
                throw new Exception("COM Param error");
            }
            serialPort = new SerialPort(DeviceName);
            serialPort.BaudRate = int.Parse(COM_PARM[0]);                   // baudRate
            serialPort.DataBits = int.Parse(COM_PARM[1]);                   // dataBits
            serialPort.Parity = COMFUCT.GetParity(COM_PARM[2]);             // parity
            serialPort.StopBits = COMFUCT.GetStopBits(COM_PARM[3]);         // stopBits
            serialPort.RtsEnable = false;
            serialPort.DtrEnable = false;
            serialPort.DataReceived += new SerialDataReceivedEventHandler(SerialPort_DataReceived);
            try
            {
                serialPort.Open();
                Settings.Default.COM = DeviceName;
                Settings.Default.Save();
            }
            catch (Exception)
            {
                throw new Exception("Open " + DeviceName + " fail");
            }
        }

        private bool HasScreen2 { get; set; }

        /// <summary>
        /// Runs on a SerialPort worker thread. Bytes are cast straight to char and split on CR or
        /// LF; a CR LF pair yields one line because the empty text between them is skipped. Text
        /// after the last terminator stays in sb for the next event.
        /// </summary>
        private void SerialPort_DataReceived(object sender, SerialDataReceivedEventArgs e)
        {
            byte[] buffer = new byte[serialPort.BytesToRead];
            serialPort.Read(buffer, 0, buffer.Length);
            for (var i = 0; i < buffer.Length; i++)
            {
                if (buffer[i] == 0x0d || buffer[i] == 0x0a)
                {
                    if (sb.Length > 0)
                    {
                        var s = sb.ToString();
                        lock (oLock)
                        {
                            queue.Enqueue(s);
                        }
                        sb.Clear();
                    }
                }
                else
                {
                    sb.Append((char)buffer[i]);
                }
            }
        }
        #endregion COMM PORT


        /// <summary>
        /// 畫面視窗初始化
        /// </summary>
        private void InitGrid()
        {
            // Course and workout records are set on the page before Init, which receives the
            // layout and member list.
            page_workout.GSD_CourseM = GSD_CourseM;
            page_workout.GSD_WorkoutM = GSD_WorkoutM;

            page_workout.Init(DeviceName, Group, NumberOfUsers, ItemIndex, memberList);
        }


        /// <summary>
        /// 組別
        /// </summary>
        private int Group
        {
            get { return mGroup; }
            set { mGroup = value; }
        }


        //  畫面佈局
        public int ItemIndex { get; }


        private bool IsTcpServer { get; set; }


        /// <summary>
        /// 使用者自訂按鍵目標心率
        /// </summary>
        public int CustTargetColor
        {
            get { return mCustTargetColor; }
            set
            {
                // Reassigning GSD_HR_TARGET with its current value makes DispBackground repaint
                // using the new custom zone; the course zone itself is unchanged.
                mCustTargetColor = value;
                GSD_HR_TARGET = m_HR_TARGET;
                if (HasScreen2)
                {
                    workoutScreen2.CustTargetColor = mCustTargetColor;
                }
            }
        }
        /// <summary>
        /// Course zone of the current section. Every assignment repaints, even with an unchanged
        /// value, which the CustTargetColor setter relies on.
        /// </summary>
        public int GSD_HR_TARGET
        {
            get { return m_HR_TARGET; }
            set
            {
                m_HR_TARGET = value;
                DispBackground(m_HR_TARGET);
            }
        }

        /// <summary>
        /// A non-zero custom zone overrides the course zone. With course zone 3, custom 0 shows
        /// target_3.png and sets HR_TARGET 3 on the pages, while custom 5 shows target_5.png and
        /// sets 5. It touches GRID_MAIN, so it must run on the UI thread.
        /// </summary>
        private void DispBackground(int m_HR_TARGET)
        {
            int dispZoneIndex = (CustTargetColor == 0) ? m_HR_TARGET : CustTargetColor;
            var imageSource = zone[dispZoneIndex];
            GRID_MAIN.Background = new ImageBrush(COMFUCT.LoadResourceImage2(imageSource));
            page_workout.HR_TARGET = dispZoneIndex;
            if (HasScreen2)
            {
                workoutScreen2.HR_TARGET = dispZoneIndex;
            }
        }

        /// <summary>
        /// Set by Main_RunProc when the course time runs out; DispData then ignores further
        /// readings.
        /// </summary>
        public bool IS_WORKOUT_FINISH
        {
            get;
            private set;
        }

        #endregion window


        /// <summary>
        /// True while the comparison page is shown; DispData then also feeds page_comp and stops
        /// registering new members.
        /// </summary>
        public bool IS_DISP_PAGE_COMP { get; private set; } = false;

        private MediaPlayer mediaPlayer = new MediaPlayer();

        /// <summary>
        /// Starts two background tasks once. One shows the second screen, starts the first
        /// section's audio and then stays in the processing loop for the chosen transport; the
        /// other runs the session clock.
        /// </summary>
        private void Window_Activated(object sender, EventArgs e)
        {
            if (!IsFirstTime)
            {
                return;
            }
            IsFirstTime = false;
            Task.Run(() =>
            {
                if (HasScreen2 && (workoutScreen2 != null))
                {
                    int userIndex = 0;
                    if (ItemIndex == 8)
                    {
                        userIndex = 15;
                    }
                    else if (ItemIndex == 9)
                    {
                        userIndex = 24;
                    }

                    // Window creation and Show must happen on the UI thread, so the task waits
                    // here with Invoke before it starts the loop.
                    this.Dispatcher.Invoke(() =>
                    {
                        workoutScreen2.GSD_WorkoutM = GSD_WorkoutM;
                        workoutScreen2.GSD_CourseM = GSD_CourseM;
                        workoutScreen2.Init(memberList, GridCount, userIndex);
                        workoutScreen2.Left = 100;
                        workoutScreen2.Top = 100;
                        workoutScreen2.Topmost = Settings.Default.SCREEN2_TOPMOST;
                        workoutScreen2.Show();
                    });

                }

                PlayMP3();

                if (IsTcpServer)
                {
                    // These calls loop until the token is cancelled, so this task stays busy for
                    // the whole session. The serial loop closes and disposes the port when it
                    // ends.
                    DoProcTcpDataTask(cts.Token);
                }
                else
                {
                    DoProcDataTask_8107(cts.Token);
                }
            });

            Task.Run(() =>
            {
                Main_RunProc(cts.Token);
            });
        }

        /// <summary>
        /// Called from background tasks, so the player is driven through Invoke. Stop runs in every
        /// branch, so the previous section's audio ends even when the new section has no file or
        /// its file is missing.
        /// </summary>
        private void PlayMP3()
        {
            if (!IsCountDown)
            {
                return;
            }
            if (cts.IsCancellationRequested)
            {
                return;
            }
            this.Dispatcher.Invoke(() => {
                string fname = GSD_CourseD_List[GSD_CourseD_INDEX].FILENAME;
                if ((fname == null) || (fname.Length == 0))
                {
                    mediaPlayer.Stop();
                }
                else if (!File.Exists(fname))
                {
                    mediaPlayer.Stop();
                }
                else
                {
                    mediaPlayer.Stop();
                    mediaPlayer.Open(new Uri(fname));
                    mediaPlayer.Play();
                }
            });
        }

        /// <summary>
        /// Polls every millisecond and returns true as soon as the queue holds a line. It returns
        /// false on cancellation or once Timeout milliseconds pass; with a Timeout of 500 and no
        /// data, that is after about half a second.
        /// </summary>
        private bool WaitForData(CancellationToken token, int Timeout)
        {
            DateTime dtStart = DateTime.Now;
            while (queue.Count == 0)
            {
                if (token.IsCancellationRequested)
                {
                    return false;
                }
                Thread.Sleep(1);
                if ((DateTime.Now - dtStart).TotalMilliseconds >= Timeout)
                {
                    return false;
                }
            }
            return true;
        }


        /// <summary>
        /// Clears the port's input and output buffers, which drops bytes received but not yet read
        /// by the DataReceived handler. It then writes the query line whose answers the serial
        /// loops wait for.
        /// </summary>
        private void SendCmd()
        {
            serialPort.DiscardInBuffer();
            serialPort.DiscardOutBuffer();

            serialPort.Write("AT+DISI?\r\n");
        }


        /// <summary>
        /// Both branches parse the same way. A line containing "+DISC:" yields everything after
        /// that marker, so "OK+DISC:AA:BB" gives "AA:BB". A line with "+DISCE" instead reports
        /// isTimeout, which the serial loop treats as the end of a scan; any other line gives
        /// (false, false, null).
        /// </summary>
        private (bool success, bool isTimeout, string str) GetData(string str)
        {
            if (IsTcpServer)
            {
                try
                {
                    int start = str.IndexOf("+DISC:");
                    if (start >= 0)
                    {
                        int len = str.Length - (start + 6);
                        string sx = str.Substring(start + 6, len);
                        return (true, false, sx);
                    }
                    else
                    {
                        int end = str.IndexOf("+DISCE");
                        return (false, (end >= 0), null);
                    }
                }
                catch (Exception)
                {
                    return (false, false, null);
                }
            }
            else
            {
                try
                {
                    int start = str.IndexOf("+DISC:");
                    if (start >= 0)
                    {
                        int len = str.Length - (start + 6);
                        string sx = str.Substring(start + 6, len);
                        return (true, false, sx);
                    }
                    else
                    {
                        int end = str.IndexOf("+DISCE");
                        return (false, (end >= 0), null);
                    }
                }
                catch (Exception)
                {
                    return (false, false, null);
                }
            }
        }

        /// <summary>
        /// Extracts one record that starts at "+DISC:" at or after s_idx and ends just before the
        /// next "OK", and returns the index two characters past that "OK" for the next call. For
        /// "+DISC:ABCOK+DISC:DEFOK", s_idx 0 gives "ABC" and 11, and 11 gives "DEF" and 22. At 22
        /// no marker is found and -1 is returned, which ends the caller's scan; any exception also
        /// returns -1.
        /// </summary>
        private (bool success, int charIdx, string str) GetData_format_HM10_10(string str, int s_idx)
        {
            try
            {
                s_idx = str.IndexOf("+DISC:", s_idx);
                int end = str.IndexOf("OK", s_idx + 1);
                if ((s_idx >= 0) && (end > s_idx))
                {
                    // The expression reduces to end - s_idx - 6, the number of characters between
                    // the marker and "OK".
                    int len = end - 1 - (s_idx + 6) + 1;
                    string sx = str.Substring(s_idx + 6, len);
                    s_idx = end + 2;
                    return (true, s_idx, sx);
                }
                else
                {
                    return (false, -1, null);
                }
            }
            catch (Exception)
            {
                return (false, -1, null);
            }
        }

        //  net
        private void DoProcTcpDataTask(CancellationToken token)
        {
            // Consumer loop for TCP input. No query is sent, because clients push lines on their
            // own. Each pass drains the queue, decodes every "+DISC:" line and then sleeps
            // POLLING_TIME milliseconds; "+DISCE" lines change nothing here.
            var POLLING_TIME = Settings.Default.POLLING_TIME;

            Stopwatch stopwatch = new Stopwatch();
            stopwatch.Reset();
            stopwatch.Start();

            while (!token.IsCancellationRequested)
            {
                TimeSpan ts = stopwatch.Elapsed;
                // Every 60 s the pages drop riders that stopped sending, as in the serial loop.
                if (ts.TotalSeconds > 60)
                {
                    stopwatch.Stop();
                    this.Dispatcher.Invoke(() =>
                    {
                        Remove_Timeout_ItemList();
                    });
                    stopwatch.Reset();
                    stopwatch.Restart();
                }

                while (queue.Count > 0)
                {
                    if (token.IsCancellationRequested)
                    {
                        break;
                    }
                    string str;
                    lock (oLock)
                    {
                        str = queue.Dequeue();
                    }
                    (bool success, bool isTimeout, string str_data) = GetData(str);
                    if (success)
                    {
                        DecodeData(str_data);
                    }

                    Thread.Sleep(1);
                }
                Thread.Sleep(POLLING_TIME);
            }
            stopwatch.Stop();
        }
        //  8107
        private void DoProcDataTask_8107(CancellationToken token)
        {
            // Request and response loop for the serial module. A query goes out first, and if no
            // line arrives within TIMEOUT ms the query is resent. Otherwise the queue is drained;
            // if any drained line held "+DISCE", one new query is sent after the batch, so the
            // next scan starts as soon as the module reports the end of the last one.
            var TIMEOUT = Settings.Default.TIMEOUT;
            var POLLING_TIME = Settings.Default.POLLING_TIME;

            SendCmd();

            Stopwatch stopwatch = new Stopwatch();
            stopwatch.Reset();
            stopwatch.Start();
            while (!token.IsCancellationRequested)
            {
                // Same once-a-minute sweep as the TCP loop, marshalled to the UI thread through
                // Invoke.
                if (stopwatch.Elapsed.TotalSeconds > 60)
                {
                    stopwatch.Stop();
                    this.Dispatcher.Invoke(() =>
                    {
                        Remove_Timeout_ItemList();
                    });
                    stopwatch.Reset();
                    stopwatch.Restart();
                }
                if (!WaitForData(token, TIMEOUT))
                {
                    // Cancellation also makes WaitForData return false, so the loop checks it here
                    // before sending another query.
                    if (token.IsCancellationRequested)
                    {
                        break;
                    }
                    SendCmd();
                    Thread.Sleep(POLLING_TIME);
                }
                else
                {
                    string str;
                    bool IsTimeOut = false;
                    while (queue.Count > 0)
                    {
                        if (token.IsCancellationRequested)
                        {
                            break;
                        }
                        lock (oLock)
                        {
                            str = queue.Dequeue();
                        }
                        (bool success, bool isTimeout, string str_data) = GetData(str);
                        if (success)
                        {
                            DecodeData(str_data);
                        }
                        else if (isTimeout)
                        {
                            if (!IsTimeOut)
                            {
                                IsTimeOut = true;
                            }
                        }
                        Thread.Sleep(1);
                    }

                    if (IsTimeOut)
                    {
                        IsTimeOut = false;
                        SendCmd();
                    }
                    Thread.Sleep(POLLING_TIME);
                }
            }
            stopwatch.Stop();

            // The port opened by InitComport is closed and disposed here, after the loop ends on
            // cancellation.
            serialPort.Close();
            serialPort.Dispose();
        }
        //  HM-10-10
        private void DoProcDataTask_HM10_10(CancellationToken token)
        {
            // Variant for lines that carry several "+DISC:...OK" records: each dequeued line is
            // scanned with GetData_format_HM10_10 until it returns -1. Here the flag named
            // IsTimeOut is set when any record decodes, and that is what triggers the next query.
            // The waits are a fixed 100 ms instead of POLLING_TIME.
            var TIMEOUT = Settings.Default.TIMEOUT;

            SendCmd();

            Stopwatch stopwatch = new Stopwatch();
            stopwatch.Reset();
            stopwatch.Start();
            while (!token.IsCancellationRequested)
            {
                if (stopwatch.Elapsed.TotalSeconds > 60)
                {
                    stopwatch.Stop();
                    this.Dispatcher.Invoke(() =>
                    {
                        Remove_Timeout_ItemList();
                    });
                    stopwatch.Reset();
                    stopwatch.Restart();
                }
                if (!WaitForData(token, TIMEOUT))
                {
                    if (token.IsCancellationRequested)
                    {
                        break;
                    }
                    SendCmd();
                    Thread.Sleep(100);
                }
                else
                {
                    string str;
                    bool IsTimeOut = false;
                    while (queue.Count > 0)
                    {
                        if (token.IsCancellationRequested)
                        {
                            break;
                        }
                        lock (oLock)
                        {
                            str = queue.Dequeue();
                        }

                        int charidx = 0;
                        // charidx starts at 0 and follows the index returned by each call; -1 ends
                        // the scan of this line.
                        while (charidx >= 0)
                        {
                            if (token.IsCancellationRequested)
                            {
                                break;
                            }
                            (bool success, int n_idx, string str_data) = GetData_format_HM10_10(str, charidx);
                            charidx = n_idx;
                            if (success)
                            {
                                DecodeData(str_data);
                                if (!IsTimeOut)
                                {
                                    IsTimeOut = true;
                                }
                            }

                            Thread.Sleep(1);
                        }
                        Thread.Sleep(1);
                    }

                    if (IsTimeOut)
                    {
                        IsTimeOut = false;
                        SendCmd();
                    }

                    Thread.Sleep(100);
                }
            }
            stopwatch.Stop();

            serialPort.Close();
            serialPort.Dispose();
        }

        #region 通知解碼
        /// <summary>
        /// Expects at least five colon-separated fields, of which the first four are read as
        /// header, payload, F1 and MAC. The header must match exactly and the payload must be 32
        /// hex characters. Any failed check returns without a reading, so bad lines are dropped.
        /// </summary>
        private void DecodeData(string data)
        {
            string[] s = data.Split(":".ToCharArray());
            if (s.Length < 5)
            {
                return;
            }

            string Header = s[0];
            string PayLoad = s[1];
            string F1 = s[2];
            string MAC = s[3];

            if (Header.Length != 8)
            {
                //  invalid length
                return;
            }
            if (PayLoad.Length != 32)
            {
                //  invalid length
                return;
            }

            if (!Header.Equals("4C000215"))
            {
                //  invalid Bluetooth Low Energy?
                return;
            }

            // Payload offsets in hex characters are 0-3 calories, 4-5 RPM, 6-7 level, 8-11 watts,
            // 12-13 pulse, 14-15 color, 24-25 member ID, 26-27 group and 28-31 checksum;
            // characters 16-23 are not read. Each field is parsed as hexadecimal, so "00C8" in
            // watts gives 200.
            string sCal = PayLoad.Substring(0, 4 + 0);
            string sRPM = PayLoad.Substring(4 + 0, 2);
            string sLevel = PayLoad.Substring(4 + 2, 2);
            string sWATT = PayLoad.Substring(4 + 4, 4);
            string sBPM = PayLoad.Substring(4 + 8, 2);
            string sColor = PayLoad.Substring(4 + 10, 2);
            string sMemberID = PayLoad.Substring(4 + 20, 2);
            string sGroup = PayLoad.Substring(4 + 22, 2);
            string scs = PayLoad.Substring(4 + 24, 4);

            // A group field that is not hex gives null, which never equals Group, so with a group
            // filter set such a line is dropped.
            var group = ToInt32(sGroup);
            if (Group > 0 && group != Group)
            {
                return;
            }

            // A checksum field that is not hex drops the line.
            var _cs = ToInt32(scs);
            if (_cs == null)
            {
                return;
            }
            int cs = 0;
            // The checksum covers the first 28 hex characters of PayLoad, read as 14 bytes, plus
            // every byte of MAC. The sum is compared with the 4-digit hex value at the end of
            // PayLoad with no masking, so it must match exactly. For example, byte values that add
            // up to 0x01F4 (500) need scs to be "01F4".
            for (int i = 0; i < 4 + 24; i = i + 2)
            {
                // Unlike ToInt32, this conversion is not wrapped, so a non-hex pair in the first
                // 28 payload characters also throws instead of dropping the line.
                int x = Convert.ToInt32(PayLoad.Substring(i, 2), 16);
                cs = cs + x;
            }

            // MAC is read two characters at a time. If it has an odd length or a pair that is not
            // hex, Convert.ToInt32 throws, and DecodeData has no catch of its own.
            for (int i = 0; i < MAC.Length; i = i + 2)
            {
                int x = Convert.ToInt32(MAC.Substring(i, 2), 16);
                cs = cs + x;
            }
            if (cs != (int)_cs)
            {
                return;
            }


            // TS holds the session time at which the reading was decoded, measured from
            // GSD_StartTime.
            TimeSpan timespan = DateTime.Now - GSD_StartTime;

            // ID_Number is the member byte printed as two decimal digits: "0C" becomes "12", and a
            // non-hex value becomes "00". Time, Distance and SPEED are not in the payload and are
            // set to 0, and the other fields receive null when their hex text fails to parse.
            Member member = new Member
            {
                ID_Number = (ToInt32(sMemberID) ?? 0).ToString("00"),
                Time = 0,
                Distance = 0,
                Calories = ToInt32(sCal),
                WATT = ToInt32(sWATT),
                SPEED = 0,
                RPM = ToInt32(sRPM),
                Color = ToInt32(sColor),
                LEVEL = ToInt32(sLevel),
                Pulse = ToInt32(sBPM),
                TS = timespan
            };

            DispData(member);
        }

        /// <summary>
        /// Parses hexadecimal text; any failure gives null instead of an exception, and callers
        /// treat null as a missing value.
        /// </summary>
        private int? ToInt32(string data)
        {
            try
            {
                return Convert.ToInt32(data, 16);
            }
            catch (Exception)
            {
                return null;
            }
        }
        #endregion 通知解碼



        #region 畫面更新

        /// <summary>
        /// 畫面更新 8107 COMPORT
        /// </summary>
        /// <param name="member"></param>
        private void DispData(Member member)
        {
            // Readings arrive from background loops; after the session finishes they are ignored.
            // InvokeAsync queues the update on the UI thread without making the processing loop
            // wait for it.
            if (IS_WORKOUT_FINISH)
            {
                return;
            }
            this.Dispatcher.InvokeAsync(() =>
            {
                bool isDispScreen2 = false;
                // While the comparison page is up, it and the second screen both receive the
                // reading before the main page tries it.
                if (IS_DISP_PAGE_COMP)
                {
                    if (page_comp != null)
                    {
                        page_comp.Update(member);
                    }
                    if (HasScreen2 && (workoutScreen2 != null))
                    {
                        isDispScreen2 = workoutScreen2.DispData(member);
                    }
                }
                // A true result from the main page ends the handling here, so no other screen is
                // tried and nothing is registered.
                bool IsDispSuccess = page_workout.DispData(member);
                if (IsDispSuccess)
                {
                    return;
                }

                if (HasScreen2 && !IS_DISP_PAGE_COMP)
                {
                    if (workoutScreen2 != null)
                    {
                        isDispScreen2 = workoutScreen2.DispData(member);
                    }
                }
                else if (IS_DISP_PAGE_COMP)
                {
                    isDispScreen2 = true;
                }
                // A new member is registered only when the comparison page is hidden and neither
                // screen displayed the member.
                if (!(IsDispSuccess || isDispScreen2))
                {
                    AddItemList(member);
                }
            });
        }

        /// <summary>
        /// 超時自動註銷
        /// </summary>
        private void Remove_Timeout_ItemList()
        {
            // Called on the UI thread once a minute by the processing loops.
            page_workout.Remove_Timeout_ItemList();
            if (HasScreen2 && (workoutScreen2 != null))
            {
                workoutScreen2.Remove_Timeout_ItemList();
            }
        }

        /// <summary>
        /// 註冊上線 8107 COMPORT
        /// </summary>
        /// <param name="member"></param>
        private void AddItemList(Member member)
        {
            // The main page gets the first chance to register the member; the second screen is
            // tried only when the main page's AddItemList returns false.
            if (page_workout.AddItemList(member))
            {
                return;
            }
            if (HasScreen2 && (workoutScreen2 != null))
            {
                workoutScreen2.AddItemList(member);
            }
        }
        #endregion 畫面更新

        #region button

        /// <summary>
        /// 離開
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void BtnClose_Click(object sender, RoutedEventArgs e)
        {
            // Writes the session's TOTAL_TIME, kept current by Main_RunProc, to the stored
            // WORKOUT_M with the same PKEY; if no record matches, nothing is saved. The second
            // screen is closed with CanClose set first. The loops are then cancelled and the
            // window closes, which also runs Window_Closed.
            mediaPlayer.Stop();

            using DatabaseContext context = new DatabaseContext();
            WORKOUT_M record = context.WORKOUT_M.Where(r => r.PKEY == GSD_WorkoutM.PKEY).FirstOrDefault();
            if (record != null)
            {
                record.TOTAL_TIME = GSD_WorkoutM.TOTAL_TIME;
                context.SaveChanges();
            }

            if (workoutScreen2 != null)
            {
                workoutScreen2.CanClose = true;
                workoutScreen2.Close();
                workoutScreen2 = null;
            }
            cts.Cancel();
            // Stopping the listener also ends the AcceptTcpClient call that blocks in
            // InitTcpServer's task.
            if (tcpListener != null)
            {
                tcpListener.Stop();
            }
            Close();
        }

        #endregion button

        #region 網路sever
        //  網路sever
        private void InitTcpServer()
        {
            // Listens on every local address at the TCP_PORT setting, from a background task so
            // the constructor does not block. If Start fails, the error is shown on the UI thread
            // and no accept loop runs. Each accepted client gets its own task, and all clients
            // feed the same queue.
            Task.Run(() =>
            {
                tcpListener = new TcpListener(IPAddress.Any, Settings.Default.TCP_PORT);
                try
                {
                    tcpListener.Start();
                }
                catch (Exception err)
                {
                    this.Dispatcher.Invoke(() =>
                    {
                        MessageBox.Show(err.Message, "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                    });
                    return;
                }
                var token = cts.Token;
                while (!token.IsCancellationRequested)
                {
                    TcpClient client = tcpListener.AcceptTcpClient();
                    // AcceptTcpClient blocks, so the token is checked again after it returns; a
                    // client accepted after cancellation is not handed to a task.
                    if (!token.IsCancellationRequested)
                    {
                        Task.Run(() =>
                        {
                            DoProcTcpClient(client, token);
                        });
                    }
                }
                tcpListener.Stop();
            });
        }
        /// <summary>
        /// Reads one client until cancellation or disconnect. This sb is local, so each client
        /// builds its own partial line and lines from different clients are not mixed; finished
        /// lines go into the shared queue under oLock.
        /// </summary>
        private void DoProcTcpClient(TcpClient client, CancellationToken token)
        {
            bool isClientClosed = false;
            byte[] buffer = new byte[1];
            NetworkStream ns = client.GetStream();
            StringBuilder sb = new StringBuilder();

            while (!token.IsCancellationRequested)
            {
                try
                {
                    // With nothing to read, a readable socket whose peek returns 0 bytes means the
                    // peer closed the connection, and a SocketException is treated the same way.
                    // Poll with a zero timeout returns at once.
                    if (client.Available == 0)
                    {
                        try
                        {
                            if (client.Connected)
                            {
                                if (client.Client.Poll(0, SelectMode.SelectRead))
                                {
                                    isClientClosed = client.Client.Receive(buffer, SocketFlags.Peek) == 0;
                                }
                            }
                        }
                        catch( SocketException ex)
                        {
                            isClientClosed = true;
                            Console.Out.WriteLine(ex.Message);
                        }
                    }
                    if (isClientClosed)
                    {
                        break;
                    }

                    int available = client.Available;
                    if (available > 0)
                    {
                        byte[] readBuffer = new byte[available];
                        // Requests the bytes reported as available and splits them on CR or LF,
                        // like the serial handler.
                        ns.Read(readBuffer, 0, available);
                        for (var i = 0; i < readBuffer.Length; i++)
                        {
                            if (readBuffer[i] == 0x0d || readBuffer[i] == 0x0a)
                            {
                                if (sb.Length > 0)
                                {
                                    var str = sb.ToString();
                                    lock (oLock)
                                    {
                                        queue.Enqueue(str);
                                    }
                                    sb.Clear();
                                }
                            }
                            else
                            {
                                sb.Append((char)readBuffer[i]);
                            }
                        }
                    }
                }
                catch (Exception)
                {
                }
                // Errors inside the loop are swallowed, so it keeps polling every millisecond
                // until cancellation or disconnect.
                Thread.Sleep(1);
            }

            ns.Close();
            ns.Dispose();

            client.Client.Close();
            client.Close();
            client.Dispose();
        }
        #endregion 網路sever

        #region 自訂顏色
        private void btnHR_Click(object sender, RoutedEventArgs e)
        {
            // Only an OK result changes the custom zone. The dialog's HR_TargetNo goes through the
            // CustTargetColor setter, which repaints both screens.
            WIN_ChangeHR win_ChangeHR = new WIN_ChangeHR();
            win_ChangeHR.Owner = this;

            if (win_ChangeHR.ShowDialog() == true)
            {
                CustTargetColor = win_ChangeHR.HR_TargetNo;
            }
        }
        /// <summary>
        /// 開給第1屏幕鍵盤事件處理程式使用
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void Window_PreviewKeyDown(object sender, System.Windows.Input.KeyEventArgs e)
        {
            DoCheckKey(e);
        }
        /// <summary>
        /// 第2屏幕WORKOUT_Screen2委派處理
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void WorkoutScreen2_OnMyKeyDown(object sender, System.Windows.Input.KeyEventArgs e)
        {
            DoCheckKey(e);
        }

        /// <summary>
        /// Digit keys 0 to 6, on the main row or the keypad, set the custom zone, with 0 returning
        /// to the course zone. Escape leaves the comparison page and returns both screens to the
        /// workout view in the current display mode. Other keys do nothing.
        /// </summary>
        private void DoCheckKey(System.Windows.Input.KeyEventArgs e)
        {
            if (e.Key == System.Windows.Input.Key.D0 || e.Key == System.Windows.Input.Key.NumPad0)
            {
                CustTargetColor = 0;
            }
            else if (e.Key == System.Windows.Input.Key.D1 || e.Key == System.Windows.Input.Key.NumPad1)
            {
                CustTargetColor = 1;
            }
            else if (e.Key == System.Windows.Input.Key.D2 || e.Key == System.Windows.Input.Key.NumPad2)
            {
                CustTargetColor = 2;
            }
            else if (e.Key == System.Windows.Input.Key.D3 || e.Key == System.Windows.Input.Key.NumPad3)
            {
                CustTargetColor = 3;
            }
            else if (e.Key == System.Windows.Input.Key.D4 || e.Key == System.Windows.Input.Key.NumPad4)
            {
                CustTargetColor = 4;
            }
            else if (e.Key == System.Windows.Input.Key.D5 || e.Key == System.Windows.Input.Key.NumPad5)
            {
                CustTargetColor = 5;
            }
            else if (e.Key == System.Windows.Input.Key.D6 || e.Key == System.Windows.Input.Key.NumPad6)
            {
                CustTargetColor = 6;
            }
            else if (e.Key == System.Windows.Input.Key.Escape)
            {
                if (IS_DISP_PAGE_COMP)
                {
                    IS_DISP_PAGE_COMP = false;
                    MainFrame.NavigationService.Navigate(page_workout);
                    if (HasScreen2 && (workoutScreen2 != null))
                    {
                        workoutScreen2.DispMode = GSD_DispMode;
                        if (!IS_DISP_PAGE_COMP && workoutScreen2.IsDispComp)
                        {
                            workoutScreen2.Disp_Workout();
                        }
                    }
                }
            }
        }
        #endregion 自訂顏色

        private void btnCHANGE_Click(object sender, RoutedEventArgs e)
        {
            // Toggles between WorkoutInfo and WorkoutChart; any other current mode becomes
            // WorkoutInfo. A change also closes the comparison page, and the second screen
            // switches back to its workout view if it was showing comparison.
            if (GSD_DispMode == COMFUCT.EDispMode.WorkoutInfo)
            {
                GSD_DispMode = COMFUCT.EDispMode.WorkoutChart;
            }
            else
            {
                GSD_DispMode = COMFUCT.EDispMode.WorkoutInfo;
            }
            page_workout.DispMode = GSD_DispMode;
            if (IS_DISP_PAGE_COMP)
            {
                IS_DISP_PAGE_COMP = false;
                MainFrame.NavigationService.Navigate(page_workout);
            }
            if (HasScreen2 && (workoutScreen2 != null))
            {
                workoutScreen2.DispMode = GSD_DispMode;
                if (!IS_DISP_PAGE_COMP && workoutScreen2.IsDispComp)
                {
                    workoutScreen2.Disp_Workout();
                }
            }
        }

        private void btnCOMP_Click(object sender, RoutedEventArgs e)
        {
            // Lets the user pick members from the session list. On OK the flag is set before
            // navigation, so DispData starts feeding page_comp, and the second screen shows the
            // same selection.
            WIN_SEL_COMP win_SEL_COMP = new WIN_SEL_COMP();
            win_SEL_COMP.Owner = this;
            win_SEL_COMP.Topmost = true;
            win_SEL_COMP.Init(memberList);

            if (win_SEL_COMP.ShowDialog() == true)
            {
                IS_DISP_PAGE_COMP = true;
                page_comp.Init(win_SEL_COMP.GSD_SEL_MEMBER, GSD_WorkoutM);
                MainFrame.NavigationService.Navigate(page_comp);
                if (HasScreen2)
                {
                    workoutScreen2?.Disp_PageCOMP(win_SEL_COMP.GSD_SEL_MEMBER);
                }
            }
        }

        /// <summary>
        /// Session clock, ticking every 500 ms on a background task. Each tick shows elapsed time
        /// on both screens and stores it in TOTAL_TIME. With a course, it also finds the current
        /// section and its remaining time, and it stops after showing the finish message.
        /// </summary>
        private void Main_RunProc(CancellationToken token)
        {
            GSD_StartTime = DateTime.Now;
            GSD_L_START = GSD_StartTime;
            GSD_CourseD_INDEX = 0;
            while (!token.IsCancellationRequested)
            {
                DateTime d_now = DateTime.Now;
                TimeSpan _sp = d_now - GSD_StartTime;
                // The hh format shows only the hours part of the TimeSpan, so a session longer
                // than 24 hours wraps around.
                string sTime = _sp.ToString(@"hh\:mm\:ss");
                this.Dispatcher.Invoke(() =>
                {
                    lbDuration.Content = sTime;
                    if (HasScreen2 && (workoutScreen2 != null))
                    {
                        try
                        {
                            workoutScreen2.UpdateTime(sTime);
                        }
                        catch (Exception)
                        {
                        }
                    }
                });
                GSD_WorkoutM.TOTAL_TIME = (long)_sp.TotalSeconds;

                //  課程使用者倒數
                if (IsCountDown)
                {
                    //  課程倒數
                    TimeSpan lt = GSD_TotalTime - _sp;
                    // At or after the course total, the session ends and TOTAL_TIME is capped at
                    // the course length rather than the actual elapsed time.
                    if (lt.TotalSeconds <= 0)
                    {
                        IS_WORKOUT_FINISH = true;
                        GSD_WorkoutM.TOTAL_TIME = (long)GSD_TotalTime.TotalSeconds;
                    }
                    else
                    {
                        // The current section is the first one whose TS_TimerLine is still ahead
                        // of elapsed time. With lines of 61 s and 181 s, elapsed 30 s gives
                        // section 0 and elapsed 61 s gives section 1.
                        var rec = GSD_CourseD_List.Where(r => r.TS_TimerLine.CompareTo(_sp) > 0).Take(1).First();
                        if (rec != null)
                        {
                            // On a section change, the zone is updated and the custom zone is
                            // reset on the UI thread, then that section's audio starts.
                            if (rec.Idx != GSD_CourseD_INDEX)
                            {
                                GSD_CourseD_INDEX = (int)rec.Idx;
                                GSD_L_START = d_now;

                                this.Dispatcher.Invoke(() =>
                                {
                                    GSD_HR_TARGET = (int)GSD_CourseD_List[GSD_CourseD_INDEX].HR_Zone;
                                    CustTargetColor = 0;
                                });
                                PlayMP3();
                            }
                        }
                        else
                        {
                            IS_WORKOUT_FINISH = true;
                            GSD_WorkoutM.TOTAL_TIME = (long)GSD_TotalTime.TotalSeconds;
                        }

                        if (!IS_WORKOUT_FINISH)
                        {
                            // Time left in the section is its end line minus elapsed time: at 100
                            // s with a line of 181 s, the label shows 00:01:21.
                            var t = GSD_CourseD_List[GSD_CourseD_INDEX].TS_TimerLine - _sp;
                            string str_lt = t.ToString(@"hh\:mm\:ss");
                            this.Dispatcher.Invoke(() =>
                            {
                                lbSectionTime.Content = str_lt;
                                if (HasScreen2 && (workoutScreen2 != null))
                                {
                                    try
                                    {
                                        workoutScreen2.lbSectionTime.Content = str_lt;
                                    }
                                    catch (Exception)
                                    {
                                    }
                                }
                            });
                            GSD_WorkoutM.TOTAL_TIME = (long)_sp.TotalSeconds;
                        }
                    }
                }
                // Finishing stops audio, zeroes the section labels and shows the message. Invoke
                // waits until the message box is dismissed, then the clock loop ends; the data
                // loops keep running until the token is cancelled.
                if (IS_WORKOUT_FINISH)
                {
                    this.Dispatcher.Invoke(() =>
                    {
                        mediaPlayer.Stop();
                        lbSectionTime.Content = "00:00:00";
                        if (HasScreen2 && (workoutScreen2 != null))
                        {
                            try
                            {
                                workoutScreen2.lbSectionTime.Content = "00:00:00";
                            }
                            catch (Exception)
                            {
                            }
                        }
                        MessageBox.Show("結束運動");
                    });
                    break;
                }

                Thread.Sleep(500);
            }
        }
    }
}
