// Stand-in for LiveCharts, not the real library: LiveCharts is not served here and is built on WPF,
// which doesn't run under Mono. This plain Windows Forms version holds only the members that
// DashboardForm calls. It draws each value of each series as a filled column at the value's x index,
// the series side by side, scaled to the largest value, with the first X axis's label for that index
// under it and, where DataLabels is set, the value above it. It has no animation, legend, tooltips
// or zoom.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;

namespace LiveCharts
{
    public class SeriesCollection : List<Wpf.ColumnSeries> { }

    public class ChartValues<T> : List<T>
    {
        public ChartValues(IEnumerable<T> values) : base(values) { }
    }
}

namespace LiveCharts.Wpf
{
    public class ColumnSeries
    {
        public string Title { get; set; }
        public IEnumerable Values { get; set; }
        public bool DataLabels { get; set; }
    }

    public class Axis
    {
        public IList<string> Labels { get; set; }
        public string Title { get; set; }
        public Func<double, string> LabelFormatter { get; set; }
    }
}

namespace LiveCharts.WinForms
{
    public class CartesianChart : Control
    {
        private static readonly Color[] Colors =
        {
            Color.FromArgb(33, 150, 243), Color.FromArgb(244, 67, 54), Color.FromArgb(255, 193, 7),
            Color.FromArgb(76, 175, 80), Color.FromArgb(156, 39, 176), Color.FromArgb(96, 125, 139)
        };

        private SeriesCollection series = new SeriesCollection();

        public SeriesCollection Series
        {
            get { return series; }
            set { series = value; Invalidate(); }
        }

        public List<Wpf.Axis> AxisX { get; } = new List<Wpf.Axis>();
        public List<Wpf.Axis> AxisY { get; } = new List<Wpf.Axis>();

        public CartesianChart()
        {
            BackColor = Color.White;
            DoubleBuffered = true;
            ResizeRedraw = true;
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            var values = series.Select(s => s.Values.Cast<object>().Select(Convert.ToDouble).ToList()).ToList();
            double max = Math.Max(1, values.SelectMany(v => v).DefaultIfEmpty(0).Max());
            int points = values.Select(v => v.Count).DefaultIfEmpty(0).Max();
            int slot = Width / Math.Max(1, points), column = slot / 2 / Math.Max(1, series.Count), top = 20, bottom = Height - 20;
            var labels = AxisX.FirstOrDefault()?.Labels;
            var centre = new StringFormat { Alignment = StringAlignment.Center };

            for (int x = 0; x < points; x++)
            {
                if (labels != null && x < labels.Count)
                    e.Graphics.DrawString(labels[x], Font, Brushes.Black, new RectangleF(x * slot, bottom + 2, slot, 18), centre);
                for (int i = 0; i < series.Count; i++)
                {
                    if (x >= values[i].Count) continue;
                    int left = x * slot + slot / 4 + i * column, height = (int)((bottom - top) * values[i][x] / max);
                    using (var brush = new SolidBrush(Colors[i % Colors.Length]))
                        e.Graphics.FillRectangle(brush, left, bottom - height, column, height);
                    if (series[i].DataLabels)
                        e.Graphics.DrawString(values[i][x].ToString(), Font, Brushes.Black, new RectangleF(left - slot / 4, bottom - height - 18, column + slot / 2, 18), centre);
                }
            }
        }
    }
}
