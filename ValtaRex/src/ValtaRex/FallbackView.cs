/*
 * Builds a single-column WinForms panel that mirrors a LauncherController: title, status text,
 * progress bar, detail line, a row of buttons and a hint. The constructor lays out the controls,
 * subscribes Render to StateChanged and renders the current State once. Render stores each state
 * in _state, and the click handlers read that stored state to choose which controller action a
 * press triggers. Dispose removes the subscription so the controller stops calling into this
 * control.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;

namespace ValtaRex;

// Plain WinForms fallback view that drives the LauncherController: status, progress,
// version details and the play / pause / repair actions.
internal sealed class FallbackView : UserControl
{
    /// <summary>
    /// Shared palette: the constructor and Style use these colors for the background, labels and
    /// buttons.
    /// </summary>
    internal static readonly Color Back = Color.FromArgb(14, 17, 23);
    internal static readonly Color Gold = Color.FromArgb(217, 169, 79);
    internal static readonly Color TextMain = Color.FromArgb(236, 230, 216);
    internal static readonly Color TextDim = Color.FromArgb(150, 146, 136);

    private readonly LauncherController _controller;
    private readonly Label _status;
    private readonly Label _detail;
    private readonly ProgressBar _progress;
    private readonly Button _main;
    private readonly Button _pause;
    private readonly Button _repair;
    /// <summary>
    /// Holds the state most recently passed to Render, so a click acts on what the user last saw.
    /// </summary>
    private LauncherState? _state;

    public FallbackView(LauncherController controller)
    {
        _controller = controller;

        BackColor = Back;
        ForeColor = TextMain;
        Font = new Font("Segoe UI", 10f);
        Padding = new Padding(28, 22, 28, 22);

        var title = new Label
        {
            Text = Texts.Get("Title"), AutoSize = true, ForeColor = Gold,
            Font = new Font("Segoe UI Semibold", 20f), Margin = new Padding(0, 0, 0, 8),
        };
        var hint = new Label
        {
            Text = Texts.Get("FallbackHint"), AutoSize = false, Dock = DockStyle.Fill, ForeColor = TextDim,
            Font = new Font("Segoe UI", 9f),
        };

        _status = new Label { AutoSize = false, Dock = DockStyle.Fill, ForeColor = TextMain };
        _detail = new Label { AutoSize = false, Dock = DockStyle.Fill, ForeColor = TextDim };
        // A maximum of 1000 gives tenths of a percent: Render multiplies the percent by 10, so
        // 42.5% becomes 425.
        _progress = new ProgressBar { Dock = DockStyle.Fill, Minimum = 0, Maximum = 1000, Height = 10 };

        _main = new Button { AutoSize = false, Width = 220, Height = 48, FlatStyle = FlatStyle.Flat };
        _pause = new Button { AutoSize = true, Height = 48, FlatStyle = FlatStyle.Flat };
        _repair = new Button { AutoSize = true, Height = 48, FlatStyle = FlatStyle.Flat };
        // Style sets colors, border and spacing; the main button's larger font is applied
        // afterwards and only to that button.
        Style(_main, primary: true);
        Style(_pause, primary: false);
        Style(_repair, primary: false);
        _main.Font = new Font("Segoe UI Semibold", 12f);
        _repair.Text = Texts.Get("Repair");

        // Dispatch on the last rendered state; with nothing actionable a press does nothing.
        _main.Click += (_, _) =>
        {
            if (_state is null) return;
            // Checked in order Play, Resume, Retry, so Play wins if a state allows more than one.
            if (_state.CanPlay) _controller.Play();
            else if (_state.CanResume) _controller.Resume();
            else if (_state.CanRetry) _controller.Retry();
        };
        _pause.Click += (_, _) =>
        {
            // Acts as a toggle: pause when allowed, otherwise resume. Render shows this button
            // only when one of the two is possible.
            if (_state?.CanPause == true) _controller.Pause();
            else if (_state?.CanResume == true) _controller.Resume();
        };
        _repair.Click += (_, _) => _controller.Repair();

        // Right-to-left flow puts the first-added _main at the right edge, with pause and repair
        // to its left.
        var row = new FlowLayoutPanel { FlowDirection = FlowDirection.RightToLeft, Dock = DockStyle.Fill, WrapContents = false };
        row.Controls.Add(_main);
        row.Controls.Add(_pause);
        row.Controls.Add(_repair);

        var layout = new TableLayoutPanel
        {
            Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 6, BackColor = Back,
        };
        // Heights: title auto-sized, status takes all remaining height, then fixed rows of 14, 28,
        // 60 and 40 pixels. These must line up with the row indices used in Controls.Add below.
        layout.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        layout.RowStyles.Add(new RowStyle(SizeType.Percent, 100f));
        layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 14f));
        layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 28f));
        layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 60f));
        layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 40f));
        layout.Controls.Add(title, 0, 0);
        layout.Controls.Add(_status, 0, 1);
        layout.Controls.Add(_progress, 0, 2);
        layout.Controls.Add(_detail, 0, 3);
        layout.Controls.Add(row, 0, 4);
        layout.Controls.Add(hint, 0, 5);

        Controls.Add(layout);

        // Subscribing before the first render means a change between the two calls is still shown.
        // In the reverse order, a change made after the render but before the subscription would
        // be lost.
        controller.StateChanged += Render;
        Render(controller.State);
    }

    // Dark-gold theme for the fallback buttons.
    internal static void Style(Button button, bool primary)
    {
        button.FlatAppearance.BorderColor = Gold;
        button.FlatAppearance.BorderSize = 1;
        button.BackColor = primary ? Color.FromArgb(72, 52, 18) : Color.FromArgb(28, 31, 38);
        button.ForeColor = TextMain;
        button.Margin = new Padding(10, 6, 0, 6);
        button.Padding = new Padding(10, 0, 10, 0);
        button.UseVisualStyleBackColor = false;
    }

    protected override void Dispose(bool disposing)
    {
        // The controller's event holds a reference to Render, so without this it would keep
        // updating a disposed control.
        if (disposing) _controller.StateChanged -= Render;
        base.Dispose(disposing);
    }

    private void Render(LauncherState state)
    {
        _state = state;
        _status.Text = state.Message;
        // A known percent gives a determinate bar. Busy phases without a percent show a marquee.
        // Any other phase shows a full bar (Ready, Playing) or an empty one.
        if (state.Percent is { } percent)
        {
            _progress.Style = ProgressBarStyle.Continuous;
            // For example, 37.46 gives Math.Round(374.6) = 375. ProgressBar rejects values outside
            // 0..1000, so Percent must stay within 0..100.
            _progress.Value = (int)Math.Round(percent * 10);
        }
        else if (state.Phase is LauncherPhase.Starting or LauncherPhase.Checking
            or LauncherPhase.Scanning
            or LauncherPhase.Finalizing or LauncherPhase.VerifyingPlayer
            or LauncherPhase.Launching or LauncherPhase.Restarting)
        {
            _progress.Style = ProgressBarStyle.Marquee;
        }
        else
        {
            _progress.Style = ProgressBarStyle.Continuous;
            _progress.Value = state.Phase is LauncherPhase.Ready or LauncherPhase.Playing ? 1000 : 0;
        }

        var parts = new List<string>();
        // The version text always comes first. The upgrade form is used only when both versions
        // are known and differ; otherwise one version is shown, target preferred. For example,
        // installed 1.2 with target 1.3 gives VersionUpgrade(1.2, 1.3), and installed 1.2 with no
        // target gives VersionLine(1.2).
        var version = state.TargetVersion ?? state.InstalledVersion;
        parts.Add(state.InstalledVersion is not null && state.TargetVersion is not null
            && state.InstalledVersion != state.TargetVersion
            ? Texts.Format("VersionUpgrade", state.InstalledVersion, state.TargetVersion)
            : version is not null ? Texts.Format("VersionLine", version) : Texts.Get("VersionNone"));
        if (state.Percent is { } pct)
            parts.Add(pct.ToString("0.0", System.Globalization.CultureInfo.GetCultureInfo(Texts.Get("Locale"))) + "%");
        // Byte counts, speed and ETA appear only while downloading. Speed and ETA are each left
        // out when unknown.
        if (state.Phase == LauncherPhase.Downloading)
        {
            parts.Add(Texts.Bytes(state.DownloadedBytes) + " / " + Texts.Bytes(state.TotalBytes));
            if (state.SpeedBps is { } speed)
                parts.Add(Texts.Bytes((long)speed) + "/s");
            if (state.EtaSeconds is { } eta)
                parts.Add(Eta(eta));
        }
        if (state.Phase == LauncherPhase.Retrying && state.RetryInSeconds is { } seconds)
            parts.Add(Texts.Format("RetryIn", seconds));
        if (state.Code is not null)
            parts.Add(Texts.Format("ErrorCode", state.Code));
        // There is always at least the version part, so the detail line is never empty.
        _detail.Text = string.Join("   ·   ", parts);

        // Only Ready, Paused, Retrying and Error can enable the main button, and only when the
        // matching Can flag is set. Every other phase shows a disabled progress label, including
        // unlisted phases.
        var (key, enabled) = state.Phase switch
        {
            LauncherPhase.Ready => ("BtnPlay", state.CanPlay),
            LauncherPhase.Paused => ("BtnResume", state.CanResume),
            LauncherPhase.Retrying or LauncherPhase.Error => ("BtnRetry", state.CanRetry),
            LauncherPhase.Downloading => (state.Mode == "repair" ? "BtnRepairing" : "BtnUpdating", false),
            LauncherPhase.Starting => ("BtnStarting", false),
            LauncherPhase.Checking or LauncherPhase.Scanning => ("BtnChecking", false),
            LauncherPhase.Finalizing => ("BtnUpdating", false),
            LauncherPhase.VerifyingPlayer or LauncherPhase.Launching => ("BtnLaunching", false),
            LauncherPhase.Playing => ("BtnPlaying", false),
            LauncherPhase.Restarting => ("BtnRestarting", false),
            _ => ("BtnUnavailable", false),
        };
        _main.Text = Texts.Get(key);
        _main.Enabled = enabled;   // disabled until a concrete actionable state exists

        // The label uses the same priority as the click handler: Pause over Resume.
        _pause.Visible = state.CanPause || state.CanResume;
        _pause.Text = Texts.Get(state.CanPause ? "Pause" : "Resume");
        _repair.Enabled = state.CanRepair;
    }

    private static string Eta(double seconds)
    {
        // Rounds to whole seconds first, then picks a unit. 0.3 gives 0 and is shown as 1 second.
        // 59.6 gives 60, which is 1 minute. 125 gives ceil(2.08) = 3 minutes, so minutes round up.
        // 3725 gives 1 hour and Round(125 / 60.0) = 2 minutes.
        var total = (int)Math.Round(seconds);
        if (total < 60)
            return Texts.Format("EtaSeconds", Math.Max(1, total));
        if (total < 3600)
            return Texts.Format("EtaMinutes", (int)Math.Ceiling(total / 60.0));
        return Texts.Format("EtaHours", total / 3600, (int)Math.Round(total % 3600 / 60.0));
    }
}
