/*
 * Tests the two chart view models with fixed arrays and cards, without any camera. The peak-chart
 * test checks series names built from a suffix, how visibility flags choose the entry and exit
 * lines, and that clearing drops the stored data. The all-cameras test checks one axis label per
 * card, one column series per visible kind, and that visibility set before a data update is kept.
 */
using AllatoPeopleCounting.ConsoleUI;
using LiveChartsCore.SkiaSharpView;
using WelbeTia.Models;

namespace WelbeTia.Tests;

public class ChartTests
{
    [Fact]
    public void PeakChartShowsTheChosenLinesWithTheSuffix()
    {
        var vm = new ChartViewModel();
        double[] a = { 1, 2 }, b = { 3, 4 }, c = { 5, 6 }, d = { 7, 8 };

        vm.SetTodayYesterdayEntryExit(a, b, c, d, "• 127.0.0.2", showEntry: true);
        Assert.Equal(new[] { "Today Entry • 127.0.0.2", "Yesterday Entry • 127.0.0.2" }, vm.Series.Select(s => s.Name));

        vm.UpdateSeriesVisibility(false, true);
        Assert.Equal(new[] { "Today Exit • 127.0.0.2", "Yesterday Exit • 127.0.0.2" }, vm.Series.Select(s => s.Name));
        // The Today Exit line is drawn from the third array passed, c.
        Assert.Equal(c, ((LineSeries<double>)vm.Series[0]).Values);

        // With showEntry left at its default, no series is drawn until visibility is set, and a
        // whitespace-only suffix adds nothing to the names.
        vm.SetTodayYesterdayEntryExit(a, b, c, d, "  ");
        Assert.Empty(vm.Series);
        vm.UpdateSeriesVisibility(true, true);
        Assert.Equal(new[] { "Today Entry", "Yesterday Entry", "Today Exit", "Yesterday Exit" }, vm.Series.Select(s => s.Name));

        vm.ClearChart();
        vm.UpdateSeriesVisibility(true, true);
        // After ClearChart there is no data left, so setting visibility again still draws no
        // series.
        Assert.Empty(vm.Series);
    }

    [Fact]
    public void AllCamerasChartDrawsOneGroupPerCardAndKeepsVisibility()
    {
        var vm = new AllCamsBarViewModel();
        var cards = new List<CameraFlowCard>
        {
            new() { Ip = "127.0.0.2", Enter = 5, Exit = 3, Pass = 1 },
            new() { Ip = "127.0.0.3", Enter = 2, Exit = 7, Pass = 4 }
        };

        vm.UpdateData(cards);
        Assert.Equal(new[] { "127.0.0.2", "127.0.0.3" }, vm.XAxes[0].Labels);
        Assert.Equal(new[] { "Entry (TG)", "Exit (TG)", "Pass (TG)" }, vm.Series!.Select(s => s.Name));
        // Series 1 is exit, with one value per card in card order: 3 and 7.
        Assert.Equal(new double[] { 3, 7 }, ((ColumnSeries<double>)vm.Series![1]).Values);

        vm.UpdateSeriesVisibility(true, false, true);
        // The card is changed in place and the same list is passed again, and the chart picks up
        // the new 9.
        cards[0].Enter = 9;
        vm.UpdateData(cards);
        Assert.Equal(new[] { "Entry (TG)", "Pass (TG)" }, vm.Series!.Select(s => s.Name));
        // With exit hidden, entry stays at index 0 and pass moves up to index 1.
        Assert.Equal(new double[] { 9, 2 }, ((ColumnSeries<double>)vm.Series![0]).Values);

        vm.ClearChart();
        Assert.Empty(vm.Series!);
        Assert.Empty(vm.XAxes[0].Labels!);
    }
}
