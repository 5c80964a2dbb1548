/*
 * Drives the print screen: a set combo, a design combo, a per-page combo and a from/to range feed
 * a live one-page preview, a test print, a full print and a PDF export. Each action reads the
 * current choices afresh through CurrentSet, CurrentPreset and GetSelectedTickets, so no selection
 * state is cached between calls. LoadData fills both combos from storage, and RefreshAll reloads
 * them when the view is reused. Printing lays tickets onto a FixedDocument built by BuildDocument,
 * while the PDF path hands the same selection to PdfExportService.
 */
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Markup;
using System.Windows.Media;
using BingoApp.Models;
using BingoApp.Services;

namespace BingoApp.Views
{
    /// <summary>Druckansicht mit Live-Vorschau, Druck, Testdruck und PDF-Export.</summary>
    public partial class PrintView : UserControl
    {
        /// <summary>
        /// Write-only switch: setting true hides the header and removes the outer margin, while
        /// setting false leaves the layout as it is.
        /// </summary>
        public bool EmbeddedInHub
        {
            set
            {
                if (value)
                {
                    HeaderBar.Visibility = Visibility.Collapsed;
                    RootGrid.Margin = new Thickness(0);
                }
            }
        }

        /// <summary>
        /// Lädt Sets und Designs neu und aktualisiert Vorschau und Bereichsanzeige.
        /// </summary>
        public void RefreshAll()
        {
            // Reload first so that the preview and range text read the fresh combo contents.
            LoadData();
            RefreshPreview();
            UpdateRangeInfo();
        }

        public PrintView()
        {
            InitializeComponent();
            var s = AppState.Current;
            BackBtn.Content = "← " + s.T("Common.Back");
            TitleText.Text = s.T("Print.Title");
            L_SelectSet.Text = s.T("Print.SelectSet");
            L_SelectDesign.Text = s.T("Print.SelectDesign");
            L_PerPage.Text = s.T("Print.PerPage");
            L_Preview.Text = s.T("Print.Preview");
            PrintBtn.Content = s.T("Print.PrintNow");
            TestPrintBtn.Content = "🧪 " + s.T("Print.TestPrint");
            PdfBtn.Content = "📄 " + s.T("Pdf.Save");
            NoSetText.Text = s.T("Print.NoSet");
            // Index 2 selects 4 tickets per page as the start value.
            PerPageCombo.ItemsSource = new[] { 1, 2, 4, 6, 8, 9 };
            PerPageCombo.SelectedIndex = 2;
            L_Range.Text = s.T("Print.Range");
            L_RangeFrom.Text = s.T("Print.RangeFrom");
            L_RangeTo.Text = s.T("Print.RangeTo");
            // Runs after the labels are set, so the first preview is built with a filled set
            // combo.
            LoadData();
        }

        private void Range_Changed(object sender, RoutedEventArgs e)
        {
            RefreshPreview();
            UpdateRangeInfo();
        }

        /// <summary>Anzeige: Bereich „X bis Y" → wieviele Tickets.</summary>
        private void UpdateRangeInfo()
        {
            // Returns before the named element exists, which can happen when a handler fires
            // during InitializeComponent.
            if (RangeInfo == null) return;
            var set = CurrentSet;
            if (set == null) { RangeInfo.Text = ""; return; }
            var tickets = GetSelectedTickets(set);
            RangeInfo.Text = AppState.Current.T("Print.RangeInfo", tickets.Count);
        }

        /// <summary>Tickets nach der eingegebenen Von/Bis-Zahl (1-basiert, inklusive).</summary>
        private List<BingoTicket> GetSelectedTickets(
            LotSet set)
        {
            // Example: with 10 tickets, from "3" and to "20", to is clamped to 10 and tickets 3 to
            // 10 are returned. With from "12" and to "5", from drops to 5 and only ticket 5 is
            // returned. Empty or non-numeric boxes keep the full range.
            int total = set.Tickets.Count;
            int from = 1, to = total;
            if (int.TryParse(RangeFromBox?.Text?.Trim(), out var f) && f >= 1) from = f;
            if (int.TryParse(RangeToBox?.Text?.Trim(), out var t) && t >= 1) to = t;
            if (to > total) to = total;
            if (from > to) from = to;
            return set.Tickets.Skip(from - 1).Take(to - from + 1).ToList();
        }

