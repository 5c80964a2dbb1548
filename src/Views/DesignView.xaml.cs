/*
 * Code-behind for the ticket design editor. Its controls edit a DesignPreset, and sample tickets
 * give a live preview. Nearly every edit goes to RefreshPreview, which rebuilds a preset from all
 * fields with BuildFromFields, stores it in _current and shows a single card, a page or the
 * free-layout canvas. The element list is handed from one preset to the next, so canvas edits
 * survive each rebuild. Presets are loaded, saved, deleted, imported and exported through AppState
 * storage and DesignTransfer, and a test PDF uses the sample tickets. The _loading flag stops
 * preview refreshes and write-backs while code is filling the fields.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Microsoft.Win32;
using BingoApp.Models;
using BingoApp.Services;

namespace BingoApp.Views;

public partial class DesignView : UserControl
{
    /// <summary>
    /// Set while code fills fields (LoadIntoFields, OnElementSelected, the ElementMoved handler),
    /// so that change handlers that check it return early instead of refreshing or writing
    /// half-loaded values back.
    /// </summary>
    private bool _loading;

    /// <summary>In die Vorlagen-Zentrale eingebettet: eigene Kopfzeile weg.</summary>
    public bool EmbeddedInHub
    {
        // Write-only. Passing false changes nothing, so the header bar cannot be shown again once
        // it has been collapsed.
        set
        {
            if (value)
            {
                HeaderBar.Visibility = Visibility.Collapsed;
                RootGrid.Margin = new Thickness(0);
            }
        }
    }

    /// <summary>Vorlagenliste neu laden (vom Hub nach Rückkehr).</summary>
    public void ReloadPresets() => LoadPresets();

    /// <summary>Mehrere Beispieltafeln für die Seitenvorschau; die erste für die Einzelvorschau.</summary>
    private readonly List<BingoTicket> _sampleTickets = new();
    /// <summary>
    /// The single-card and free-layout previews always use the first of the sample tickets built in
    /// the constructor, so the list must not be empty.
    /// </summary>
    private BingoTicket _sampleTicket => _sampleTickets[0];
    /// <summary>
    /// Image path for the preset-level header or footer image. It is copied into the preset by
    /// BuildFromFields and shown as a bare file name by UpdateImagePathText.
    /// </summary>
    private string? _imagePath;

    /// <summary>Freies Layout: verschiebbare Elemente + Eigenschaften.</summary>
    private readonly FreeDesignCanvas _freeCanvas = new();
    /// <summary>
    /// Element currently selected on the free canvas. The element property handlers change this
    /// object in place, and because it sits in _current.Elements those changes reach the next
    /// preview.
    /// </summary>
    private DesignElement? _selectedElement;

    /// <summary>
    /// Latest preset built from the fields. RefreshPreview replaces it on every refresh, and its
    /// Elements list is the one that canvas and element edits change.
    /// </summary>
    private DesignPreset _current = new();

    public DesignView()
    {
        // Named controls exist only after InitializeComponent, so every label assignment below
        // must come after it.
        InitializeComponent();
        var t = AppState.Current;
        BackBtn.Content = "← " + t.T("Common.Back");
        TitleText.Text = t.T("Design.Title");
        L_LoadPreset.Text = t.T("Design.LoadPreset");
        L_HeaderTitle.Text = t.T("Design.HeaderTitle");
        L_Subtitle.Text = t.T("Design.Subtitle");
        L_Footer.Text = t.T("Design.Footer");
        SecTexts.Header = t.T("Design.SecTexts");
        SecColors.Header = t.T("Design.Colors");
        SecLayout.Header = t.T("Design.Layout");
        SecImage.Header = t.T("Design.Image");
        L_HeaderBg.Text = t.T("Design.HeaderBg");
        L_HeaderText.Text = t.T("Design.HeaderText");
        L_CardBg.Text = t.T("Design.CardBg");
        L_CellBg.Text = t.T("Design.CellBg");
        L_CellBorder.Text = t.T("Design.CellBorder");
        L_NumberText.Text = t.T("Design.NumberText");
        L_Accent.Text = t.T("Design.Accent");
        L_NumberSize.Text = t.T("Design.NumberSize");
        L_PresetName.Text = t.T("Design.PresetName");
        L_PreviewTitle.Text = t.T("Print.Preview");
        ShowTicketNumberChk.Content = t.T("Design.ShowTicketNumber");
        ShowLotCodeChk.Content = t.T("Design.ShowLotCode");
        SaveBtn.Content = t.T("Design.SaveAsNew");
        UpdateBtn.Content = t.T("Design.UpdatePreset");
        DeletePresetBtn.Content = "🗑 " + t.T("Design.DeletePreset");
        ExportDesignBtn.Content = "⬆ " + t.T("Design.Export");
        ImportDesignBtn.Content = "⬇ " + t.T("Design.Import");
        TestPdfBtn.Content = "📄 " + t.T("Design.TestPdf");
        ElPickImageBtn.Content = "🖼 " + t.T("Design.PickImage");
        L_Columns.Text = t.T("Design.Columns");
        L_Rows.Text = t.T("Design.Rows");
        ShowCutLinesChk.Content = t.T("Design.CutLines");
        ConnectedChk.Content = t.T("Design.Connected");
        L_CardHeight.Text = t.T("Design.CardHeight");
        L_CardWidth.Text = t.T("Design.CardWidth");
        L_CardAspect.Text = t.T("Design.CardAspect");
        ShowImageChk.Content = t.T("Design.ShowImage");
        PickImageBtn.Content = "🖼 " + t.T("Design.PickImage");
        ClearImageBtn.Content = t.T("Design.ClearImage");
        L_ImagePos.Text = t.T("Design.ImagePosition");
        L_ImageHeight.Text = t.T("Design.ImageHeight");
        // LoadIntoFields clamps the stored counts to these ranges, so the values it selects are
        // always in the lists.
        ColumnsCombo.ItemsSource = new[] { 1, 2, 3 };
        RowsCombo.ItemsSource = new[] { 1, 2, 3, 4, 5 };
        // BuildFromFields and LoadIntoFields go by index (0 = header, 1 = footer) and not by Key,
        // so this order must stay as it is.
        ImagePosCombo.ItemsSource = new[]
        {
            new ImgPos { Key = "header", Label = t.T("Design.PosHeader") },
            new ImgPos { Key = "footer", Label = t.T("Design.PosFooter") }
        };
        ImagePosCombo.DisplayMemberPath = "Label";

        // Fifteen sample tickets fill the page preview and the test PDF. They get numbers 0001 to
        // 0015, lot codes that differ only in the two-digit counter, and the series name "Demo".
        var gen = new TicketGenerator(42);
        for (int i = 0; i < 15; i++)
        {
            var bt = gen.GenerateTicket();
            bt.TicketNumber = (i + 1).ToString("0000");
            bt.LotCode = "AB" + i.ToString("00") + "-9XQM-3PLT";
            bt.SeriesName = "Demo";
            _sampleTickets.Add(bt);
        }
        L_PreviewTitle.Text = t.T("Print.Preview");
        PreviewSingleRadio.Content = t.T("Design.PreviewSingle");
        PreviewPageRadio.Content = t.T("Design.PreviewPage");

        MoreColorsExpander.Header = t.T("Design.MoreColors");
        L_SubtitleColor.Text = t.T("Design.SubtitleColor");
        L_TicketNumColor.Text = t.T("Design.TicketNumColor");
        L_SeriesColor.Text = t.T("Design.SeriesColor");
        L_FooterColor.Text = t.T("Design.FooterColor");
        L_LotCodeColor.Text = t.T("Design.LotCodeColor");
        L_EmptyCellColor.Text = t.T("Design.EmptyCellColor");
        L_CutLineColor.Text = t.T("Design.CutLineColor");
        L_TitleSize.Text = t.T("Design.TitleSize");
        FreeLayoutChk.Content = t.T("Design.FreeLayout");
        FreeHint.Text = t.T("Design.EditorHint");
        FreeLayoutChk.IsChecked = true;
        L_AddElement.Text = t.T("Design.AddElement");
        AddElementBtn.Content = "+ " + t.T("Design.Add");
        L_SelectedElement.Text = t.T("Design.SelectedElement");
        L_ExactPos.Text = t.T("Design.ExactPos");
        L_ElRotation.Text = t.T("Design.Rotation");
        ElMirrorBtn.Content = "↔ " + t.T("Design.Mirror");
        TextsHint.Text = t.T("Design.TextsHint");
        L_ElSize.Text = t.T("Design.NumberSize");
        L_ElColor.Text = t.T("Design.NumberText");
        ElBoldChk.Content = t.T("Design.Bold");
        // Reuses the clear-history label as a delete label by removing the history word from it,
        // in German or English.
        ElDeleteBtn.Content = "🗑 " + t.T("History.Clear").Replace("Verlauf ", "").Replace("history","");
        AddElementCombo.ItemsSource = new[]
        {
            new ElemOption { Type = DesignElementType.CustomText, Label = t.T("Design.El.CustomText") },
            new ElemOption { Type = DesignElementType.Title, Label = t.T("Design.El.Title") },
            new ElemOption { Type = DesignElementType.Subtitle, Label = t.T("Design.El.Subtitle") },
            new ElemOption { Type = DesignElementType.TicketNumber, Label = t.T("Design.El.TicketNumber") },
            new ElemOption { Type = DesignElementType.LotCode, Label = t.T("Design.El.LotCode") },
            new ElemOption { Type = DesignElementType.Footer, Label = t.T("Design.El.Footer") },
            new ElemOption { Type = DesignElementType.Image, Label = t.T("Design.El.Image") },
            new ElemOption { Type = DesignElementType.Line, Label = t.T("Design.El.Line") },
            new ElemOption { Type = DesignElementType.Rectangle, Label = t.T("Design.El.Rectangle") }
        };
        AddElementCombo.SelectedIndex = 0;
        ElAlignCombo.ItemsSource = new[] { "left", "center", "right" };
        ElAlignCombo.SelectedIndex = 0;

        _freeCanvas.SelectionChanged += OnElementSelected;
        // The canvas moved or resized the selected element, so its position, width and font size
        // are copied back into the boxes as percentages. For example, X = 0.25 is shown as "25".
        // _loading keeps the handlers that check it from parsing these rounded values back.
        _freeCanvas.ElementMoved += () =>
        {
            if (_selectedElement is null) return;
            _loading = true;
            ElXBox.Text = (_selectedElement.X * 100).ToString("0");
            ElYBox.Text = (_selectedElement.Y * 100).ToString("0");
            ElWBox.Text = (_selectedElement.W * 100).ToString("0");
            ElSizeBox.Text = _selectedElement.FontSize.ToString("0");
            _loading = false;
        };
        AttachColorPickers();
        // Loading the preset list selects the first entry, and that selection is how the fields
        // get filled for the first time.
        LoadPresets();
    }

    /// <summary>Jedes Farbfeld bekommt daneben einen Farbwähler-Knopf.</summary>
    private void AttachColorPickers()
    {
        // Any box not placed directly inside a Panel is skipped and gets no picker.
        TextBox[] boxes =
        {
            HeaderBgBox, HeaderTextBox, CardBgBox, CellBgBox, CellBorderBox, NumberTextBox,
            AccentBox, SubtitleColorBox, TicketNumColorBox, SeriesColorBox, FooterColorBox,
            LotCodeColorBox, EmptyCellColorBox, CutLineColorBox, ElColorBox
        };
        foreach (var b in boxes)
        {
            if (b.Parent is not Panel parent) continue;
            // The box is swapped for a DockPanel at the same child index, so the layout order
            // stays the same. The picker is added first and docked right, and the box, added last,
            // fills the remaining width.
            int idx = parent.Children.IndexOf(b);
            parent.Children.Remove(b);
            var row = new DockPanel();
            var pick = new ColorPickerButton(b) { Margin = new Thickness(6, 0, 0, 0) };
            DockPanel.SetDock(pick, Dock.Right);
            row.Children.Add(pick);
            row.Children.Add(b);
            parent.Children.Insert(idx, row);
        }
    }

    private void PreviewMode_Changed(object sender, RoutedEventArgs e) => RefreshPreview();

    private void LoadPresets()
    {
        var list = AppState.Current.Storage.LoadAllPresets();
        PresetCombo.ItemsSource = list;
        // Selecting index 0 raises a selection change, and Preset_Changed then loads that preset
        // into the fields.
        PresetCombo.SelectedIndex = 0;
    }

    private void Preset_Changed(object sender, SelectionChangedEventArgs e)
    {
        // A clone is loaded so that edits, which change _current and its element list in place, do
        // not alter the object held in the preset list.
        if (PresetCombo.SelectedItem is DesignPreset p)
            LoadIntoFields(p.Clone());
    }

    /// <summary>
    /// Fills every control from the preset under the _loading guard, makes the preset the current
    /// one and refreshes the preview once at the end.
    /// </summary>
    private void LoadIntoFields(DesignPreset p)
    {
        _loading = true;
        TitleBox.Text = p.Title;
        SubtitleBox.Text = p.Subtitle;
        FooterBox.Text = p.FooterText;
        HeaderBgBox.Text = p.HeaderBackground;
        HeaderTextBox.Text = p.HeaderText;
        CardBgBox.Text = p.CardBackground;
        CellBgBox.Text = p.CellBackground;
        CellBorderBox.Text = p.CellBorder;
        NumberTextBox.Text = p.NumberText;
        AccentBox.Text = p.AccentColor;
        NumberSizeBox.Text = p.NumberFontSize.ToString("0");
        ShowTicketNumberChk.IsChecked = p.ShowTicketNumber;
        ShowLotCodeChk.IsChecked = p.ShowLotCode;
        SubtitleColorBox.Text = p.SubtitleColor;
        TicketNumColorBox.Text = p.TicketNumberColor;
        SeriesColorBox.Text = p.SeriesColor;
        FooterColorBox.Text = p.FooterColor;
        LotCodeColorBox.Text = p.LotCodeColor;
        EmptyCellColorBox.Text = p.EmptyCellBackground;
        CutLineColorBox.Text = p.CutLineColor;
        TitleSizeBox.Text = p.TitleFontSize.ToString("0");
        ColumnsCombo.SelectedItem = Math.Clamp(p.ColumnsPerPage, 1, 3);
        RowsCombo.SelectedItem = Math.Clamp(p.RowsPerPage, 1, 5);
        ShowCutLinesChk.IsChecked = p.ShowCutLines;
        ConnectedChk.IsChecked = p.ConnectedSheet;
        // Stored values below the slider floors fall back to defaults. A height scale of 0.4
        // becomes 1.0, an aspect of 0.5 becomes 1.70 and an aspect of 3.0 is capped at 2.5.
        CardHeightSlider.Value = p.CardHeightScale < 0.6 ? 1.0 : p.CardHeightScale;
        CardWidthSlider.Value = p.CardWidthScale < 0.5 ? 1.0 : p.CardWidthScale;
        CardAspectSlider.Value = p.CardAspect < 0.8 ? 1.70 : Math.Min(p.CardAspect, 2.5);
        _imagePath = p.ImagePath;
        ShowImageChk.IsChecked = p.ShowImage;
        ImagePosCombo.SelectedIndex = p.ImagePosition == "footer" ? 1 : 0;
        ImageHeightBox.Text = p.ImageHeight.ToString("0");
        UpdateImagePathText();

        // The loaded preset is always switched to free layout, and the element selection is
        // cleared because the old element belongs to another list.
        _current = p;
        _current.FreeLayout = true;
        FreeLayoutChk.IsChecked = true;
        FreePanel.Visibility = Visibility.Visible;
        ElementProps.Visibility = Visibility.Collapsed;
        _selectedElement = null;
        // DefaultElements reads its colours from _current, so it must run after _current has been
        // set to the loaded preset.
        if (_current.Elements.Count == 0)
            _current.Elements = DefaultElements();

        // Built-in names lose the star and get " (eigen)" added, so saving from the name box does
        // not reuse the built-in name unchanged.
        PresetNameBox.Text = BuiltInDesigns.IsBuiltIn(p.Name) ? p.Name.TrimStart('★', ' ') + " (eigen)" : p.Name;
        _loading = false;
        RefreshPreview();
    }

    private void UpdateImagePathText()
    {
        // Shows a dash when no image is set, otherwise only the file name without the folder.
        ImagePathText.Text = string.IsNullOrWhiteSpace(_imagePath)
            ? "—" : System.IO.Path.GetFileName(_imagePath);
    }

    /// <summary>
    /// Reads every control into a new preset. Text that does not parse becomes 0 and then takes the
    /// default: an empty number size gives 22, "5" also gives 22, and "30" stays 30.
    /// </summary>
    private DesignPreset BuildFromFields()
    {
        double.TryParse(NumberSizeBox.Text.Trim(), out var numSize);
        if (numSize < 8) numSize = 22;
        double.TryParse(ImageHeightBox.Text.Trim(), out var imgH);
        if (imgH < 10) imgH = 40;
        double.TryParse(TitleSizeBox.Text.Trim(), out var titleSize);
        if (titleSize < 8) titleSize = 20;
        var p = new DesignPreset
        {
            Name = string.IsNullOrWhiteSpace(PresetNameBox.Text) ? "Standard" : PresetNameBox.Text.Trim(),
            Title = TitleBox.Text,
            Subtitle = SubtitleBox.Text,
            FooterText = FooterBox.Text,
            HeaderBackground = HeaderBgBox.Text.Trim(),
            HeaderText = HeaderTextBox.Text.Trim(),
            CardBackground = CardBgBox.Text.Trim(),
            CellBackground = CellBgBox.Text.Trim(),
            CellBorder = CellBorderBox.Text.Trim(),
            NumberText = NumberTextBox.Text.Trim(),
            AccentColor = AccentBox.Text.Trim(),
            NumberFontSize = numSize,
            TitleFontSize = titleSize,
            SubtitleColor = TextOrFallback(SubtitleColorBox, "#FFFFFF"),
            TicketNumberColor = TextOrFallback(TicketNumColorBox, "#11203B"),
            SeriesColor = TextOrFallback(SeriesColorBox, "#777777"),
            FooterColor = TextOrFallback(FooterColorBox, "#777777"),
            LotCodeColor = TextOrFallback(LotCodeColorBox, "#E0B100"),
            EmptyCellBackground = TextOrFallback(EmptyCellColorBox, "#FFFFFF"),
            CutLineColor = TextOrFallback(CutLineColorBox, "#B0B0B0"),
        };
        // A null IsChecked counts as false. The series name is always switched on here, whatever
        // the loaded preset held.
        p.ShowTicketNumber = ShowTicketNumberChk.IsChecked == true;
        p.ShowLotCode = ShowLotCodeChk.IsChecked == true;
        p.ShowSeriesName = true;
        // The defaults of 2 columns and 4 rows apply only when nothing is selected in the combo.
        p.ColumnsPerPage = ColumnsCombo.SelectedItem is int c ? c : 2;
        p.RowsPerPage = RowsCombo.SelectedItem is int r ? r : 4;
        p.ShowCutLines = ShowCutLinesChk.IsChecked == true;
        p.ConnectedSheet = ConnectedChk.IsChecked == true;
        // The sliders are checked for null because change events can fire during
        // InitializeComponent, before all named controls have been assigned.
        p.CardHeightScale = CardHeightSlider?.Value ?? 1.0;
        p.CardWidthScale = CardWidthSlider?.Value ?? 1.0;
        p.ShowImage = ShowImageChk.IsChecked == true;
        p.ImagePath = _imagePath;
        // Any index other than 1, including none selected (-1), is stored as "header".
        p.ImagePosition = ImagePosCombo.SelectedIndex == 1 ? "footer" : "header";
        p.ImageHeight = imgH;
        p.FreeLayout = FreeLayoutChk.IsChecked == true;
        // Default aspect 1.30 applies only when the slider is null. LoadIntoFields falls back to
        // 1.70 instead.
        p.CardAspect = CardAspectSlider?.Value ?? 1.30;
        // Aktuellen Elementsatz übernehmen.
        p.Elements = _current?.Elements ?? new List<DesignElement>();
        // p.Elements is the same list object as in _current, not a copy, so element edits carry
        // over from preset to preset.
        return p;
    }

    private void PickImage_Click(object sender, RoutedEventArgs e)
    {
        var dlg = new OpenFileDialog { Filter = "Bilder (*.png;*.jpg;*.jpeg)|*.png;*.jpg;*.jpeg" };
        if (dlg.ShowDialog() != true) return;
        // Picking an image also switches image display on, so the choice shows up in the preview
        // straight away.
        _imagePath = dlg.FileName;
        ShowImageChk.IsChecked = true;
        UpdateImagePathText();
        RefreshPreview();
    }

    private void ClearImage_Click(object sender, RoutedEventArgs e)
    {
        // Clearing also unchecks image display so that the preset does not ask for a missing
        // image.
        _imagePath = null;
        ShowImageChk.IsChecked = false;
        UpdateImagePathText();
        RefreshPreview();
    }

    private void Field_Changed(object sender, RoutedEventArgs e)
    {
        // Ignores changes caused by code filling the fields.
        if (_loading) return;
        RefreshPreview();
    }

    // ---------- Vorschau ----------

    private void RefreshPreview()
    {
        // PreviewHost can be null while the view is still being built, and no preview is possible
        // then.
        if (PreviewHost is null) return;
        var p = BuildFromFields();
        _current = p;
        // The page mode takes priority over free layout. The page preview is drawn with all sample
        // tickets at width 480.
        if (PreviewPageRadio?.IsChecked == true)
        {
            PreviewHost.Content = TicketVisualBuilder.BuildPagePreview(_sampleTickets, p, 480);
        }
        else if (p.FreeLayout)
        {
            const double panelW = 300;
            // Card width scale is limited to 0.5–2.0 of a 300-unit panel. A scale of 1.2 gives
            // 360, and a scale of 3.0 is capped at 600.
            double usableW = panelW * Math.Clamp(p.CardWidthScale, 0.5, 2.0);
            _freeCanvas.Render(p, _sampleTicket, usableW);
            // The same canvas instance is reused across refreshes, so its SelectionChanged and
            // ElementMoved subscriptions stay in place.
            PreviewHost.Content = _freeCanvas;
        }
        else
        {
            PreviewHost.Content = TicketVisualBuilder.Build(_sampleTicket, p, 340);
        }
    }

    private void Slider_Changed(object sender, RoutedPropertyChangedEventArgs<double> e)
    {
        // The info labels are updated even while loading, so they match the slider values that
        // LoadIntoFields sets.
        if (CardHeightInfo != null)
            CardHeightInfo.Text = $"{CardHeightSlider.Value:0.00}×";
        if (CardWidthInfo != null)
            CardWidthInfo.Text = $"{CardWidthSlider.Value:0.00}×";
        if (CardAspectInfo != null)
            CardAspectInfo.Text = $"{CardAspectSlider.Value:0.00} : 1";
        if (!_loading) RefreshPreview();
    }

    private void FreeLayout_Toggled(object sender, RoutedEventArgs e)
    {
        bool on = FreeLayoutChk.IsChecked == true;
        FreePanel.Visibility = on ? Visibility.Visible : Visibility.Collapsed;
        // Turning free layout on with no elements seeds the default set, so the canvas never
        // starts out empty.
        if (on && _current.Elements.Count == 0) _current.Elements = DefaultElements();
        RefreshPreview();
    }

    /// <summary>
    /// Default free layout with title, ticket number, number grid and lot code. Positions and
    /// widths are fractions of the card, and the colours come from the current preset.
    /// </summary>
    private List<DesignElement> DefaultElements() => new()
    {
        new DesignElement { Type = DesignElementType.Title, X = 0.1, Y = 0.04, W = 0.8, FontSize = 18, Bold = true, Align = "center", Color = _current.HeaderText },
        new DesignElement { Type = DesignElementType.TicketNumber, X = 0.06, Y = 0.18, W = 0.4, FontSize = 12, Bold = true, Color = _current.NumberText },
        new DesignElement { Type = DesignElementType.Grid, X = 0.05, Y = 0.3, W = 0.9 },
        new DesignElement { Type = DesignElementType.LotCode, X = 0.06, Y = 0.86, W = 0.5, FontSize = 11, Color = _current.AccentColor },
    };

    /// <summary>
    /// Called with null when the selection is cleared, which hides the property panel. Otherwise it
    /// fills the property boxes under _loading so they do not write straight back into the element.
    /// </summary>
    private void OnElementSelected(DesignElement? el)
    {
        _selectedElement = el;
        ElementProps.Visibility = el is null ? Visibility.Collapsed : Visibility.Visible;
        if (el is null) return;
        _loading = true;
        ElTextBox.Text = el.Text;
        ElSizeBox.Text = el.FontSize.ToString("0");
        ElColorBox.Text = el.Color;
        ElBoldChk.IsChecked = el.Bold;
        ElAlignCombo.SelectedItem = el.Align;
        ElXBox.Text = (el.X * 100).ToString("0");
        ElYBox.Text = (el.Y * 100).ToString("0");
        ElWBox.Text = (el.W * 100).ToString("0");
        // The slider covers 0–360, so an out-of-range rotation is clamped for the slider only. The
        // info text still shows the raw value.
        ElRotationSlider.Value = Math.Clamp(el.Rotation, 0, 360);
        ElRotationInfo.Text = $"{el.Rotation:0}°";
        ElMirrorBtn.Content = (el.Mirror ? "↔ " + AppState.Current.T("Design.Mirrored") : "↔ " + AppState.Current.T("Design.Mirror"));
        // Mirroring and picking an image only apply to image elements, so these buttons are hidden
        // for all other types.
        ElMirrorBtn.Visibility = el.Type == DesignElementType.Image ? Visibility.Visible : Visibility.Collapsed;
        ElPickImageBtn.Visibility = el.Type == DesignElementType.Image ? Visibility.Visible : Visibility.Collapsed;
        _loading = false;
    }

    /// <summary>
    /// Boxes hold percentages. X and Y are clamped to 0–0.98 so the element stays on the card, and
    /// width to 0.05–1.0. For example, X "120" gives 0.98 and W "2" gives 0.05. A box that does not
    /// parse leaves its value unchanged.
    /// </summary>
    private void ElementPos_Changed(object sender, RoutedEventArgs e)
    {
        if (_loading || _selectedElement is null) return;
        if (double.TryParse(ElXBox.Text.Trim(), out var x))
            _selectedElement.X = Math.Clamp(x / 100.0, 0, 0.98);
        if (double.TryParse(ElYBox.Text.Trim(), out var y))
            _selectedElement.Y = Math.Clamp(y / 100.0, 0, 0.98);
        if (double.TryParse(ElWBox.Text.Trim(), out var w))
            _selectedElement.W = Math.Clamp(w / 100.0, 0.05, 1.0);
        RefreshPreview();
    }

    private void ElRotationSlider_Changed(object sender, RoutedPropertyChangedEventArgs<double> e)
    {
        // The label follows the slider even while loading, but the element is changed only by user
        // input.
        if (ElRotationInfo != null) ElRotationInfo.Text = $"{ElRotationSlider.Value:0}°";
        if (_loading || _selectedElement is null) return;
        _selectedElement.Rotation = ElRotationSlider.Value;
        RefreshPreview();
    }

    private void ElMirror_Click(object sender, RoutedEventArgs e)
    {
        if (_selectedElement is null) return;
        _selectedElement.Mirror = !_selectedElement.Mirror;
        // The button text switches between the mirrored and not-mirrored labels so it shows the
        // current state.
        ElMirrorBtn.Content = _selectedElement.Mirror ? "↔ " + AppState.Current.T("Design.Mirrored") : "↔ " + AppState.Current.T("Design.Mirror");
        RefreshPreview();
    }

    private void ElPickImage_Click(object sender, RoutedEventArgs e)
    {
        if (_selectedElement is null) return;
        var dlg = new Microsoft.Win32.OpenFileDialog { Filter = "Bilder (*.png;*.jpg;*.jpeg)|*.png;*.jpg;*.jpeg" };
        if (dlg.ShowDialog() != true) return;
        _selectedElement.ImagePath = dlg.FileName;
        RefreshPreview();
    }

    private void AddElement_Click(object sender, RoutedEventArgs e)
    {
        if (AddElementCombo.SelectedItem is not ElemOption opt) return;
        // New elements start near the top left at half the card width and in the number colour.
        // Only custom text gets placeholder text.
        var el = new DesignElement
        {
            Type = opt.Type,
            X = 0.15,
            Y = 0.15,
            W = 0.5,
            FontSize = 14,
            Color = _current.NumberText,
            Text = opt.Type == DesignElementType.CustomText ? "Text" : ""
        };
        if (opt.Type == DesignElementType.Image)
        {
            var dlg = new Microsoft.Win32.OpenFileDialog { Filter = "Bilder (*.png;*.jpg;*.jpeg)|*.png;*.jpg;*.jpeg" };
            // If the file dialog is cancelled, the element falls back to the preset-level image
            // path, which may be null.
            if (dlg.ShowDialog() == true) el.ImagePath = dlg.FileName;
            else el.ImagePath = _imagePath;
            el.FontSize = 16;
        }
        _current.Elements.Add(el);
        RefreshPreview();
    }

    private void DeleteElement_Click(object sender, RoutedEventArgs e)
    {
        if (_selectedElement is null) return;
        // Removes by Id, so every element with that Id is dropped from the list.
        _current.Elements.RemoveAll(x => x.Id == _selectedElement.Id);
        _selectedElement = null;
        ElementProps.Visibility = Visibility.Collapsed;
        RefreshPreview();
    }

    private void ElementProp_Changed(object sender, RoutedEventArgs e)
    {
        // Font sizes below 6 or that do not parse are ignored, and an empty colour keeps the
        // previous colour.
        if (_loading || _selectedElement is null) return;
        _selectedElement.Text = ElTextBox.Text;
        if (double.TryParse(ElSizeBox.Text.Trim(), out var s) && s >= 6) _selectedElement.FontSize = s;
        _selectedElement.Color = string.IsNullOrWhiteSpace(ElColorBox.Text) ? _selectedElement.Color : ElColorBox.Text.Trim();
        _selectedElement.Bold = ElBoldChk.IsChecked == true;
        if (ElAlignCombo.SelectedItem is string a) _selectedElement.Align = a;
        RefreshPreview();
    }

    // ---------- Vorlagen ----------

    private void Save_Click(object sender, RoutedEventArgs e)
        => SavePresetByName(PresetNameBox.Text.Trim());

    /// <summary>Aktualisieren: gespeicherte Vorlage gewählt → unter ihrem Namen;
    /// sonst unter dem Namen aus dem Namensfeld.</summary>
    private void Update_Click(object sender, RoutedEventArgs e)
    {
        var sel = PresetCombo.SelectedItem as DesignPreset;
        // With no preset selected, the name from the name box is used.
        string target = sel?.Name ?? PresetNameBox.Text.Trim();
        // A built-in preset is never updated in place. It is saved under the name-box name
        // instead.
        if (sel is not null && BuiltInDesigns.IsBuiltIn(sel.Name))
            target = PresetNameBox.Text.Trim(); // eingebaute zuerst eigen speichern
        SavePresetByName(target);
    }

    /// <summary>
    /// Empty names become "Mein Design". After saving, the list is reloaded and the saved preset is
    /// selected again by name, which reloads the fields from the stored copy.
    /// </summary>
    private void SavePresetByName(string name)
    {
        var t = AppState.Current;
        if (string.IsNullOrWhiteSpace(name)) name = "Mein Design";
        var p = BuildFromFields();
        p.Name = name;
        t.Storage.SavePreset(p);
        t.Settings.LastDesignPresetName = p.Name;
        t.SaveSettings();
        SavedText.Text = t.T("Design.Saved", p.Name);
        LoadPresets();
        for (int i = 0; i < PresetCombo.Items.Count; i++)
        {
            if (PresetCombo.Items[i] is DesignPreset dp && dp.Name == p.Name)
            { PresetCombo.SelectedIndex = i; break; }
        }
    }

    private void ExportDesign_Click(object sender, RoutedEventArgs e)
    {
        var t = AppState.Current;
        var p = BuildFromFields();
        // The name is used as the default file name, without the leading star of a built-in.
        string safe = string.IsNullOrWhiteSpace(p.Name) ? "Design" : p.Name;
        var dlg = new SaveFileDialog
        {
            Filter = "CyroMex Design (*.vbdesign)|*.vbdesign",
            FileName = safe.TrimStart('★', ' ') + DesignTransfer.Extension,
            DefaultExt = DesignTransfer.Extension,
            AddExtension = true
        };
        if (dlg.ShowDialog() != true) return;
        try
        {
            DesignTransfer.Export(p, dlg.FileName);
            // The status text turns green on success, and red with the exception message if the
            // export fails.
            SavedText.Foreground = (System.Windows.Media.Brush)FindResource("SuccessBrush");
            SavedText.Text = t.T("Design.Exported", safe);
        }
        catch (Exception ex)
        {
            SavedText.Foreground = (System.Windows.Media.Brush)FindResource("DangerBrush");
            SavedText.Text = ex.Message;
        }
    }

    private void ImportDesign_Click(object sender, RoutedEventArgs e)
    {
        var t = AppState.Current;
        var dlg = new OpenFileDialog { Filter = "CyroMex Design (*.vbdesign)|*.vbdesign" };
        if (dlg.ShowDialog() != true) return;
        // A failed import shows the returned error, or a translated text when it has none, and
        // stores nothing.
        var res = DesignTransfer.Import(dlg.FileName);
        if (!res.Ok || res.Preset is null)
        {
            SavedText.Foreground = (System.Windows.Media.Brush)FindResource("DangerBrush");
            SavedText.Text = res.Error ?? t.T("Design.ImportFailed");
            return;
        }
        var preset = res.Preset;
        // nie eingebaute/gleichnamige überschreiben
        while (BuiltInDesigns.IsBuiltIn(preset.Name)
            || t.Storage.LoadAllPresets().Any(p => p.Name == preset.Name))
            preset.Name = preset.Name.TrimStart('★', ' ') + " (Import)";
        t.Storage.SavePreset(preset);
        LoadPresets();
        // The imported preset is selected by name in the reloaded list, and FirstOrDefault leaves
        // the selection null if it is not found.
        PresetCombo.SelectedItem = (PresetCombo.ItemsSource as System.Collections.IEnumerable)?
            .Cast<DesignPreset>().FirstOrDefault(p => p.Name == preset.Name);
        SavedText.Foreground = (System.Windows.Media.Brush)FindResource("SuccessBrush");
        SavedText.Text = t.T("Design.Imported", preset.Name);
    }

    /// <summary>Ausgewählte Vorlage löschen (nicht: eingebaute «★»).</summary>
    private void DeletePreset_Click(object sender, RoutedEventArgs e)
    {
        var t = AppState.Current;
        if (PresetCombo.SelectedItem is not DesignPreset p) return;
        // Built-ins are refused before the confirmation dialog is shown.
        if (BuiltInDesigns.IsBuiltIn(p.Name))
        {
            SavedText.Foreground = (System.Windows.Media.Brush)FindResource("DangerBrush");
            SavedText.Text = t.T("Design.CannotDeleteBuiltIn");
            return;
        }
        if (MessageBox.Show(t.T("Design.ConfirmDelete", p.Name), "CyroMex",
                MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
            return;
        t.Storage.DeletePreset(p.Name);
        SavedText.Foreground = (System.Windows.Media.Brush)FindResource("SuccessBrush");
        SavedText.Text = t.T("Design.Deleted", p.Name);
        LoadPresets();
    }

    private void TestPdf_Click(object sender, RoutedEventArgs e)
    {
        var t = AppState.Current;
        var preset = BuildFromFields();
        var dlg = new SaveFileDialog
        {
            Filter = "PDF (*.pdf)|*.pdf",
            FileName = "CyroMex-Design-Test.pdf",
            DefaultExt = ".pdf",
            AddExtension = true
        };
        if (dlg.ShowDialog() != true) return;
        try
        {
            // Beispielsatz aus den Vorschau-Tafeln
            var testSet = new LotSet
            {
                Name = "Design-Test",
                CodeMode = LotCodeMode.WithLotCode,
                Tickets = _sampleTickets
            };
            PdfExportService.Export(testSet, preset, 0, dlg.FileName);
            SavedText.Foreground = (System.Windows.Media.Brush)FindResource("SuccessBrush");
            SavedText.Text = t.T("Pdf.Saved");
            // Opens the PDF with the shell's default program. Failures are swallowed so the
            // success message stays.
            try { System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo { FileName = dlg.FileName, UseShellExecute = true }); } catch { }
        }
        catch (Exception ex)
        {
            SavedText.Foreground = (System.Windows.Media.Brush)FindResource("DangerBrush");
            SavedText.Text = ex.Message;
        }
    }

    private void Back_Click(object sender, RoutedEventArgs e)
        => MainWindow.Go(new MainMenuView());

    /// <summary>Farbfeld → Text, leer → Fallback (jede Farbe frei belegbar).</summary>
    internal static string TextOrFallback(TextBox b, string fallback)
        => string.IsNullOrWhiteSpace(b.Text) ? fallback : b.Text.Trim();

    /// <summary>
    /// Item for the image-position combo. ToString returns the label for display.
    /// </summary>
    private class ImgPos
    {
        public string Key { get; init; } = "header";
        public string Label { get; init; } = "";
        public override string ToString() => Label;
    }

    /// <summary>
    /// Item for the add-element combo, pairing an element type with its translated label. ToString
    /// supplies the shown text.
    /// </summary>
    private class ElemOption
    {
        public DesignElementType Type { get; init; }
        public string Label { get; init; } = "";
        public override string ToString() => Label;
    }
}
