// Stand-in for the DevExpress chart control (DevExpress.XtraCharts): a plain renderer that keeps
// series, points, values and titles, paints the titles, a pie of the first series and a legend,
// and exports the points to .xls (NPOI).
namespace DevExpress.XtraCharts
{
    using System;
    using System.Collections;
    using System.Collections.Generic;
    using System.ComponentModel;
    using System.Drawing;
    using System.Globalization;
    using System.Linq;
    using System.Text.RegularExpressions;
    using System.Windows.Forms;
    using DevExpress.Utils;

    public enum NumericFormat
    {
        General,
        Scientific,
        Fixed,
        Currency,
        Percent,
        Number
    }

    public enum PointView
    {
        Undefined,
        Argument,
        SeriesName,
        Values,
        ArgumentAndValues,
        SeriesNameAndValues
    }

    public class NumericOptions
    {
        public NumericFormat Format { get; set; } = NumericFormat.General;

        public int Precision { get; set; } = 2;

        /// <summary>
        /// The .NET format string for these options (null for General).
        /// </summary>
        internal string FormatString
        {
            get
            {
                switch (Format)
                {
                    case NumericFormat.Scientific: return "E" + Precision;
                    case NumericFormat.Fixed: return "F" + Precision;
                    case NumericFormat.Currency: return "C" + Precision;
                    case NumericFormat.Percent: return "P" + Precision;
                    case NumericFormat.Number: return "N" + Precision;
                    default: return null;
                }
            }
        }
    }

    public class PercentOptions
    {
        public bool ValueAsPercent { get; set; } = true;
    }

    /// <summary>
    /// How a point's text is made. Pattern gives it as a text pattern: {A} the argument, {S} the
    /// series name, {V} the value, {VP} the value's share of the series total, each with an
    /// optional ":format".
    /// </summary>
    public class PointOptions
    {
        public PointView PointView { get; set; } = PointView.Values;

        public NumericOptions ValueNumericOptions { get; } = new NumericOptions();

        protected virtual bool ValueAsPercent => false;

        public string Pattern
        {
            get
            {
                var format = ValueNumericOptions.FormatString;
                var value = "{" + (ValueAsPercent ? "VP" : "V") + (format == null ? "}" : ":" + format + "}");
                switch (PointView)
                {
                    case PointView.Argument: return "{A}";
                    case PointView.SeriesName: return "{S}";
                    case PointView.ArgumentAndValues: return "{A}: " + value;
                    case PointView.SeriesNameAndValues: return "{S}: " + value;
                    default: return value;
                }
            }
        }

        internal static string Apply(string pattern, Series series, SeriesPoint point)
        {
            var total = series.Points.Sum(p => p.Value);
            return Regex.Replace(pattern ?? "{A}", @"\{(A|S|VP|V)(?::([^}]*))?\}", match =>
            {
                object value;
                switch (match.Groups[1].Value)
                {
                    case "A": value = point.Argument; break;
                    case "S": value = series.Name; break;
                    case "V": value = point.Value; break;
                    default: value = total == 0 ? 0d : point.Value / total; break;
                }
                return match.Groups[2].Success && value is IFormattable formattable
                    ? formattable.ToString(match.Groups[2].Value, CultureInfo.CurrentCulture)
                    : Convert.ToString(value, CultureInfo.CurrentCulture);
            });
        }
    }

    public class PiePointOptions : PointOptions
    {
        public PercentOptions PercentOptions { get; } = new PercentOptions();

        protected override bool ValueAsPercent => PercentOptions.ValueAsPercent;
    }

    public class SeriesLabelBase
    {
        /// <summary>
        /// Stored but never read: this stub draws no label connector lines, while the real pie
        /// labels can show them.
        /// </summary>
        public DefaultBoolean LineVisibility { get; set; } = DefaultBoolean.Default;

        /// <summary>
        /// The label text pattern (see PointOptions.Pattern); null shows the value.
        /// </summary>
        public string TextPattern { get; set; }
    }

    public class PieSeriesLabel : SeriesLabelBase, ISupportInitialize
    {
        public void BeginInit()
        {
        }

        public void EndInit()
        {
        }
    }

    public class SeriesViewBase
    {
    }

    public class PieSeriesView : SeriesViewBase, ISupportInitialize
    {
        /// <summary>
        /// Stored but never read, so slices cannot be pulled out at run time here as they can in
        /// the real pie view.
        /// </summary>
        public bool RuntimeExploding { get; set; }

        public void BeginInit()
        {
        }

        public void EndInit()
        {
        }
    }

    /// <summary>
    /// One data point: an argument and its values.
    /// </summary>
    public class SeriesPoint
    {
        public SeriesPoint(object argument, object[] values, int id)
        {
            Argument = Convert.ToString(argument, CultureInfo.CurrentCulture);
            Values = (values ?? new object[0]).Select(v => Convert.ToDouble(v, CultureInfo.CurrentCulture)).ToArray();
            Id = id;
        }

        public string Argument { get; set; }

        public double[] Values { get; set; }

        public int Id { get; set; }

        internal double Value => Values != null && Values.Length > 0 ? Values[0] : 0d;
    }

    public class SeriesPointCollection : IEnumerable<SeriesPoint>
    {
        private readonly List<SeriesPoint> list = new List<SeriesPoint>();

        public int Count => list.Count;

        public SeriesPoint this[int index] => list[index];

        public void Add(SeriesPoint point) => list.Add(point);

        public void AddRange(SeriesPoint[] points) => list.AddRange(points);

