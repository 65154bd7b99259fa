/*
 * Builds the data for a line chart that compares today's and yesterday's entry and exit values, in
 * a form a LiveCharts view can bind to. SetTodayYesterdayEntryExit turns four value arrays into
 * four styled line series and keeps them in private fields. UpdateSeriesVisibility then picks
 * which of those series go into the bound Series array, which raises PropertyChanged so the view
 * redraws. Because the fields outlive each call, visibility can change later without rebuilding
 * the series. ClearChart empties both the fields and the visible array, and replaces the X axis.
 */
using LiveChartsCore;
using LiveChartsCore.Drawing;
using LiveChartsCore.SkiaSharpView;
using LiveChartsCore.SkiaSharpView.Drawing;
using LiveChartsCore.SkiaSharpView.Painting;
using LiveChartsCore.SkiaSharpView.Painting.Effects;
using SkiaSharp;
using System;
using System.Collections.Generic;
using System.ComponentModel;


namespace WelbeTia.Models
{
    public class ChartViewModel : INotifyPropertyChanged
    {
        /// <summary>
        /// These fields stay null until SetTodayYesterdayEntryExit runs, and again after
        /// ClearChart, and UpdateSeriesVisibility skips any that are null.
        /// </summary>
        private ISeries<double> _todayEntrySeries;
        private ISeries<double> _yestEntrySeries;
        private ISeries<double> _todayExitSeries;
        private ISeries<double> _yestExitSeries;

        /// <summary>
        /// Starts as an empty array rather than null, so a view bound before any data arrives sees
        /// no series instead of null.
        /// </summary>
        private ISeries[] _series = Array.Empty<ISeries>();
        public ISeries[] Series
        {
            get => _series;
            set
            {
                _series = value;
                // Every assignment raises the event, even when the same array is set again.
                OnPropertyChanged(nameof(Series));
            }
        }

        /// <summary>
        /// XAxes and YAxes raise no PropertyChanged when they are replaced, so a view only picks up
        /// a new array if it reads the property again.
        /// </summary>
        public Axis[] XAxes { get; set; }
        public Axis[] YAxes { get; set; }

        public ChartViewModel()
        {
            // X-axis (default labels)
            XAxes = new[]
            {
            new Axis
            {
                // With SeparatorsPaint set to null, the X axis draws no grid lines, so only the Y
                // axis draws separators.
                LabelsPaint = new SolidColorPaint(SKColors.White),
                TextSize = 14,
                SeparatorsPaint = null
            }
        };

            // Y-axis
            YAxes = new[]
            {
            new Axis
            {
                // A MinLimit of 0 keeps the Y axis anchored at zero even when every value is
                // higher.
                MinLimit = 0,
                TextSize = 12,
                LabelsPaint = new SolidColorPaint(SKColors.White),
                SeparatorsPaint = new SolidColorPaint(SKColors.Gray) { StrokeThickness = 1 }
            }
        };
        }



