using System.ComponentModel;
using System.Runtime.CompilerServices;
using LiveChartsCore;
using LiveChartsCore.SkiaSharpView;
using LiveChartsCore.SkiaSharpView.Painting;
using SkiaSharp;

namespace WelbeTia.Models
{
    /// <summary>
    /// Backs a grouped column chart with one X label per camera and three series: entry, exit and
    /// pass.
    /// </summary>
    public class AllCamsBarViewModel : INotifyPropertyChanged
    {
        private ISeries[]? _series;
        public ISeries[]? Series { get => _series; set { _series = value; OnPropertyChanged(); } }

        public Axis[] XAxes { get; set; } = null!;
        public Axis[] YAxes { get; set; } = null!;

        /// <summary>
        /// The three arrays are indexed by camera, in the same order as cameraIps. XAxes must
        /// already hold at least one axis, or indexing it fails.
        /// </summary>
        public void SetGroupedBars(string[] cameraIps, double[] entry, double[] exit, double[] pass, string periodLabel)
        {
            ((Axis)XAxes[0]).Labels = cameraIps;

            // A new array is assigned so that the setter raises PropertyChanged, which makes the
            // chart redraw. Changing the existing array in place would not notify the chart.
            Series = new ISeries[]
            {
                new ColumnSeries<double>
                {
                    // The period label goes in the legend name, for example "Entry (Today)".
                    Name = $"Entry ({periodLabel})",
                    Values = entry,
                    Stroke = new SolidColorPaint(SKColors.Transparent),
                    Fill   = new SolidColorPaint(SKColors.MediumSeaGreen)
                },
                new ColumnSeries<double>
                {
                    Name = $"Exit ({periodLabel})",
                    Values = exit,
                    Stroke = new SolidColorPaint(SKColors.Transparent),
                    Fill   = new SolidColorPaint(SKColors.IndianRed)
                },
                new ColumnSeries<double>
                {
                    Name = $"Pass ({periodLabel})",
                    Values = pass,
                    Stroke = new SolidColorPaint(SKColors.Transparent),
                    Fill   = new SolidColorPaint(SKColors.SteelBlue)
                }
            };
        }

        public event PropertyChangedEventHandler? PropertyChanged;
        private void OnPropertyChanged([CallerMemberName] string? n = null)
            => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(n));
    }
}