        private void LoadData()
        {
            var s = AppState.Current;
            var sets = s.Storage.LoadAllLotSets();
            // Each set is wrapped so the combo shows its name and ticket count.
            SetCombo.ItemsSource = sets.Select(x => new SetItem { Set = x }).ToList();
            var presets = s.Storage.LoadAllPresets();
            DesignCombo.ItemsSource = presets;
            // With no sets, only the print button is disabled. The test print and PDF paths return
            // on a null CurrentSet. A later reload with sets undoes both.
            if (sets.Count == 0) { NoSetText.Visibility = Visibility.Visible; PrintBtn.IsEnabled = false; }
            else { SetCombo.SelectedIndex = 0; NoSetText.Visibility = Visibility.Collapsed; PrintBtn.IsEnabled = true; }
            // Restores the design last used for printing or PDF by its name, and falls back to the
            // first preset when that name is gone.
            int presetIdx = 0;
            var lastDesign = s.Settings.LastDesignPresetName;
            if (!string.IsNullOrEmpty(lastDesign))
            {
                var match = presets.FindIndex(p => p.Name == lastDesign);
                if (match >= 0) presetIdx = match;
            }
            if (presets.Count > 0) DesignCombo.SelectedIndex = presetIdx;
            RefreshPreview();
        }

        /// <summary>
        /// Null when no set is selected, and every action checks this before doing anything.
        /// </summary>
        private LotSet? CurrentSet => (SetCombo.SelectedItem as SetItem)?.Set;

        /// <summary>
        /// A default preset stands in when no design is selected, so callers never receive null.
        /// </summary>
        private DesignPreset CurrentPreset =>
            DesignCombo.SelectedItem as DesignPreset ?? new DesignPreset();

        private void Selection_Changed(object sender, SelectionChangedEventArgs e)
        {
            RefreshPreview();
            UpdateRangeInfo();
        }

        private void RefreshPreview()
        {
            // Same early return for a panel that has not been created yet.
            if (PreviewPanel == null) return;
            PreviewPanel.Children.Clear();
            var set = CurrentSet;
            if (set == null) return;
            // Works on a clone because columns and rows are overwritten below for the preview
            // grid.
            var preset = CurrentPreset.Clone();
            // Example: 6 per page maps to 2 columns by 3 rows, while 9 maps to a 3 × 3 grid.
            int perPage = (PerPageCombo.SelectedItem is int i) ? i : 4;
            (int cols, int rows) = perPage switch { 1 => (1, 1), 2 => (1, 2), 4 => (2, 2), 6 => (2, 3), 8 => (2, 4), 9 => (3, 3), _ => (2, (int)Math.Ceiling(perPage / 2.0)) };
            preset.ColumnsPerPage = cols; preset.RowsPerPage = rows;
            var tickets = GetSelectedTickets(set).Take(perPage).ToList();
            // When the typed range selects nothing, the preview shows the first tickets of the set
            // instead of staying empty.
            if (tickets.Count == 0)
                tickets = set.Tickets.Take(perPage).ToList();
            // The preview page is built at a fixed width of 460.
            var page = TicketVisualBuilder.BuildPagePreview(tickets, preset, 460);
            PreviewPanel.Children.Add(page);
        }

        /// <summary>Druckt eine Testseite mit den ersten Tickets des gewählten Bereichs.</summary>
        private void TestPrint_Click(object sender, RoutedEventArgs e)
        {
            var set = CurrentSet;
            if (set == null) return;
            // Unlike printing and PDF export, the test print does not store the design as last
            // used.
            var preset = CurrentPreset;
            int perPage = (PerPageCombo.SelectedItem is int i) ? i : 4;
            var dlg = new PrintDialog();
            if (dlg.ShowDialog() != true) return;
            var tickets = GetSelectedTickets(set).Take(perPage).ToList();
            // A cancelled dialog or an empty range ends here without printing.
            if (tickets.Count == 0) return;
            var testSet = new LotSet
            {
                Name = set.Name + " (Test)",
                CodeMode = set.CodeMode,
                Tickets = tickets
            };
            // The sizes 793 and 1122 are used only when the dialog reports no positive printable
            // area.
            double w = dlg.PrintableAreaWidth > 0 ? dlg.PrintableAreaWidth : 793;
            double h = dlg.PrintableAreaHeight > 0 ? dlg.PrintableAreaHeight : 1122;
            var document = BuildDocument(testSet, preset, perPage, w, h);
            dlg.PrintDocument(document.DocumentPaginator, "CyroMex – Testseite");
        }

        private void Print_Click(object sender, RoutedEventArgs e)
        {
            var set = CurrentSet;
            if (set == null) return;
            var preset = CurrentPreset;
            int perPage = (PerPageCombo.SelectedItem is int i) ? i : 4;
            var dlg = new PrintDialog();
            if (dlg.ShowDialog() != true) return;
            // zuletzt gewähltes Design für künftige Sessions merken
            AppState.Current.Settings.LastDesignPresetName = preset.Name;
            AppState.Current.SaveSettings();
            // Only the tickets of the typed range go into the printed set, under the original set
            // name.
            var selectedSet = new LotSet
            {
                Name = set.Name,
                CodeMode = set.CodeMode,
                Tickets = GetSelectedTickets(set)
            };
            double w = dlg.PrintableAreaWidth > 0 ? dlg.PrintableAreaWidth : 793;
            double h = dlg.PrintableAreaHeight > 0 ? dlg.PrintableAreaHeight : 1122;
            var document = BuildDocument(selectedSet, preset, perPage, w, h);
            dlg.PrintDocument(document.DocumentPaginator, "CyroMex – " + set.Name);
        }

