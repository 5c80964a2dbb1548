/*
 * Shows the stored win history as summary cards, a per-round bar chart, a top-ten list of drawn
 * numbers and a table of up to 30 records, and lets the user export every record to CSV or clear
 * the history. The constructor sets the localized captions and then calls Load, which reads the
 * records into _records once. All Build methods and the export work from that list rather than
 * from storage. Load runs again after a clear, which switches the view to its empty state.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Microsoft.Win32;
using BingoApp.Models;

namespace BingoApp.Views;

public partial class HistoryView : UserControl
{
    /// <summary>
    /// Records from the latest Load, shared by every Build method and by Export_Click.
    /// </summary>
    private List<GameRecord> _records = new();

    public HistoryView()
    {
        InitializeComponent();

        var app = AppState.Current;
        BackBtn.Content = "← " + app.T("Common.Back");
        TitleText.Text = app.T("History.Title");
        ExportBtn.Content = "⬇ " + app.T("History.Export");
        ClearBtn.Content = app.T("History.Clear");
        EmptyText.Text = app.T("History.Empty");
        ByRoundTitle.Text = app.T("History.ByRound");
        HotNumbersTitle.Text = app.T("History.HotNumbers");
        HotNumbersEmpty.Text = app.T("History.HotNumbersEmpty");
        RecentTitle.Text = app.T("History.RecentWins");
        ColTime.Text = app.T("History.ColTime");
        ColRound.Text = app.T("History.ColRound");
        ColNumbers.Text = app.T("History.ColNumbers");
        ColTicket.Text = app.T("History.ColTicket");
        ColSet.Text = app.T("History.ColSet");
        Load();
    }

    private void Load()
    {
        var app = AppState.Current;
        _records = app.Storage.LoadHistory();
        bool hasData = _records.Count > 0;
        EmptyText.Visibility = hasData ? Visibility.Collapsed : Visibility.Visible;
        ContentScroll.Visibility = hasData ? Visibility.Visible : Visibility.Collapsed;
        ExportBtn.IsEnabled = hasData;
        ClearBtn.IsEnabled = hasData;
        // The early return is required because BuildStats calls Average and Min, and both throw
        // InvalidOperationException on an empty sequence.
        if (!hasData) return;

        // Each Build method clears its own container first, so calling Load again does not
        // duplicate cards or rows.
        BuildStats();
        BuildByRound();
        BuildRecent();
    }

    private void BuildStats()
    {
        var app = AppState.Current;
        StatsGrid.Children.Clear();
        int total = _records.Count;
        // The average is shown with one decimal in invariant culture (for example 40.333 becomes
        // "40.3"), and the smallest NumbersDrawn is shown as the fastest win.
        double avg = _records.Average(r => r.NumbersDrawn);
        int min = _records.Min(r => r.NumbersDrawn);

        StatsGrid.Children.Add(StatCard(app.T("History.TotalWins"), total.ToString()));
        StatsGrid.Children.Add(StatCard(app.T("History.AvgNumbers"), avg.ToString("0.0", CultureInfo.InvariantCulture)));
        StatsGrid.Children.Add(StatCard(app.T("History.FastestWin"), min.ToString()));
    }

    /// <summary>
    /// Builds one card with the value in large gold text above its label; FindResource throws if a
    /// named brush is missing from the resource scope.
    /// </summary>
    private Border StatCard(string label, string value)
    {
        var stack = new StackPanel { Margin = new Thickness(0) };
        stack.Children.Add(new TextBlock
        {
            Text = value,
            Foreground = (Brush)FindResource("Gold"),
            FontSize = 34,
            FontWeight = FontWeights.Bold
        });
        stack.Children.Add(new TextBlock
        {
            Text = label,
            Foreground = (Brush)FindResource("TextMuted"),
            FontSize = 13,
            TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(0, 4, 0, 0)
        });
        return new Border
        {
            Background = (Brush)FindResource("BgPanel"),
            CornerRadius = new CornerRadius(16),
            Padding = new Thickness(22),
            Margin = new Thickness(6),
            Child = stack
        };
    }

    private void BuildByRound()
    {
        var app = AppState.Current;
        ByRoundPanel.Children.Clear();
        // Max(1, …) prevents division by zero. Each bar is that round's share of all records, so
        // records whose Round is outside 1–3 still count in the total; e.g. 8 records with 2 in
        // round 2 gives frac 0.25.
        int total = Math.Max(1, _records.Count);
        for (int round = 1; round <= 3; round++)
        {
            int count = _records.Count(r => r.Round == round);
            double frac = (double)count / total;

            var row = new Grid { Margin = new Thickness(0, 5, 0, 5) };
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(160) });
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(50) });

            var label = new TextBlock
            {
                Text = app.T("History.Round", round),
                Foreground = (Brush)FindResource("TextBrush"),
                FontSize = 14,
                VerticalAlignment = VerticalAlignment.Center
            };
            Grid.SetColumn(label, 0);
            row.Children.Add(label);

            var track = new Border
            {
                Background = (Brush)FindResource("BgPanel2"),
                CornerRadius = new CornerRadius(7),
                Height = 14,
                HorizontalAlignment = HorizontalAlignment.Stretch
            };
            var fill = new Border
            {
                Background = (Brush)FindResource("GoldGradient"),
                CornerRadius = new CornerRadius(7),
                Height = 14,
                HorizontalAlignment = HorizontalAlignment.Left,
                Width = 0,
                Tag = frac
            };
            track.Child = fill;
            // The fill starts at width 0 because the track has no ActualWidth until layout; Loaded
            // sets the first width and SizeChanged keeps it proportional when the track resizes.
            track.Loaded += (_, _) => fill.Width = Math.Max(0, track.ActualWidth * frac);
            track.SizeChanged += (_, _) => fill.Width = Math.Max(0, track.ActualWidth * frac);
            Grid.SetColumn(track, 1);
            row.Children.Add(track);

            var countLbl = new TextBlock
            {
                Text = count.ToString(),
                Foreground = (Brush)FindResource("TextBrush"),
                FontSize = 14,
                FontWeight = FontWeights.SemiBold,
                HorizontalAlignment = HorizontalAlignment.Right,
                VerticalAlignment = VerticalAlignment.Center
            };
            Grid.SetColumn(countLbl, 2);
            row.Children.Add(countLbl);

            ByRoundPanel.Children.Add(row);
        }
        // Hot numbers are rebuilt only through this call, so they refresh whenever the round bars
        // do.
        BuildHotNumbers();
    }

    private void BuildHotNumbers()
    {
        HotNumbersPanel.Children.Clear();
        // Counts how often each number appears across all records' DrawnNumbers; GetValueOrDefault
        // supplies 0 on a number's first occurrence.
        var counts = new Dictionary<int, int>();
        foreach (var r in _records)
            foreach (var n in r.DrawnNumbers)
                counts[n] = counts.GetValueOrDefault(n) + 1;
        // This case can happen even when records exist, if none of them holds any drawn numbers.
        if (counts.Count == 0)
        {
            HotNumbersEmpty.Visibility = Visibility.Visible;
            return;
        }
        HotNumbersEmpty.Visibility = Visibility.Collapsed;

        // OrderByDescending is stable, so numbers with equal counts keep the dictionary's
        // enumeration order when the top ten are cut.
        var top = counts.OrderByDescending(kv => kv.Value).Take(10).ToList();
        // The first entry has the highest count, so every t below falls in (0, 1].
        int max = top[0].Value;
        foreach (var (num, count) in top.Select(kv => (kv.Key, kv.Value)))
        {
            double t = (double)count / max;
            // Alpha is 80 + t·175, which ranges from 80 to 255 and cannot overflow the byte; a
            // number drawn half as often as the top one gets 80 + 87 = 167.
            var bg = new SolidColorBrush(
                Color.FromArgb((byte)(80 + (int)(t * 175)), 240, 168, 75));
            var pill = new Border
            {
                Background = bg,
                CornerRadius = new CornerRadius(10),
                Padding = new Thickness(12, 8, 12, 8),
                Margin = new Thickness(0, 0, 8, 8),
                MinWidth = 70
            };
            var stack = new StackPanel();
            stack.Children.Add(new TextBlock
            {
                Text = num.ToString(),
                FontSize = 20,
                FontWeight = FontWeights.Bold,
                Foreground = (Brush)FindResource("BgDeep"),
                HorizontalAlignment = HorizontalAlignment.Center
            });
            stack.Children.Add(new TextBlock
            {
                Text = "×" + count,
                FontSize = 11,
                Foreground = (Brush)FindResource("BgDeep"),
                Opacity = 0.7,
                HorizontalAlignment = HorizontalAlignment.Center
            });
            pill.Child = stack;
            HotNumbersPanel.Children.Add(pill);
        }
    }

    private void BuildRecent()
    {
        // Takes the first 30 records in the order LoadHistory returned them, with times converted
        // to local day.month.year form and a dash shown for an empty ticket or set.
        var rows = _records.Take(30).Select(r => new
        {
            Time = r.WonUtc.ToLocalTime().ToString("dd.MM.yyyy HH:mm"),
            Round = r.Round.ToString(),
            Numbers = r.NumbersDrawn.ToString(),
            Ticket = string.IsNullOrEmpty(r.WinningTicketNumber) ? "—" : r.WinningTicketNumber,
            Set = string.IsNullOrEmpty(r.LotSetName) ? "—" : r.LotSetName
        }).ToList();

        RecentList.Items.Clear();
        // The brush is looked up once and captured by AddCell for every cell.
        var textBrush = (Brush)FindResource("TextBrush");
        foreach (var r in rows)
        {
            var g = new Grid { Margin = new Thickness(0, 4, 0, 4) };
            // Star weights 2:1:1:1.5:2 give the time, round, numbers, ticket and set columns.
            g.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(2, GridUnitType.Star) });
            g.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            g.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            g.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1.5, GridUnitType.Star) });
            g.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(2, GridUnitType.Star) });

            // The local function captures the current row's grid g, so each call adds its cell to
            // that row only.
            void AddCell(int col, string text, bool bold = false)
            {
                var tb = new TextBlock
                {
                    Text = text,
                    Foreground = textBrush,
                    FontSize = 13,
                    FontWeight = bold ? FontWeights.SemiBold : FontWeights.Normal,
                    TextTrimming = TextTrimming.CharacterEllipsis
                };
                Grid.SetColumn(tb, col);
                g.Children.Add(tb);
            }
            AddCell(0, r.Time);
            AddCell(1, r.Round);
            AddCell(2, r.Numbers);
            AddCell(3, r.Ticket, bold: true);
            AddCell(4, r.Set);
            RecentList.Items.Add(g);
        }
    }

    private void Export_Click(object sender, RoutedEventArgs e)
    {
        var app = AppState.Current;
        var save = new SaveFileDialog
        {
            Filter = "CSV (*.csv)|*.csv",
            FileName = "CyroMex_History.csv",
            DefaultExt = ".csv"
        };
        // ShowDialog returns a nullable bool, so a cancelled or closed dialog stops here before
        // any text is built.
        if (save.ShowDialog() != true) return;

        var sb = new StringBuilder();
        // Semicolon-separated; the seven header names match the order of the values written for
        // each record.
        sb.AppendLine("Time;Round;NumbersDrawn;TicketNumber;LotCode;LotSet;WithLotCode");
        foreach (var r in _records)
        {
            // Text fields go through Csv so that quotes and semicolons inside them stay in one
            // column; Round and NumbersDrawn are written unquoted and WithLotCode as 1 or 0.
            sb.AppendLine(string.Join(";",
                Csv(r.WonUtc.ToLocalTime().ToString("yyyy-MM-dd HH:mm:ss")),
                r.Round,
                r.NumbersDrawn,
                Csv(r.WinningTicketNumber),
                Csv(r.WinningLotCode),
                Csv(r.LotSetName),
                r.WithLotCode ? "1" : "0"));
        }
        try
        {
            // UTF8Encoding(true) writes a byte-order mark, so readers that check for one detect
            // UTF-8 in non-ASCII set names.
            File.WriteAllText(save.FileName, sb.ToString(), new UTF8Encoding(true));
            StatusText.Foreground = (Brush)FindResource("SuccessBrush");
            StatusText.Text = app.T("History.Exported");
        }
        catch
        {
            // Any write error, such as a locked file or denied access, becomes a status message
            // instead of escaping the click handler.
            StatusText.Foreground = (Brush)FindResource("DangerBrush");
            StatusText.Text = app.T("Pdf.Failed");
        }
    }

    /// <summary>
    /// Wraps the value in quotes and doubles inner quotes; null becomes an empty quoted field. For
    /// example, the text He said "hi" is written as "He said ""hi""".
    /// </summary>
    internal static string Csv(string? v) => "\"" + (v ?? "").Replace("\"", "\"\"") + "\"";

    private void Clear_Click(object sender, RoutedEventArgs e)
    {
        var app = AppState.Current;
        var r = MessageBox.Show(app.T("History.ClearConfirm"), app.T("History.Clear"),
            MessageBoxButton.YesNo, MessageBoxImage.Question);
        // Any answer other than Yes leaves the history untouched.
        if (r != MessageBoxResult.Yes) return;
        app.Storage.ClearHistory();
        // Reloading after the clear switches the view to its empty state, and the status line is
        // reset so an earlier export message does not linger.
        Load(); StatusText.Text = "";
    }

    /// <summary>
    /// Leaves the view by navigating to a new main menu view.
    /// </summary>
    private void Back_Click(object sender, RoutedEventArgs e) => MainWindow.Go(new MainMenuView());
}