        /// <summary>
        /// Each call rebuilds all four series, replacing the earlier ones, and passes the arrays
        /// straight in as Values. Both flags default to false, so a call without them leaves Series
        /// empty until UpdateSeriesVisibility is called with true.
        /// </summary>
        public void SetTodayYesterdayEntryExit(double[] todayEntry, double[] yestEntry,
                                       double[] todayExit, double[] yestExit, string? suffix = null,
                                       bool showEntry = false, bool showExit = false)
        {
            // For example, a suffix of "Lane 2" gives "Today Entry Lane 2", while a null or
            // whitespace suffix adds nothing.
            string nameSuffix = string.IsNullOrWhiteSpace(suffix) ? "" : " " + suffix;

            // Today's Entry
            _todayEntrySeries = new LineSeries<double>
            {
                Name = "Today Entry" + nameSuffix,
                Values = todayEntry,
                Fill = null,
                Stroke = new SolidColorPaint(SKColors.MediumSeaGreen) { StrokeThickness = 3 },
                GeometryFill = new SolidColorPaint(SKColors.MediumSeaGreen),
                GeometryStroke = new SolidColorPaint(SKColors.White) { StrokeThickness = 2 },
                GeometrySize = 6,
                LineSmoothness = 0.5
            };

            // Yesterday's Entry
            _yestEntrySeries = new LineSeries<double>
            {
                Name = "Yesterday Entry" + nameSuffix,
                Values = yestEntry,
                Fill = null,
                Stroke = new SolidColorPaint(SKColors.MediumSeaGreen)
                {
                    StrokeThickness = 3,
                    PathEffect = new DashEffect(new float[] { 10, 5 }, 0)
                },
                GeometryFill = new SolidColorPaint(SKColors.MediumSeaGreen.WithAlpha(120)), // semi-transparent
                GeometryStroke = new SolidColorPaint(SKColors.White) { StrokeThickness = 2 },
                GeometrySize = 6,
                LineSmoothness = 0.5
            };

            // Today's Exit
            _todayExitSeries = new LineSeries<double>
            {
                Name = "Today Exit" + nameSuffix,
                Values = todayExit,
                Fill = null,
                Stroke = new SolidColorPaint(SKColors.IndianRed) { StrokeThickness = 3 },
                GeometryFill = new SolidColorPaint(SKColors.IndianRed),
                GeometryStroke = new SolidColorPaint(SKColors.White) { StrokeThickness = 2 },
                GeometrySize = 6,
                LineSmoothness = 0.5
            };

            // Yesterday's Exit
            _yestExitSeries = new LineSeries<double>
            {
                Name = "Yesterday Exit" + nameSuffix,
                Values = yestExit,
                Fill = null,
                Stroke = new SolidColorPaint(SKColors.IndianRed)
                {
                    StrokeThickness = 3,
                    PathEffect = new DashEffect(new float[] { 10, 5 }, 0)
                },
                GeometryFill = new SolidColorPaint(SKColors.LightCoral),
                GeometryStroke = new SolidColorPaint(SKColors.White) { StrokeThickness = 2 },
                GeometrySize = 6,
                LineSmoothness = 0.5
            };

            // This runs only after all four fields are set, so the new series appear together in a
            // single Series assignment.
            UpdateSeriesVisibility(showEntry, showExit);
        }

        public event PropertyChangedEventHandler PropertyChanged;
        /// <summary>
        /// CallerMemberName fills in the caller's name when n is omitted, whereas the Series setter
        /// passes its name explicitly.
        /// </summary>
        private void OnPropertyChanged([System.Runtime.CompilerServices.CallerMemberName] string? n = null)
            => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(n));

        /// <summary>
        /// Series are added in a fixed order: today entry, yesterday entry, today exit, yesterday
        /// exit. For example, showEntry false with showExit true yields two series, today exit and
        /// then yesterday exit. Both flags false yields an empty array.
        /// </summary>
        public void UpdateSeriesVisibility(bool showEntry, bool showExit)
        {
            var seriesList = new List<ISeries>();

            if (showEntry)
            {
                if (_todayEntrySeries != null) seriesList.Add(_todayEntrySeries);
                if (_yestEntrySeries != null) seriesList.Add(_yestEntrySeries);
            }

            if (showExit)
            {
                if (_todayExitSeries != null) seriesList.Add(_todayExitSeries);
                if (_yestExitSeries != null) seriesList.Add(_yestExitSeries);
            }

            Series = seriesList.ToArray(); // triggers UI refresh
        }

        /// <summary>
        /// The replacement X axis has an empty label array and a text size of 12. The Y axis is
        /// kept, along with its zero minimum.
        /// </summary>
        public void ClearChart()
        {
            // The four built series are dropped too, so a later visibility update shows nothing.
            _todayEntrySeries = _yestEntrySeries = _todayExitSeries = _yestExitSeries = null;
            Series = Array.Empty<ISeries>();  // Clears the data
                                              // Reset axes to default
            XAxes = new[] { new Axis { Labels = Array.Empty<string>(), TextSize = 12, LabelsPaint = new SolidColorPaint(SKColors.White) } };
        }

    }



}