        /// <summary>PDF-Export: ausgewählte Tickets als PDF-Datei speichern und öffnen.</summary>
        private void Pdf_Click(object sender, RoutedEventArgs e)
        {
            var set = CurrentSet;
            if (set == null) return;
            var preset = CurrentPreset;
            int perPage = (PerPageCombo.SelectedItem is int i) ? i : 4;
            var s = AppState.Current;
            // Resets the status line to neutral before a new attempt.
            PdfStatusText.Foreground = (Brush)FindResource("TextMuted");
            PdfStatusText.Text = "";
            var dlg = new Microsoft.Win32.SaveFileDialog
            {
                Filter = "PDF (*.pdf)|*.pdf",
                FileName = SanitizeFileName(set.Name) + ".pdf",
                DefaultExt = ".pdf",
                AddExtension = true
            };
            if (dlg.ShowDialog() != true) return;
            // The button stays disabled during the export and is re-enabled in finally, whatever
            // the outcome.
            PdfBtn.IsEnabled = false;
            try
            {
                // Saving the settings sits inside the try, so a failure there also shows the
                // failed status.
                AppState.Current.Settings.LastDesignPresetName = preset.Name;
                AppState.Current.SaveSettings();
                var selectedSet = new LotSet
                {
                    Name = set.Name,
                    CodeMode = set.CodeMode,
                    Tickets = GetSelectedTickets(set)
                };
                PdfExportService.Export(selectedSet, preset, perPage, dlg.FileName);
                PdfStatusText.Foreground = (Brush)FindResource("SuccessBrush");
                PdfStatusText.Text = s.T("Pdf.Saved");
                // Opening the saved file with the default program is a separate step, and any
                // error there is swallowed so the saved status remains.
                try
                {
                    System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo
                    {
                        FileName = dlg.FileName,
                        UseShellExecute = true
                    });
                }
                catch { }
            }
            catch
            {
                // Any export failure is reported only through this status text.
                PdfStatusText.Foreground = (Brush)FindResource("DangerBrush");
                PdfStatusText.Text = s.T("Pdf.Failed");
            }
            finally
            {
                PdfBtn.IsEnabled = true;
            }
        }

        internal static string SanitizeFileName(string name)
        {
            // Each invalid character becomes '_', so "A/B" turns into "A_B". A blank result
            // becomes "CyroMex".
            foreach (var c in System.IO.Path.GetInvalidFileNameChars())
                name = name.Replace(c, '_');
            // Example: "A/B" becomes "A_B", and a name left blank or only spaces becomes
            // "CyroMex".
            return string.IsNullOrWhiteSpace(name) ? "CyroMex" : name;
        }

        private FixedDocument BuildDocument(
            LotSet set,
            DesignPreset preset,
            int perPage,
            double pageW, double pageH)
        {
            // Every page uses a fixed margin of 28 on each side.
            var doc = new FixedDocument();
            double margin = 28;
            int colsUsed = perPage == 9 ? 3 : 2;
            // Two tickets side by side, or three at 9 per page (3 × 3, as in the preview). Example:
            // pageW 793 gives (793 − 56) / 2 = 368.5, and each ticket is built 16 narrower, at
            // 352.5.
            double ticketW = (pageW - margin * 2) / colsUsed;

            var tickets = set.Tickets;
            // Pages are cut in chunks of perPage. Example: 10 tickets at 4 per page give starts 0,
            // 4 and 8, so the pages hold 4, 4 and 2 tickets.
            for (int start = 0; start < tickets.Count; start += perPage)
            {
                var page = new FixedPage { Width = pageW, Height = pageH };
                // The wrap panel spans the width inside the margins, so tickets flow into rows of
                // colsUsed and the page height is not checked.
                var wrap = new WrapPanel { Width = pageW - margin * 2, Margin = new Thickness(margin) };
                foreach (var t in tickets.Skip(start).Take(perPage))
                {
                    // Each ticket is built 16 narrower than its column share.
                    var tv = TicketVisualBuilder.Build(t, preset, ticketW - 16);
                    wrap.Children.Add(tv);
                }
                FixedPage.SetLeft(wrap, 0);
                FixedPage.SetTop(wrap, 0);
                page.Children.Add(wrap);
                var pc = new PageContent();
                ((IAddChild)pc).AddChild(page);
                doc.Pages.Add(pc);
            }
            return doc;
        }

        /// <summary>
        /// Returns to the main menu with a new menu view.
        /// </summary>
        private void Back_Click(object sender, RoutedEventArgs e) => MainWindow.Go(new MainMenuView());

        /// <summary>
        /// Wraps a LotSet for the set combo, and ToString supplies the text the combo shows.
        /// </summary>
        private class SetItem
        {
            public LotSet Set { get; init; } = null!;
            public string Display => $"{Set.Name}  ({Set.Count})";
            public override string ToString() => Display;
        }
    }
}
