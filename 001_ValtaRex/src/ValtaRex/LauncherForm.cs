namespace ValtaRex;

/// <summary>The launcher's window: hosts <see cref="FallbackView"/> and joins the controller's start and close to the window's.</summary>
internal sealed class LauncherForm : Form
{
    private readonly LauncherController _controller;
    private bool _closeAllowed;

    public LauncherForm(LauncherController controller)
    {
        _controller = controller;
        Text = Texts.Get("Title");
        ClientSize = new Size(720, 420);
        MinimumSize = new Size(560, 360);
        StartPosition = FormStartPosition.CenterScreen;
        Controls.Add(new FallbackView(controller) { Dock = DockStyle.Fill });
        controller.CloseRequested += CloseLater;
        controller.RestartRequested += CloseLater;
    }

    protected override void OnShown(EventArgs e)
    {
        base.OnShown(e);
        _controller.Start();
        if (_controller.TakeNotice() is { } notice) MessageBox.Show(this, notice, Texts.Get("Title"));
    }

    /// <summary>While an update or a player start runs, the controller defers the close and asks for it when done.</summary>
    protected override void OnFormClosing(FormClosingEventArgs e)
    {
        if (!_closeAllowed && !_controller.RequestClose()) e.Cancel = true;
        base.OnFormClosing(e);
    }

    private void CloseLater()
    {
        _closeAllowed = true;
        if (IsHandleCreated) BeginInvoke(Close);
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            _controller.CloseRequested -= CloseLater;
            _controller.RestartRequested -= CloseLater;
        }
        base.Dispose(disposing);
    }
}
