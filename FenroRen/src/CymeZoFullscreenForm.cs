/*
 * Gives application windows the program icon and a borderless full-screen mode. The icon helper
 * tries a fixed list of asset paths and caches the first icon that loads, and it swallows any
 * failure so a form keeps its default icon. Before going full screen, the form saves its border
 * style, window state, normal bounds and topmost flag, then covers the whole screen it is on.
 * Leaving full screen puts the saved values back. FullScreenChanged is raised only after a real
 * switch, and Alt+Enter and Escape are handled before normal key processing.
 */
using System.Drawing;
using System.Windows.Forms;

namespace FenroRen;

internal static class AppIconHelper
{
    private static System.Drawing.Icon? _cachedIcon;

    public static System.Drawing.Icon? LoadIcon()
    {
        // Once an icon loads, every later call returns that same instance; a miss is not cached,
        // so each failed call checks the disk again.
        if (_cachedIcon != null) return _cachedIcon;
        try
        {
            var baseDir = System.AppContext.BaseDirectory;
            // Paths are tried in order, base directory before startup path and the specific icon
            // name before the generic one, and the first existing file wins.
            foreach (var p in new[] {
                System.IO.Path.Combine(baseDir, "assets", "CymeZoReader.ico"),
                System.IO.Path.Combine(baseDir, "assets", "icon.ico"),
                System.IO.Path.Combine(Application.StartupPath, "assets", "CymeZoReader.ico"),
                System.IO.Path.Combine(Application.StartupPath, "assets", "icon.ico")
            })
            {
                if (System.IO.File.Exists(p))
                {
                    _cachedIcon = new System.Drawing.Icon(p);
                    return _cachedIcon;
                }
            }
        }
        catch { }
        return null;
    }

    public static void ApplyTo(Form form)
    {
        try
        {
            var icon = LoadIcon();
            if (icon != null) form.Icon = icon;
        }
        catch { }
    }
}

public class CymeZoFullscreenForm : Form
{
    private bool _isFullScreen;
    private FormBorderStyle _restoreBorderStyle;
    private FormWindowState _restoreWindowState;
    private Rectangle _restoreBounds;
    private bool _restoreTopMost;

    public CymeZoFullscreenForm()
    {
        AppIconHelper.ApplyTo(this);
    }

    public bool IsFullScreen => _isFullScreen;

    public event EventHandler? FullScreenChanged;

    public void ToggleFullScreen()
    {
        SetFullScreen(!_isFullScreen);
    }

    public void SetFullScreen(bool enabled)
    {
        if (enabled == _isFullScreen) return;

        if (enabled)
        {
            _restoreBorderStyle = FormBorderStyle;
            _restoreWindowState = WindowState;
            // While the window is maximized or minimized, Bounds describes that state, so
            // RestoreBounds supplies the normal-size rectangle to return to.
            _restoreBounds = WindowState == FormWindowState.Normal ? Bounds : RestoreBounds;
            _restoreTopMost = TopMost;

            SuspendLayout();
            WindowState = FormWindowState.Normal;
            FormBorderStyle = FormBorderStyle.None;
            TopMost = true;
            // Screen.FromControl picks the monitor holding most of the form, and its full Bounds
            // rather than WorkingArea also covers the taskbar.
            Bounds = Screen.FromControl(this).Bounds;
            ResumeLayout(performLayout: true);
            BringToFront();
            Activate();

            _isFullScreen = true;
            FullScreenChanged?.Invoke(this, EventArgs.Empty);
            return;
        }

        SuspendLayout();
        TopMost = _restoreTopMost;
        // The window goes to Normal first so the saved rectangle becomes its normal size; the
        // saved state is applied last, so a window that was maximized maximizes again.
        WindowState = FormWindowState.Normal;
        FormBorderStyle = _restoreBorderStyle;
        if (!_restoreBounds.IsEmpty) Bounds = _restoreBounds;
        WindowState = _restoreWindowState;
        ResumeLayout(performLayout: true);
        Activate();

        _isFullScreen = false;
        FullScreenChanged?.Invoke(this, EventArgs.Empty);
    }

    protected override bool ProcessCmdKey(ref Message msg, Keys keyData)
    {
        if (keyData == (Keys.Alt | Keys.Enter))
        {
            ToggleFullScreen();
            return true;
        }
        // Escape is taken only in full screen; otherwise it passes on to the base handling.
        if (keyData == Keys.Escape && _isFullScreen)
        {
            SetFullScreen(false);
            return true;
        }
        return base.ProcessCmdKey(ref msg, keyData);
    }
}