        public IEnumerator<SeriesPoint> GetEnumerator() => list.GetEnumerator();

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    /// <summary>
    /// Settings shared by series (also the chart's template for new series).
    /// </summary>
    public class SeriesBase
    {
        public SeriesLabelBase Label { get; set; }

        public SeriesViewBase View { get; set; }

        /// <summary>
        /// The legend text pattern (see PointOptions.Pattern); null shows the argument.
        /// </summary>
        public string LegendTextPattern { get; set; }
    }

    public class Series : SeriesBase, ISupportInitialize
    {
        public string Name { get; set; }

        public SeriesPointCollection Points { get; } = new SeriesPointCollection();

        public bool SynchronizePointOptions { get; set; } = true;

        public void BeginInit()
        {
        }

        public void EndInit()
        {
        }
    }

    public class SeriesCollection : IEnumerable<Series>
    {
        private readonly List<Series> list = new List<Series>();

        public int Count => list.Count;

        public Series this[int index] => list[index];

        public void Add(Series series) => list.Add(series);

        public void AddRange(Series[] series) => list.AddRange(series);

        public void Clear() => list.Clear();

        public IEnumerator<Series> GetEnumerator() => list.GetEnumerator();

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public class ChartTitle
    {
        private string text;

        internal ChartControl Owner { get; set; }

        public string Text
        {
            get { return text; }
            set
            {
                text = value;
                Owner?.Invalidate();
            }
        }
    }

    public class ChartTitleCollection : IEnumerable<ChartTitle>
    {
        private readonly ChartControl owner;
        private readonly List<ChartTitle> list = new List<ChartTitle>();

        internal ChartTitleCollection(ChartControl owner)
        {
            this.owner = owner;
        }

        public int Count => list.Count;

        public ChartTitle this[int index] => list[index];

        public void Add(ChartTitle title) => AddRange(new[] { title });

        public void AddRange(ChartTitle[] titles)
        {
            foreach (var title in titles)
            {
                title.Owner = owner;
                list.Add(title);
            }
            owner.Invalidate();
        }

        public IEnumerator<ChartTitle> GetEnumerator() => list.GetEnumerator();

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    /// <summary>
    /// The chart control.
    /// </summary>
    public class ChartControl : Control, ISupportInitialize
    {
        private static readonly Color[] Palette =
        {
            Color.SteelBlue, Color.Orange, Color.SeaGreen, Color.IndianRed, Color.MediumPurple, Color.Goldenrod
        };

        public ChartControl()
        {
            Titles = new ChartTitleCollection(this);
            DoubleBuffered = true;
            BackColor = Color.White;
        }

        public SeriesCollection Series { get; } = new SeriesCollection();

        /// <summary>
        /// The series as an array; setting it replaces them.
        /// </summary>
        public Series[] SeriesSerializable
        {
            get { return Series.ToArray(); }
            set
            {
                Series.Clear();
                Series.AddRange(value ?? new Series[0]);
                Invalidate();
            }
        }

        public SeriesBase SeriesTemplate { get; } = new SeriesBase();

        public ChartTitleCollection Titles { get; }

        public string AppearanceName { get; set; }

        /// <summary>
        /// Repaints with the current point values.
        /// </summary>
        public void RefreshData() => Invalidate();

        /// <summary>
        /// Writes one row per point of each series: the argument, then the (first) value.
        /// </summary>
        public void ExportToXls(string filePath)
        {
            XlsWriter.Save(filePath, "Chart", Series.SelectMany(s => s.Points.Select(p => new object[] { p.Argument, p.Value })));
        }

        public void BeginInit()
        {
        }

        public void EndInit() => Invalidate();

        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            var g = e.Graphics;
            var top = 4f;
            using (var titleFont = new Font(Font.FontFamily, Font.Size + 4, FontStyle.Bold))
            {
                foreach (var title in Titles)
                {
                    var size = g.MeasureString(title.Text ?? string.Empty, titleFont);
                    g.DrawString(title.Text ?? string.Empty, titleFont, Brushes.Black, (Width - size.Width) / 2, top);
                    top += size.Height + 4;
                }
            }
            if (Series.Count == 0)
            {
                return;
            }
            // Only the first series is painted, always as a pie whatever its View, in a fixed
            // palette; the real chart control draws every series in the type its View sets and
            // styles it by AppearanceName, which this stub keeps but never reads.
            var series = Series[0];
            var total = series.Points.Sum(p => Math.Max(p.Value, 0));
            var diameter = (int) Math.Min(Width / 2f, Height - top - 8);
            var legendTop = top;
            for (var i = 0; i < series.Points.Count; i++)
            {
                var point = series.Points[i];
                using (var brush = new SolidBrush(Palette[i % Palette.Length]))
                {
                    if (diameter > 10 && total > 0)
                    {
                        var start = -90f + (float) (360 * series.Points.Take(i).Sum(p => Math.Max(p.Value, 0)) / total);
                        g.FillPie(brush, 8, top, diameter, diameter, start, (float) (360 * Math.Max(point.Value, 0) / total));
                    }
                    g.FillRectangle(brush, diameter + 24, legendTop + 3, 10, 10);
                }
                // Series labels are not drawn on the slices in this stub; their text is appended
                // to each legend line after the legend text, unlike the real chart, which places
                // labels at the slices.
                var text = PointOptions.Apply(series.LegendTextPattern ?? "{A}", series, point) + "   "
                    + PointOptions.Apply(series.Label?.TextPattern ?? "{V}", series, point);
                g.DrawString(text, Font, Brushes.Black, diameter + 40, legendTop);
                legendTop += Font.Height + 6;
            }
        }
    }
}
