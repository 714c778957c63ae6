/*
 * Static helpers for a WPF app that fill a combo box with serial ports, bind collection view
 * sources, load packed images, map setting codes to serial-port enums, look up string resources,
 * report the product version, refresh grids and copy same-named properties between objects by
 * reflection. Each method works only on its arguments; the only other state is the shared static
 * brushes and the save interval.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO.Ports;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;

namespace ZalnoVik
{
    public class COMFUCT
    {
        #region Shared Methods
        public enum EDispMode
        {
            WorkoutInfo,
            WorkoutChart
        }

        /// <summary>
        /// Passed as nShowCmd to ShellExecute; some names share a value, such as SW_NORMAL and
        /// SW_SHOWNORMAL both 1, and SW_MAX and SW_FORCEMINIMIZE both 11.
        /// </summary>
        public enum ShowCommands
        {
            SW_HIDE = 0,
            SW_SHOWNORMAL = 1,
            SW_NORMAL = 1,
            SW_SHOWMINIMIZED = 2,
            SW_SHOWMAXIMIZED = 3,
            SW_MAXIMIZE = 3,
            SW_SHOWNOACTIVATE = 4,
            SW_SHOW = 5,
            SW_MINIMIZE = 6,
            SW_SHOWMINNOACTIVE = 7,
            SW_SHOWNA = 8,
            SW_RESTORE = 9,
            SW_SHOWDEFAULT = 10,
            SW_FORCEMINIMIZE = 11,
            SW_MAX = 11
        }

        [DllImport("shell32.dll")]
        public static extern IntPtr ShellExecute(IntPtr hwnd, string lpOperation,
           string lpFile, string lpParameters, string lpDirectory, ShowCommands nShowCmd);

        // Heart Rate Zone
        public static Brush HR_Zone_BColor1 = new SolidColorBrush(Color.FromRgb(217, 217, 217));
        /// <summary>
        /// These brushes are single shared instances, so changing one brush's Color changes it
        /// everywhere that brush is used.
        /// </summary>
        public static Brush HR_Zone_BColor2 = new SolidColorBrush(Color.FromRgb(19, 105, 178));
        public static Brush HR_Zone_BColor3 = new SolidColorBrush(Color.FromRgb(109, 166, 71));
        public static Brush HR_Zone_BColor4 = new SolidColorBrush(Color.FromRgb(255, 189, 0));
        public static Brush HR_Zone_BColor5 = new SolidColorBrush(Color.FromRgb(231, 20, 26));
        public static Brush HR_Zone_BColor6 = new SolidColorBrush(Color.FromRgb(103, 49, 143));
        public static Brush HR_Zone_BColor11 = new SolidColorBrush(Color.FromRgb(0, 128, 255));
        public static Brush HR_Zone_BColor12 = new SolidColorBrush(Color.FromRgb(255, 128, 0));
        public static Brush HR_Zone_BColor13 = new SolidColorBrush(Color.FromRgb(0, 128, 0));
        public static Brush HR_Zone_BColor14 = new SolidColorBrush(Color.FromRgb(0, 0, 0));

        public static TimeSpan SAVE_TIME = new TimeSpan(0, 0, 10);

        public static List<USBDevice.ComPort> InitCom(ComboBox comboBox, string defCom)
        {
            // A null default port becomes an empty string, so it only matches a port whose name is
            // empty.
            defCom = defCom ?? "";
            comboBox.Items.Clear();
            List<USBDevice.ComPort> comPorts = USBDevice.GetSerialPorts();

            // Items are added in list order, so combo index i always matches comPorts[i]; callers
            // map the selection back through the returned list.
            for (int i = 0; i < comPorts.Count; i++)
            {
                USBDevice.ComPort c = comPorts[i];
                _ = comboBox.Items.Add(c.Description);
                // If several ports share the default name, the last one stays selected.
                if (c.PortName == defCom)
                {
                    comboBox.SelectedIndex = i;
                }
            }
            // When no port name matched, the first entry is selected instead.
            if (comboBox.SelectedIndex == -1)
            {
                comboBox.SelectedIndex = 0;
            }

            return comPorts;
        }

        public static ListCollectionView BindingViewSource(CollectionViewSource viewsource, Object list)
        {
            Binding bd = new Binding();
            bd.Source = list;
            _ = BindingOperations.SetBinding(viewsource, CollectionViewSource.SourceProperty, bd);
            // The cast uses as, so the result is null whenever the view source creates a view that
            // is not a ListCollectionView.
            return viewsource.View as ListCollectionView;
        }

        //load Resource Image Method
        static public BitmapImage LoadResourceImage(string filename)
        {
            //read Uri
            Uri imgUri = new Uri("pack://application:,,,/Images/" + filename, UriKind.Absolute);
            //create ImageSource
            return new BitmapImage(imgUri);
        }

        static public BitmapImage LoadResourceImage2(string filename)
        {
            //read Uri
            Uri imgUri = new Uri("pack://application:,,,/Images2/" + filename, UriKind.Absolute);
            //create ImageSource
            return new BitmapImage(imgUri);
        }

        // convert values form ComPortSetting
        public static Parity GetParity(string v)
        {
            // Matching is exact and case-sensitive: "n", "e" or null all fall through to
            // Parity.None.
            if (v == "N") { return Parity.None; }
            if (v == "E") { return Parity.Even; }
            if (v == "M") { return Parity.Mark; }
            if (v == "O") { return Parity.Odd; }
            if (v == "S") { return Parity.Space; }
            return Parity.None;
        }

        public static StopBits GetStopBits(string v)
        {
            // Only "1", "1.5" and "2" are recognised; any other text, including "1.0", gives
            // StopBits.None.
            return v == "1" ? StopBits.One : v == "1.5" ? StopBits.OnePointFive : v == "2" ? StopBits.Two : StopBits.None;
        }

        public static string LanguageStr(string key, string def = "")
        {
            try
            {
                // A missing key makes FindResource throw, and a non-string resource makes the cast
                // throw; both are caught and the default is returned.
                object r = Application.Current.FindResource(key);
                return r == null ? def : (string)r;
            }
            catch (Exception)
            {
            }
            return def;
        }

        public static string ProductVersion()
        {
            try
            {
                AssemblyInformationalVersionAttribute attribute = (AssemblyInformationalVersionAttribute)Assembly
                    .GetExecutingAssembly()
                    .GetCustomAttributes(typeof(AssemblyInformationalVersionAttribute), false)
                    .FirstOrDefault();
                return attribute != null ? attribute.InformationalVersion : Assembly.GetExecutingAssembly().GetName().Version.ToString();
            }
            catch (Exception)
            {
            }
            // Reached only when reading either version throws.
            return "?.?.?.?";
        }

        public static void RefreshDataGrid(DataGrid dataGrid)
        {
            if (dataGrid != null)
            {
                // Refresh re-applies sorting and filtering on the default view of the grid's
                // ItemsSource; a null grid is ignored.
                ICollectionView obs = CollectionViewSource.GetDefaultView(dataGrid.ItemsSource);
                obs.Refresh();
            }
        }

        // CopyData
        public static int CopyRecord(Object sr, Object dr, bool IsCopyKey = true, List<string> noCopyField = null)
        {
            // Copies each source property onto the destination property with the same name and
            // returns how many were written. Example: source Id, Name and Guid Code, destination
            // Id marked [Key], Name and string Code, with IsCopyKey false: Id is skipped, Name and
            // Code are copied, and 2 is returned if both values are non-null.
            int cnt = 0;
            Type srType = sr.GetType();
            PropertyInfo[] srProperties = srType.GetProperties();

            Type drType = dr.GetType();
            PropertyInfo[] drProperties = drType.GetProperties();

            foreach (PropertyInfo srProperty in srProperties)
            {
                // Names in noCopyField are compared exactly, so case must match.
                if (noCopyField != null && noCopyField.Where(vr => vr == srProperty.Name).Count() > 0) continue;
                var qry = from vr in drProperties where vr.Name == srProperty.Name select vr;
                // Only the first destination property with that name is used.
                if (qry.Count() > 0)
                    try
                    {
                        PropertyInfo drProperty = qry.First();
                        if (!IsCopyKey)
                        {
                            // The Key attribute is looked up on the destination property, not the
                            // source.
                            List<object> attrs = drProperty.GetCustomAttributes(typeof(System.ComponentModel.DataAnnotations.KeyAttribute), true).ToList();
                            if (attrs.Count > 0) continue;
                        }

                        Object v = srProperty.GetValue(sr);
                        // A null is written in its own try so a failing write is ignored, and
                        // nulls are never counted.
                        if (v == null)
                        {
                            try
                            {
                                drProperty.SetValue(dr, v);
                            }
                            catch (Exception)
                            {
                            }
                            continue;
                        }
                        // Guid values are written as their string form into a string property.
                        if (v != null && v.GetType() == typeof(Guid) && drProperty.PropertyType == typeof(string))
                        {
                            // Other type mismatches make SetValue throw; the outer catch skips
                            // that property without counting it.
                            v = v.ToString();
                        }
                        drProperty.SetValue(dr, v);
                        cnt++;
                    }
                    catch (Exception)
                    {
                    }
            }
            // Read-only, mismatched or failing properties are not included in this count.
            return cnt;
        }

        #endregion
    }

}
