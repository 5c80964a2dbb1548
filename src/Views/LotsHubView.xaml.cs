/*
 * Hosts the lot creation, design and print views as tabs and opens on the requested tab. The
 * create and design views are built in the constructor. The print view is created only once its
 * tab is selected. A view whose constructor throws is replaced by a red error text, so the other
 * tabs still work.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using BingoApp.Models;

namespace BingoApp.Views;

/// <summary>
/// Lose-Hub: Erstellen/Design/Drucken sind je der Inhalt einer Registerkarte.
/// Der Drucken-Tab wird erst bei Bedarf geladen und beim Zurückkehren aufgefrischt.
/// </summary>
public partial class LotsHubView : UserControl
{
    /// <summary>
    /// This is set only after setup, so Tabs_Changed ignores selection events raised during
    /// construction, including the one from setting SelectedIndex.
    /// </summary>
    private bool _loaded;

    public LotsHubView() : this(0) { }

    public LotsHubView(int startTab)
    {
        InitializeComponent();
        AppState S = AppState.Current;
        BackBtn.Content = "← " + S.T("Common.Back");
        TitleText.Text = S.T("Hub.Title");
        TabCreate.Header = "🎟  " + S.T("Hub.Create");
        TabDesign.Header = "🎨  " + S.T("Hub.Design");
        TabPrint.Header = "🖨  " + S.T("Hub.Print");

        try { TabCreate.Content = new CreateLotsView { EmbeddedInHub = true }; }
        catch (Exception ex) { TabCreate.Content = ErrorBox(ex); }
        try { TabDesign.Content = new DesignView { EmbeddedInHub = true }; }
        catch (Exception ex) { TabDesign.Content = ErrorBox(ex); }

        _loaded = true;
        // Clamp maps out-of-range values to valid tabs. For example, -1 becomes 0 and 5 becomes 2,
        // the print tab.
        Tabs.SelectedIndex = Math.Clamp(startTab, 0, 2);
        LoadPrintTabIfNeeded();
    }

    private static UIElement ErrorBox(Exception ex) => new TextBlock
    {
        Text = "Fehler: " + ex.Message, Foreground = Brushes.IndianRed,
        Margin = new Thickness(20), TextWrapping = TextWrapping.Wrap
    };

    private void Tabs_Changed(object sender, SelectionChangedEventArgs e)
    {
        // SelectionChanged bubbles up from controls inside the tabs, such as lists or combo boxes.
        // Checking OriginalSource keeps only changes of the tab control itself.
        if (!_loaded || e.OriginalSource != Tabs) return;
        LoadPrintTabIfNeeded();
        if (Tabs.SelectedItem == TabPrint && TabPrint.Content is PrintView pv) pv.RefreshAll();
        if (Tabs.SelectedItem == TabDesign && TabDesign.Content is DesignView dv) dv.ReloadPresets();
    }

    private void LoadPrintTabIfNeeded()
    {
        // After the first attempt Content is never null, even when it holds the error box. A
        // failed print view is therefore not rebuilt.
        if (Tabs.SelectedItem != TabPrint || TabPrint.Content != null) return;
        try { TabPrint.Content = new PrintView { EmbeddedInHub = true }; }
        catch (Exception ex) { TabPrint.Content = ErrorBox(ex); }
    }

    private void Back_Click(object sender, RoutedEventArgs e) => MainWindow.Go(new MainMenuView());
}
