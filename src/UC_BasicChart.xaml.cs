/*
 * Draws a six-bar percentage chart. Each of the six values is kept non-negative, shown as "N%" on
 * its label, and turned into a top margin on its bar. Changing any value, or resizing the control,
 * runs ReDrawChart. ReDrawChart scales all six bars against the largest current value, so that bar
 * reaches nearly the full drawing height.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Animation;

namespace ZalnoVik
{
    /// <summary>
    /// UC_BasicChart.xaml에 대한 상호 작용 논리
    /// </summary>
    public partial class UC_BasicChart : UserControl
    {
        public UC_BasicChart()
        {
            InitializeComponent();     
        }

        /// <summary>
        /// These are the backing values for the six bars; they start at 0 and stay non-negative
        /// because each setter clamps anything below zero.
        /// </summary>
        double mValue1;
        double mValue2;
        double mValue3;
        double mValue4;
        double mValue5;
        double mValue6;
        /// <summary>
        /// Negative input is stored as 0, and setting the current value again returns without
        /// touching the label or redrawing; for example 12.5 shows as "12.5%". The other five value
        /// properties follow the same steps for their own label and bar.
        /// </summary>
        public double Value1
        {
            get { return mValue1; }
            set
            {
                if (value < 0) value = 0;
                if (mValue1 != value)
                {
                    mValue1 = value;
                    lb_bar_1.Content = string.Format("{0}%", this.mValue1);

                    ReDrawChart();
                }
            }
        }

        public double Value2
        {
            get { return mValue2; }
            set
            {
                if (value < 0) value = 0;
                if (mValue2 != value)
                {
                    mValue2 = value;
                    lb_bar_2.Content = string.Format("{0}%", this.mValue2);
                    ReDrawChart();
                }
            }
        }

        public double Value3
        {
            get { return mValue3; }
            set
            {
                if (value < 0) value = 0;
                if (mValue3 != value)
                {
                    mValue3 = value;
                    lb_bar_3.Content = string.Format("{0}%", this.mValue3);
                    ReDrawChart();
                }
            }
        }

        public double Value4
        {
            get { return mValue4; }
            set
            {
                if (value < 0) value = 0;
                if (mValue4 != value)
                {
                    mValue4 = value;
                    lb_bar_4.Content = string.Format("{0}%", this.mValue4);
                    ReDrawChart();
                }
            }
        }

        public double Value5
        {
            get { return mValue5; }
            set
            {
                if (value < 0) value = 0;
                if (mValue5 != value)
                {
                    mValue5 = value;
                    lb_bar_5.Content = string.Format("{0}%", this.mValue5);
                    ReDrawChart();
                }
            }
        }

        public double Value6
        {
            get { return mValue6; }
            set
            {
                if (value < 0) value = 0;
                if (mValue6 != value)
                {
                    mValue6 = value;
                    lb_bar_6.Content = string.Format("{0}%", this.mValue6);
                    ReDrawChart();
                }
            }
        }

        /// <summary>
        /// Row heights change with the control size, so the bar margins are recomputed from the new
        /// ActualHeight.
        /// </summary>
        private void UserControl_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            ReDrawChart();
        }

        /// <summary>
        /// Every bar is scaled against the largest of the six values, so changing one value can
        /// resize all the others.
        /// </summary>
        private void ReDrawChart()
        {
            // Only row 1 of Grid_Main holds the bars, and 40 px of that row is kept out of the bar
            // area, which gives barHeight.
            double gridHeight = Grid_Main.RowDefinitions[1].ActualHeight;
            double barHeight = gridHeight - 40;
            double maxValue = this.mValue1;
            if (maxValue  <mValue2) maxValue = mValue2;
            if (maxValue  <mValue3) maxValue = mValue3;
            if (maxValue  <mValue4) maxValue = mValue4;
            if (maxValue  <mValue5) maxValue = mValue5;
            if (maxValue  <mValue6) maxValue = mValue6;

            // The scale is truncated to a whole number. With a maximum of 30, 1000/30 = 33.3
            // becomes 33, so the largest bar reaches 30·33/1000 = 99% of barHeight above the
            // label strip.
            double unit = (int)(1000 / maxValue);
            // For example, with gridHeight 240, barHeight 200 and a maximum of 50 (unit 20), a
            // value of 25 gives 200 − 200·0.025·20 = 100 px of top margin.
            double margin = barHeight - (barHeight * (mValue1 / 1000) * unit);
            // Larger values give smaller top margins and a zero value gets exactly barHeight; the
            // cap keeps any margin from exceeding barHeight.
            if (margin > barHeight) margin = barHeight;

            // Each bar keeps 10 px on the left and right and no bottom margin, so only the top
            // margin carries the value; the same three steps repeat for bars 2 to 6.
            bar_1.Margin = new Thickness(10, margin, 10, 0);
            margin = barHeight - (barHeight * (mValue2 / 1000) * unit);
            if (margin > barHeight) margin = barHeight;
            bar_2.Margin = new Thickness(10, margin, 10, 0);
            margin = barHeight - (barHeight * (mValue3 / 1000) * unit);
            if (margin > barHeight) margin = barHeight;
            bar_3.Margin = new Thickness(10, margin, 10, 0);
            margin = barHeight - (barHeight * (mValue4 / 1000) * unit);
            if (margin > barHeight) margin = barHeight;
            bar_4.Margin = new Thickness(10, margin, 10, 0);
            margin = barHeight - (barHeight * (mValue5 / 1000) * unit);
            if (margin > barHeight) margin = barHeight;
            bar_5.Margin = new Thickness(10, margin, 10, 0);
            margin = barHeight - (barHeight * (mValue6 / 1000) * unit);
            if (margin > barHeight) margin = barHeight;
            bar_6.Margin = new Thickness(10, margin, 10,0);
        }
    }

}
