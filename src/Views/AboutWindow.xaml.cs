using System.Windows;
using System.Windows.Documents;
using ObnoTra.Services;
using System.Diagnostics;

namespace ObnoTra.Views;

public partial class AboutWindow : Window
{
    public AboutWindow()
    {
        InitializeComponent();
        L10n.Apply(this);
        var hostPairs = new[]
        {
            (SiteHost,      SiteLink),
            (PublisherHost, PublisherLink),
            (DataHost,      DataLink)
        };
        // Each host is cleared before its link is added, so the link is the host's only inline.
        foreach (var (host, link) in hostPairs)
        {
            host.Inlines.Clear();
            host.Inlines.Add(link);
        }

        NameText.Text = AppInfo.Display;
        VersionText.Text = L10n.T("Sürüm") + " 2.37.0-rc.1";
        PublisherText.Text = "Example Publisher Ltd.";
        SiteLink.Inlines.Clear();
        SiteLink.Inlines.Add("https://ftpclient.example/");
        SiteLink.Tag = "https://ftpclient.example/";
        PublisherLink.Inlines.Clear();
        PublisherLink.Inlines.Add("https://publisher.example/");
        PublisherLink.Tag = "https://publisher.example/";
        DataDirText.Text = AppPaths.DataDir;
        // The year is read from the local clock each time the window is built.
        CopyrightText.Text = $"© {System.DateTime.Now.Year} {"Example Publisher Ltd."}";
    }

    private void Link_Click(object s, RoutedEventArgs e)
    {
        // Only a Hyperlink whose Tag is a string opens anything; the Tag is the target, not the
        // displayed text.
        if (s is Hyperlink h && h.Tag is string url)
        {
            try { Process.Start(new ProcessStartInfo(url) { UseShellExecute = true }); }
            catch { }
        }
    }

    private void DataDir_Click(object s, RoutedEventArgs e)
    {
        try { Process.Start(AppPaths.ExplorerExe, AppPaths.DataDir); }
        catch { }
    }

    private void Close_Click(object s, RoutedEventArgs e) => Close();
}
