/*
 * Shows saved sites as a searchable tree and turns user actions into events for the host. Each
 * Reload without an argument filters the SiteTreeView wrapper of Tree by the trimmed search text.
 * Grouping is read from App.Settings and changes through the static SiteTreeView grouping event,
 * which resyncs both toggles and rebuilds the tree. Connect requests carry a site, while manage
 * requests carry the selected site or null.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using ObnoTra.Models;
using ObnoTra.Services;

namespace ObnoTra.Views;

public partial class SitesSidebar : UserControl
{
    readonly SiteTreeView _tv;

    public event Action<Site>? ConnectRequested;
    public event Action<Site?>? ManageRequested;

    public SitesSidebar()
    {
        InitializeComponent();
        L10n.Apply(this);
        _tv = new SiteTreeView(Tree);
        SyncGroupToggle();
        SiteTreeView.GroupingChanged += () =>
        {
            SyncGroupToggle();
            Reload();
        };
        Reload();
    }

    void SyncGroupToggle()
    {
        GroupToggle.IsChecked = CtxGroupToggle.IsChecked = App.Settings.GroupSitesByType;
    }

    /// <summary>Rebuild the tree (optionally with a new filter).</summary>
    public void Reload(string? filter = null)
    {
        _tv.Rebuild(filter ?? SearchBox.Text.Trim());
        // The empty message shows only when nothing is listed and the tree reports a filter, so an
        // empty list with no filter stays silent.
        EmptyText.Visibility = _tv.IsEmpty && _tv.Filter is not null
            ? Visibility.Visible : Visibility.Collapsed;
    }

    /// <summary>
    /// Null when nothing is selected or the selected node's Tag is not a Site.
    /// </summary>
    Site? Selected => (Tree.SelectedItem as TreeViewItem)?.Tag as Site;

    // --- events ---

    void Search_Changed(object s, TextChangedEventArgs e)
    {
        SearchHint.Visibility = SearchBox.Text.Length == 0
            ? Visibility.Visible : Visibility.Collapsed;
        Reload();
    }

    void GroupToggle_Click(object sender, RoutedEventArgs e)
    {
        SiteTreeView.SetGrouping(sender is MenuItem { IsChecked: true });
    }

    void Tree_ContextMenuOpening(object s, ContextMenuEventArgs e)
    {
        // Connect and Edit need a site, so both are disabled on non-site nodes.
        CtxConnect.IsEnabled = CtxEdit.IsEnabled = Selected is not null;
    }

    void Tree_DoubleClick(object s, MouseButtonEventArgs e)
    {
        if (Selected is { } site) { ConnectRequested?.Invoke(site); e.Handled = true; }
    }

    void Tree_KeyDown(object s, KeyEventArgs e)
    {
        // Enter connects on a site node; on any other selected node it toggles expansion instead.
        if (e.Key == Key.Enter && Selected is { } site)
        {
            ConnectRequested?.Invoke(site); e.Handled = true;
        }
        else if (e.Key == Key.Enter && Tree.SelectedItem is TreeViewItem tvi)
        {
            tvi.IsExpanded = !tvi.IsExpanded; e.Handled = true;
        }
    }

    void Connect_Click(object s, RoutedEventArgs e) { if (Selected is { } site) ConnectRequested?.Invoke(site); }
    /// <summary>
    /// Selected may be null here, and listeners receive that null just as they do from New Site.
    /// </summary>
    void Edit_Click(object s, RoutedEventArgs e) => ManageRequested?.Invoke(Selected);
    void Manage_Click(object s, RoutedEventArgs e) => ManageRequested?.Invoke(Selected);
    void NewSite_Click(object s, RoutedEventArgs e) => ManageRequested?.Invoke(null);
}
