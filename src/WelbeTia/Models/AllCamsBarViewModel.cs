/*
 * Holds the data for a LiveCharts grouped bar chart with one group of three columns per camera,
 * and lets check boxes hide any of the three columns. UpdateData turns the camera cards into label
 * and value arrays, and SetGroupedBars builds the three column series from them. The full set is
 * saved in _allSeries so ApplyVisibility can filter it whenever the cards or the check boxes
 * change. Each assignment to Series raises PropertyChanged so a bound chart can redraw.
 */
using System.ComponentModel;
using System.Runtime.CompilerServices;
using AllatoPeopleCounting.ConsoleUI;
using LiveChartsCore;
using LiveChartsCore.SkiaSharpView;
using LiveChartsCore.SkiaSharpView.Painting;
using SkiaSharp;

namespace WelbeTia.Models
{
    public class AllCamsBarViewModel : INotifyPropertyChanged
    {
        private ISeries[]? _series;
        public ISeries[]? Series { get => _series; set { _series = value; OnPropertyChanged(); } }

        /// <summary>
        /// Both axis arrays are filled in the constructor. SetGroupedBars and ClearChart write to
        /// XAxes[0], so the array must keep at least one axis.
        /// </summary>
        public Axis[] XAxes { get; set; } = null!;
        public Axis[] YAxes { get; set; } = null!;

        // All three series as last drawn, and which of them the check boxes show.
        private ISeries[] _allSeries = Array.Empty<ISeries>();
        /// <summary>
        /// These flags are not reset by ClearChart or UpdateData, so the last check-box choice
        /// carries over to the next data set.
        /// </summary>
        private bool _showEntry = true, _showExit = true, _showPass = true;

        public AllCamsBarViewModel()
        {
            XAxes = new[]
            {
                new Axis { LabelsPaint = new SolidColorPaint(SKColors.White), TextSize = 12 }
            };
            YAxes = new[]
            {
                new Axis
                {
                    // Fixes the bottom of the value axis at zero even when every count is large.
                    MinLimit = 0,
                    TextSize = 12,
                    LabelsPaint = new SolidColorPaint(SKColors.White),
                    SeparatorsPaint = new SolidColorPaint(SKColors.Gray) { StrokeThickness = 1 }
                }
            };
        }

        /// <summary>
        /// Draws one group per card, labelled with its IP, and keeps the visibility last chosen.
        /// </summary>
        public void UpdateData(IEnumerable<CameraFlowCard> cards)
        {
            // Materialised once because the sequence is read four times below.
            var list = cards.ToList();
            SetGroupedBars(
                list.Select(c => c.Ip).ToArray(),
                list.Select(c => (double)c.Enter).ToArray(),
                list.Select(c => (double)c.Exit).ToArray(),
                list.Select(c => (double)c.Pass).ToArray(),
                "TG");
            // At this point Series holds all three series that SetGroupedBars just built. Saving
            // them before filtering lets a later visibility change bring back hidden ones. For
            // example, two cards with showExit false give an _allSeries of three series and a
            // Series of Entry and Pass, each with two values.
            _allSeries = Series ?? Array.Empty<ISeries>();
            ApplyVisibility();
        }

        /// <summary>
        /// Shows only the chosen series, in the order entry, exit, pass.
        /// </summary>
        public void UpdateSeriesVisibility(bool showEntry, bool showExit, bool showPass)
        {
            _showEntry = showEntry;
            _showExit = showExit;
            _showPass = showPass;
            // Filters the series saved by the last UpdateData. After ClearChart nothing is shown
            // until new data arrives.
            ApplyVisibility();
        }

        public void ClearChart()
        {
            _allSeries = Array.Empty<ISeries>();
            // The IP labels are cleared together with the series, so no stale labels remain on the
            // X axis. The check-box flags are left as they were.
            XAxes[0].Labels = Array.Empty<string>();
            Series = Array.Empty<ISeries>();
        }

        private void ApplyVisibility()
        {
            var shown = new[] { _showEntry, _showExit, _showPass };
            // Index i of _allSeries is matched to the flag at the same position. _allSeries must
            // therefore hold at most three series, in the order entry, exit, pass.
            Series = _allSeries.Where((s, i) => shown[i]).ToArray();
        }

        public void SetGroupedBars(string[] cameraIps, double[] entry, double[] exit, double[] pass, string periodLabel)
        {
            // The arrays are aligned by index: value i of each series is drawn in the group
            // labelled cameraIps[i].
            XAxes[0].Labels = cameraIps;

            // Replaces all three series but leaves _allSeries untouched. Called outside
            // UpdateData, the check boxes are not applied, and a later visibility change goes back
            // to the series saved by the last UpdateData.
            Series = new ISeries[]
            {
                new ColumnSeries<double>
                {
                    // The period label is appended in parentheses, so the call from UpdateData
                    // gives names such as "Entry (TG)".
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
        /// <summary>
        /// CallerMemberName supplies the calling member's name, so the Series setter raises a
        /// change for "Series".
        /// </summary>
        private void OnPropertyChanged([CallerMemberName] string? n = null)
            => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(n));
    }
}
