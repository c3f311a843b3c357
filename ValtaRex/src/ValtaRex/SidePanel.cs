using System;
using System.Drawing;
using System.Windows.Forms;

namespace ValtaRex;

// Side column beside the FallbackView: the news feed, the configured links, the screenshot and log
// folders, and the launcher settings. It only shows and calls; every action goes to the controller.
internal sealed class SidePanel : UserControl
{
    private const int PanelWidth = 300;

    private readonly LauncherController _controller;
    private readonly FlowLayoutPanel _news;
    private readonly NumericUpDown _speed;
    private readonly CheckBox _autoPlay;
    // Set while the settings controls are filled from the controller, so filling them saves nothing.
    private bool _loading;

    public SidePanel(LauncherController controller)
    {
        _controller = controller;

        Width = PanelWidth;
        BackColor = FallbackView.Back;
        ForeColor = FallbackView.TextMain;
        Font = new Font("Segoe UI", 9f);
        Padding = new Padding(12, 22, 20, 22);

        var heading = new Label
        {
            Text = Texts.Get("News"), AutoSize = true, ForeColor = FallbackView.Gold,
            Font = new Font("Segoe UI Semibold", 14f), Margin = new Padding(0, 0, 0, 8),
        };
        _news = new FlowLayoutPanel { Dock = DockStyle.Fill, FlowDirection = FlowDirection.TopDown, WrapContents = false, AutoScroll = true };

        // One button per link id of links.json, then the two folders the controller knows.
        var actions = new FlowLayoutPanel { Dock = DockStyle.Fill, AutoSize = true, WrapContents = true };
        foreach (var id in NewsFeed.LinkConfig.Links.Keys)
            actions.Controls.Add(ActionButton(id, () => _controller.OpenLink(id)));
        actions.Controls.Add(ActionButton(Texts.Get("Screenshots"), () => _controller.OpenFolder("screenshots")));
        actions.Controls.Add(ActionButton(Texts.Get("Logs"), () => _controller.OpenFolder("logs")));

        _speed = new NumericUpDown { Minimum = 0, Maximum = LauncherSettings.MaxSpeedLimitMBps, Width = 90 };
        _autoPlay = new CheckBox { Text = Texts.Get("AutoPlay"), AutoSize = true };
        _speed.ValueChanged += (_, _) => SaveSettings();
        _autoPlay.CheckedChanged += (_, _) => SaveSettings();
        var settings = new FlowLayoutPanel { Dock = DockStyle.Fill, AutoSize = true, FlowDirection = FlowDirection.TopDown, WrapContents = false };
        settings.Controls.Add(new Label { Text = Texts.Get("SpeedLimit"), AutoSize = true, ForeColor = FallbackView.TextDim, Margin = new Padding(0, 12, 0, 2) });
        settings.Controls.Add(_speed);
        settings.Controls.Add(_autoPlay);

        var layout = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 4, BackColor = FallbackView.Back };
        layout.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        layout.RowStyles.Add(new RowStyle(SizeType.Percent, 100f));
        layout.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        layout.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        layout.Controls.Add(heading, 0, 0);
        layout.Controls.Add(_news, 0, 1);
        layout.Controls.Add(actions, 0, 2);
        layout.Controls.Add(settings, 0, 3);
        Controls.Add(layout);

        // As FallbackView does with StateChanged: Dispose removes the handler, since the controller
        // may outlive this panel.
        controller.NewsChanged += RenderNews;
        RenderNews(controller.News);
    }

    /// <summary>Fills the settings from the controller; the form calls it once Start has loaded them.</summary>
    public void ShowSettings()
    {
        _loading = true;
        _speed.Value = _controller.Settings.SpeedLimitMBps;
        _autoPlay.Checked = _controller.Settings.AutoPlay;
        _loading = false;
    }

    private void SaveSettings()
    {
        if (!_loading) _controller.UpdateSettings((int)_speed.Value, _autoPlay.Checked);
    }

    private static Button ActionButton(string text, Action click)
    {
        var button = new Button { Text = text, AutoSize = true, Height = 34, FlatStyle = FlatStyle.Flat };
        FallbackView.Style(button, primary: false);
        button.Click += (_, _) => click();
        return button;
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing) _controller.NewsChanged -= RenderNews;
        base.Dispose(disposing);
    }

    private void RenderNews(NewsDocument news)
    {
        _news.SuspendLayout();
        // Old entries are disposed, not only removed, so their handles go with them.
        while (_news.Controls.Count > 0) _news.Controls[0].Dispose();
        // The index is the one the controller opens, so it is taken from the document's own order.
        for (int i = 0; i < news.Banners.Count; i++)
        {
            int index = i;
            var banner = news.Banners[i];
            _news.Controls.Add(Entry(banner.Kicker, banner.Title, banner.Subtitle, () => _controller.OpenBanner(index)));
        }
        for (int i = 0; i < news.News.Count; i++)
        {
            int index = i;
            var item = news.News[i];
            _news.Controls.Add(Entry(item.Date + "   ·   " + item.Category, item.Title, "", () => _controller.OpenNews(index)));
        }
        _news.ResumeLayout();
    }

    // One clickable entry: a dim first line, the title, and an optional line below it. Texts only;
    // links stay in the controller, so a click can open nothing but an allowed link.
    private static Label Entry(string top, string title, string below, Action open)
    {
        var lines = string.Join(Environment.NewLine, new[] { top, title, below }.Where(l => !string.IsNullOrWhiteSpace(l)));
        var entry = new Label
        {
            Text = lines, AutoSize = true, MaximumSize = new Size(PanelWidth - 60, 0), Cursor = Cursors.Hand,
            ForeColor = FallbackView.TextMain, Margin = new Padding(0, 4, 0, 10),
        };
        entry.Click += (_, _) => open();
        return entry;
    }
}
