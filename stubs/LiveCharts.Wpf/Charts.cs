// Stand-in for the LiveCharts.Wpf chart controls, which no package registry serves. A chart
// library is a renderer, so these controls keep what the program sets and draw nothing.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Media;

namespace LiveCharts.Wpf
{
    public class CartesianChart : FrameworkElement
    {
        public static readonly DependencyProperty SeriesProperty =
            DependencyProperty.Register("Series", typeof(SeriesCollection), typeof(CartesianChart));

        public CartesianChart()
        {
            Series = new SeriesCollection();
        }

        public SeriesCollection Series
        {
            get { return (SeriesCollection)GetValue(SeriesProperty); }
            set { SetValue(SeriesProperty, value); }
        }

        /// <summary>
        /// AxisX, AxisY, LegendLocation and the other members below are plain properties in this
        /// stub, so bindings and style setters cannot target them, unlike LiveCharts, where they
        /// are dependency properties.
        /// </summary>
        public AxesCollection AxisX { get; set; } = new AxesCollection();
        public AxesCollection AxisY { get; set; } = new AxesCollection();
        public LegendLocation LegendLocation { get; set; }
        public bool DisableAnimations { get; set; }
        public bool Hoverable { get; set; } = true;
        public object DataTooltip { get; set; }
    }

    public class AxesCollection : ObservableCollection<Axis>
    {
    }

    public class Axis : FrameworkElement
    {
        public static readonly DependencyProperty LabelsProperty =
            DependencyProperty.Register("Labels", typeof(IList<string>), typeof(Axis));

        public static readonly DependencyProperty LabelFormatterProperty =
            DependencyProperty.Register("LabelFormatter", typeof(Func<double, string>), typeof(Axis));

        public IList<string> Labels
        {
            get { return (IList<string>)GetValue(LabelsProperty); }
            set { SetValue(LabelsProperty, value); }
        }

        public Func<double, string> LabelFormatter
        {
            get { return (Func<double, string>)GetValue(LabelFormatterProperty); }
            set { SetValue(LabelFormatterProperty, value); }
        }

        public double MinValue { get; set; } = double.NaN;
        public double MaxValue { get; set; } = double.NaN;
        public Separator Separator { get; set; }
    }

    public class Separator : FrameworkElement
    {
        public double Step { get; set; }
    }

    /// <summary>
    /// Values, Title, Fill, Stroke and the rest are plain properties here, so a XAML binding on
    /// them fails, unlike LiveCharts, where they are dependency properties.
    /// </summary>
    public abstract class Series : FrameworkElement
    {
        public IEnumerable Values { get; set; }
        public string Title { get; set; }
        public Brush Fill { get; set; }
        public Brush Stroke { get; set; }
        public double StrokeThickness { get; set; }
        public Geometry PointGeometry { get; set; }
        public bool DataLabels { get; set; }
        public Func<ChartPoint, string> LabelPoint { get; set; }
        public double FontSize { get; set; }
    }

    public class LineSeries : Series
    {
        public double LineSmoothness { get; set; }
    }

    public class StepLineSeries : Series
    {
    }

    public class ColumnSeries : Series
    {
        public double MaxColumnWidth { get; set; }
    }
}
