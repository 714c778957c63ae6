// Stand-in for the LiveCharts library (namespaces LiveCharts and LiveCharts.Defaults), which no
// package registry serves. It holds only the members this program uses and draws nothing.
using System.Collections.ObjectModel;
using LiveCharts.Wpf;

namespace LiveCharts
{
    /// <summary>
    /// The values of one series, a plain collection.
    /// </summary>
    public class ChartValues<T> : Collection<T>
    {
    }

    /// <summary>
    /// The series of one chart.
    /// </summary>
    public class SeriesCollection : ObservableCollection<Series>
    {
    }

    /// <summary>
    /// One drawn point, as a series' label formatter receives it.
    /// </summary>
    public class ChartPoint
    {
        public double Y { get; set; }
    }

    public enum LegendLocation
    {
        None,
        Top,
        Bottom,
        Left,
        Right
    }
}

namespace LiveCharts.Defaults
{
    public class ObservablePoint
    {
        public ObservablePoint(double x, double y)
        {
            X = x;
            Y = y;
        }

        public double X { get; set; }
        public double Y { get; set; }
    }
}
