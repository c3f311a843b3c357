namespace ValtaRex;

/// <summary>The launcher's window: hosts <see cref="FallbackView"/> and <see cref="SidePanel"/>, and joins the controller's start and close to the window's.</summary>
internal sealed class LauncherForm : Form
{
    private readonly LauncherController _controller;
    private readonly SidePanel _side;
    private bool _closeAllowed;

    public LauncherForm(LauncherController controller)
    {
        _controller = controller;
        Text = Texts.Get("Title");
        ClientSize = new Size(1020, 460);
        MinimumSize = new Size(880, 400);
        StartPosition = FormStartPosition.CenterScreen;
        _side = new SidePanel(controller) { Dock = DockStyle.Right };
        // Docking lays out from the last control added: the side column takes its strip first, and the view fills the rest.
        Controls.Add(new FallbackView(controller) { Dock = DockStyle.Fill });
        Controls.Add(_side);
        controller.CloseRequested += CloseLater;
        controller.RestartRequested += CloseLater;
    }

    protected override void OnShown(EventArgs e)
    {
        base.OnShown(e);
        _controller.Start();
        _side.ShowSettings(); // Start has loaded them from Local/Settings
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
