/*
 * Turns a heart rate zone into a background brush for WPF bindings. It accepts either a data grid
 * cell, whose data context is read as a course row so that its HR_Zone is used, or any value
 * convertible to an integer. Zones 1 to 6 map to the six shared zone brushes held in COMFUCT. Any
 * other zone, and any exception during conversion, yields a new white brush. Converting back is
 * not supported.
 */
using System;
using System.Timers;
using System.Windows.Media;
using System.Windows;
using System.Windows.Data;
using System.Windows.Controls;
using NPOI.HSSF.Util;

namespace ZalnoVik
{
    public class ValueToBrushConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            try
            {
                if (value is DataGridCell)
                {
                    // This cast throws if the cell's row is not a course record, and the catch
                    // below then returns white.
                    var ACourse = ((Models.CourseD)(((DataGridCell)value).DataContext));

                    Brush ZoneBrush = new SolidColorBrush(Colors.White);
                    if (ACourse.HR_Zone == 1)
                    {
                        ZoneBrush = COMFUCT.HR_Zone_BColor1;
                    }
                    else if (ACourse.HR_Zone == 2)
                    {
                        ZoneBrush = COMFUCT.HR_Zone_BColor2;
                    }
                    else if (ACourse.HR_Zone == 3)
                    {
                        ZoneBrush = COMFUCT.HR_Zone_BColor3;
                    }
                    else if (ACourse.HR_Zone == 4)
                    {
                        ZoneBrush = COMFUCT.HR_Zone_BColor4;
                    }
                    else if (ACourse.HR_Zone == 5)
                    {
                        ZoneBrush = COMFUCT.HR_Zone_BColor5;
                    }
                    else if (ACourse.HR_Zone == 6)
                    {
                        ZoneBrush = COMFUCT.HR_Zone_BColor6;
                    }

                    return ZoneBrush;
                }
                else
                {
                    // Convert.ToInt32 returns 0 for a null value, which matches no zone and so
                    // gives white. A double of 2.6 rounds to 3 and gets the zone 3 brush. A string
                    // that cannot be parsed, such as "abc", throws and lands in the catch.
                    int? HRZone = System.Convert.ToInt32(value);

                    Brush ZoneBrush = new SolidColorBrush(Colors.White);
                    if (HRZone != null)
                    {
                        if (HRZone == 1)
                        {
                            ZoneBrush = COMFUCT.HR_Zone_BColor1;
                        }
                        else if (HRZone == 2)
                        {
                            ZoneBrush = COMFUCT.HR_Zone_BColor2;
                        }
                        else if (HRZone == 3)
                        {
                            ZoneBrush = COMFUCT.HR_Zone_BColor3;
                        }
                        else if (HRZone == 4)
                        {
                            ZoneBrush = COMFUCT.HR_Zone_BColor4;
                        }
                        else if (HRZone == 5)
                        {
                            ZoneBrush = COMFUCT.HR_Zone_BColor5;
                        }
                        else if (HRZone == 6)
                        {
                            ZoneBrush = COMFUCT.HR_Zone_BColor6;
                        }
                    }

                    return ZoneBrush;
                }
            }
            catch (Exception)
            {
                // A failure returns a fresh white brush instead of rethrowing, so a bad value
                // never breaks the binding.
                var InvalidBrush = new SolidColorBrush(Colors.White);
                return InvalidBrush;
            }
        }

        public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            // Bindings that use this converter must be one-way, since any write-back throws.
            throw new NotSupportedException();
        }
    }
}
