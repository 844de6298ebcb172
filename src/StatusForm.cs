/*
 * Shows a small borderless, always-on-top badge in a screen corner that reports app state without
 * taking focus. The three public entry points are ShowState, ShowStatus and ShowNoteLine. Each one
 * moves to the UI thread, cancels any pending auto-hide, restyles the badge as a glyph or a text
 * line, resizes it, re-anchors it to the configured corner, and then shows it or raises it again.
 * The form owns the glyph image, both label fonts and both timers, and releases them in Dispose.
 * SetGlyph disposes every image it replaces. Activation is blocked three ways: through window
 * styles, through ShowWithoutActivation, and through the reply to WM_MOUSEACTIVATE.
 */
using System.Drawing.Drawing2D;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace SottoVox;

public sealed class StatusForm : Form
{
    // WS_EX_NOACTIVATE: never steals focus, even while shown. WS_EX_TOOLWINDOW: no taskbar button.
    private const int WS_EX_NOACTIVATE = 0x08000000;
    private const int WS_EX_TOOLWINDOW = 0x00000080;
    /// <summary>
    /// Set in CreateParams together with the TopMost property, so the window is topmost from the
    /// moment it is created.
    /// </summary>
    private const int WS_EX_TOPMOST = 0x00000008;
    // WM_MOUSEACTIVATE / MA_NOACTIVATE: a click on the badge is swallowed without activating SottoVox.
    private const int WM_MOUSEACTIVATE = 0x0021;
    private const int MA_NOACTIVATE = 3;
    private const int SW_SHOWNOACTIVATE = 4;

    private readonly Label _label;
    private readonly PictureBox _glyph;
    private readonly ToolTip _tip;
    private readonly System.Windows.Forms.Timer _animTimer;
    /// <summary>
    /// Index of the current Done animation frame. ShowState sets it to 1 and each tick advances it,
    /// ending at 3.
    /// </summary>
    private int _animStep;
    private readonly Font _labelBold = new("Segoe UI", 10f, System.Drawing.FontStyle.Bold);
    private readonly Font _labelItalic = new("Segoe UI", 10f, System.Drawing.FontStyle.Italic);
    private readonly System.Windows.Forms.Timer _hideTimer;
    /// <summary>
    /// Matched case-insensitively in PositionInCorner. Any value other than TopRight, TopLeft or
    /// BottomLeft places the badge bottom-right.
    /// </summary>
    private readonly string _corner;
    private readonly bool _transparentBadge;

    private const int GlyphHeight = 18;
    private const int MaxLineWidth = 520;
    /// <summary>
    /// Resting size of the glyph and status badges. ShowNoteLine widens the badge from this size
    /// but never makes it narrower than this width and never changes its height.
    /// </summary>
    private static readonly Size BadgeSize = new(108, 38);

    public StatusForm(string corner, bool transparentBadge = false)
    {
        // A null, empty or whitespace corner name falls back to bottom-right.
        _corner = string.IsNullOrWhiteSpace(corner) ? "BottomRight" : corner;
        _transparentBadge = transparentBadge;
        if (_transparentBadge)
        {
            // With black as the transparency key, every black pixel of the form is see-through,
            // including the plain black background set below. Only the glyph, the text and the
            // dark-red error background stay visible.
            BackColor = System.Drawing.Color.Black;
            TransparencyKey = System.Drawing.Color.Black;
        }
        FormBorderStyle = FormBorderStyle.None;
        StartPosition = FormStartPosition.Manual;
        ShowInTaskbar = false;
        TopMost = true;
        BackColor = System.Drawing.Color.Black;
        ForeColor = System.Drawing.Color.White;
        Padding = new Padding(2);
        Size = BadgeSize;

        _label = new Label
        {
            Dock = DockStyle.Fill,
            TextAlign = System.Drawing.ContentAlignment.MiddleLeft,
            Font = _labelBold,
            ForeColor = System.Drawing.Color.White,
            BackColor = System.Drawing.Color.Transparent,
            AutoEllipsis = true,
            Text = "SottoVox Ready"
        };
        // Flat vector glyph drawn by the app instead of an emoji.
        _glyph = new PictureBox
        {
            SizeMode = PictureBoxSizeMode.Zoom,
            BackColor = System.Drawing.Color.Transparent,
            Dock = DockStyle.None,
            Visible = false
        };
        Controls.Add(_glyph);
        _tip = new ToolTip { InitialDelay = 150, ReshowDelay = 100, AutoPopDelay = 8000 };
        // Short tick animation for the Done confirmation (~0.8 s); other states show a
        // static glyph.
        _animTimer = new System.Windows.Forms.Timer { Interval = 260 };
        // Started from ShowState with the step at 1. The first tick shows frame 2. The second tick
        // reaches step 3, stops the timer and shows frame 3 if it exists. A null frame stops the
        // animation and leaves the previous frame in place.
        _animTimer.Tick += (_, _) =>
        {
            _animStep++;
            var frame = Glyphs.DoneFrame(_animStep);
            if (_animStep >= 3 || frame == null)
            {
                _animTimer.Stop();
                if (frame != null)
                {
                    SetGlyph(frame);
                }
            }
            else
            {
                SetGlyph(frame);
            }
        };
        _tip.SetToolTip(this, "SottoVox");
        _tip.SetToolTip(_glyph, "SottoVox");
        Controls.Add(_label);
        // Each Show method sets the interval per call. A tick stops the timer before hiding, so
        // the badge is hidden once and the timer does not fire again.
        _hideTimer = new System.Windows.Forms.Timer();
        _hideTimer.Tick += (_, _) =>
        {
            _hideTimer.Stop();
            Visible = false;
        };

        // Force handle creation so P/Invoke (SetWindowPos) works before first show.
        _ = Handle;
        // Placing the form now means the first Visible = true already appears in the chosen
        // corner.
        PositionInCorner();
    }

    /// <summary>
    /// Assigns the new image before disposing the old one, so the PictureBox never holds a disposed
    /// image. The glyph owns the image from then on, until the next swap or Dispose.
    /// </summary>
    private void SetGlyph(System.Drawing.Image image)
    {
        var old = _glyph.Image;
        _glyph.Image = image;
        old?.Dispose();
        FitGlyph();
    }

    /// <summary>Keeps the mark centred inside the badge, preserving its aspect ratio.</summary>
    private void FitGlyph()
    {
        var image = _glyph.Image;
        // A zero-height image is skipped to avoid dividing by zero in the aspect-ratio step below.
        if (image == null || image.Height <= 0)
        {
            return;
        }
        // Falls back to the fixed badge size while the client area has not yet been laid out.
        var badgeW = ClientSize.Width > 0 ? ClientSize.Width : BadgeSize.Width;
        var badgeH = ClientSize.Height > 0 ? ClientSize.Height : BadgeSize.Height;
        var h = Math.Min(GlyphHeight, badgeH);
        // Example: a 40x20 image in a 108x38 badge gives h = 18 and w = round(18 × 2) = 36. The
        // target is then (36, 10, 36, 18). Math.Max keeps a very narrow image at least one pixel
        // wide.
        var w = Math.Max(1, (int)Math.Round(h * (image.Width / (double)image.Height)));
        var target = new System.Drawing.Rectangle((badgeW - w) / 2, (badgeH - h) / 2, w, h);
        // Bounds are reassigned only when they differ, which avoids a needless relayout.
        if (_glyph.Bounds != target)
        {
            _glyph.Bounds = target;
        }
    }

    private void ApplyRoundedCorners()
    {
        using var path = new GraphicsPath();
        var bounds = ClientRectangle;
        if (bounds.Width <= 0 || bounds.Height <= 0)
        {
            return;
        }
        // For the default 108x38 badge, each corner arc sits in a 20x20 square. A form smaller
        // than 20 pixels on a side uses its short side instead.
        var radius = Math.Min(20, Math.Min(bounds.Width, bounds.Height));
        path.AddArc(bounds.X, bounds.Y, radius, radius, 180, 90);
        path.AddArc(bounds.Right - radius, bounds.Y, radius, radius, 270, 90);
        path.AddArc(bounds.Right - radius, bounds.Bottom - radius, radius, radius, 0, 90);
        path.AddArc(bounds.X, bounds.Bottom - radius, radius, radius, 90, 90);
        path.CloseFigure();
        // The old region is disposed only after the new one is assigned, so the form is never left
        // holding a disposed region.
        var previous = Region;
        Region = new Region(path);
        previous?.Dispose();
    }

    /// <summary>
    /// Every size change, including those made by the Show methods, rebuilds the rounded clipping
    /// region so the corners match the new width.
    /// </summary>
    protected override void OnResize(EventArgs e)
    {
        base.OnResize(e);
        ApplyRoundedCorners();
    }

    /// <summary>Never take foreground activation (the badge must not disturb the user's app).</summary>
    protected override bool ShowWithoutActivation => true;

    /// <summary>
    /// Read when the window handle is created, which the constructor forces. The styles are
    /// therefore in place before the first show.
    /// </summary>
    protected override CreateParams CreateParams
    {
        get
        {
            var cp = base.CreateParams;
            cp.ExStyle |= WS_EX_NOACTIVATE | WS_EX_TOOLWINDOW | WS_EX_TOPMOST;
            return cp;
        }
    }

    /// <summary>
    /// Answers the mouse-activation query itself without default handling, so clicks never activate
    /// the form. Every other message goes to the base window procedure.
    /// </summary>
    protected override void WndProc(ref Message m)
    {
        if (m.Msg == WM_MOUSEACTIVATE)
        {
            m.Result = (nint)MA_NOACTIVATE;
            return;
        }
        base.WndProc(ref m);
    }

    /// <summary>
    /// Shows a known state as a glyph badge with a tooltip. If Glyphs.Badge returns null, the state
    /// name is handed to ShowStatus and shown as text instead.
    /// </summary>
    public void ShowState(string state, int? autoHideMs = null, bool isError = false)
    {
        // Calls from other threads are queued on the UI thread with BeginInvoke and return at
        // once, before the badge changes.
        if (InvokeRequired)
        {
            BeginInvoke(() => ShowState(state, autoHideMs, isError));
            return;
        }
        // Stopping first means a new state cancels a hide scheduled by an earlier call.
        _hideTimer.Stop();
        _label.Font = _labelBold;
        // Resets any extra width left behind by ShowNoteLine.
        Size = BadgeSize;
        // Flat badge glyph drawn by the app (see Glyphs) rather than an emoji character.
        var badge = Glyphs.Badge(state);
        if (badge != null)
        {
            // Skipped when that exact image object is already shown. A repeated call then neither
            // swaps the image nor restarts the animation.
            if (!ReferenceEquals(_glyph.Image, badge))
            {
                SetGlyph(badge);
                // Stops any running Done animation so that a later frame cannot overwrite the
                // glyph of a different state.
                _animTimer.Stop();
                if (state == "done")
                {
                    // The first frame appears at once, and the timer continues from step 1.
                    _animStep = 1;
                    if (Glyphs.DoneFrame(1) is { } firstFrame)
                    {
                        SetGlyph(firstFrame);
                    }
                    _animTimer.Start();
                }
            }
            _label.Visible = false;
            _glyph.Visible = true;
            var tip = state switch
            {
                "listening" => "Listening",
                "transcribing" => "Transcribing",
                "done" => "Done",
                "error" => "Something went wrong",
                _ => state
            };
            _tip.SetToolTip(_glyph, tip);
            _tip.SetToolTip(this, tip);
            BackColor = isError ? System.Drawing.Color.FromArgb(72, 0, 0) : System.Drawing.Color.Black;
        }
        else
        {
            // Unknown state name — fall back to the text badge, naming the state.
            ShowStatus(state, autoHideMs, isError);
            return;
        }
        PositionInCorner();
        if (!Visible)
        {
            Visible = true;
        }
        else
        {
            // When the badge is already visible, this re-asserts the topmost z-order and shows it
            // without activating it. The size and location just set are kept.
            SetWindowPos(Handle, HWND_TOPMOST, 0, 0, 0, 0, SWP_NOSIZE | SWP_NOMOVE | SWP_NOACTIVATE | SWP_SHOWWINDOW);
        }
        // The pattern matches only a positive value. Null, zero or a negative value leave the
        // badge up until the next call.
        if (autoHideMs is > 0)
        {
            _hideTimer.Interval = autoHideMs.Value;
            _hideTimer.Start();
        }
    }

    /// <summary>
    /// Text-only counterpart of ShowState. It hides the glyph and shows the text in bold at the
    /// fixed badge size. Text too long for the badge is cut with an ellipsis by the label.
    /// </summary>
    public void ShowStatus(string text, int? autoHideMs = null, bool isError = false)
    {
        if (InvokeRequired)
        {
            BeginInvoke(() => ShowStatus(text, autoHideMs, isError));
            return;
        }
        _hideTimer.Stop();
        _label.Font = _labelBold;
        Size = BadgeSize;
        _glyph.Visible = false;
        _label.Visible = true;
        _label.Text = text;
        BackColor = isError ? System.Drawing.Color.FromArgb(72, 0, 0) : System.Drawing.Color.Black;
        PositionInCorner();
        if (!Visible)
        {
            Visible = true;
        }
        else
        {
            SetWindowPos(Handle, HWND_TOPMOST, 0, 0, 0, 0, SWP_NOSIZE | SWP_NOMOVE | SWP_NOACTIVATE | SWP_SHOWWINDOW);
        }
        if (autoHideMs is > 0)
        {
            _hideTimer.Interval = autoHideMs.Value;
            _hideTimer.Start();
        }
    }

    /// <summary>
    /// Shows one transcript line (the "subtitles" UI). Replaces the previous line in place —
    /// the badge grows only as wide as the text needs (capped), so it stays discreet.
    /// <paramref name="provisional"/> renders the line italic, the classic "not final yet"
    /// subtitle look.
    /// </summary>
    public void ShowNoteLine(string text, int? autoHideMs = null, bool isError = false, bool provisional = false)
    {
        if (InvokeRequired)
        {
            BeginInvoke(() => ShowNoteLine(text, autoHideMs, isError, provisional));
            return;
        }
        _hideTimer.Stop();
        _glyph.Visible = false;
        _label.Visible = true;
        _label.Font = provisional ? _labelItalic : _labelBold;
        // Error lines get a "! " prefix unless the text already starts with '!', so the marker is
        // never doubled.
        _label.Text = isError && !text.StartsWith('!') ? "! " + text : text;
        BackColor = isError ? System.Drawing.Color.FromArgb(72, 0, 0) : System.Drawing.Color.Black;

        // Size the badge to the text (bounded): measure the line, add padding, keep a floor
        // so the corner stays consistent, cap so a long line is truncated with an ellipsis.
        var measured = TextRenderer.MeasureText(_label.Text, _label.Font);
        // Examples: a 300 px measurement gives 320. A 50 px measurement gives 70, which is raised
        // to 108. A 700 px measurement gives 720, which is capped at 520, and the label ellipsizes
        // the rest.
        Size = new Size(Math.Clamp(measured.Width + 20, BadgeSize.Width, MaxLineWidth), BadgeSize.Height);
        // Keeps the hidden glyph centred for the new width.
        FitGlyph();
        PositionInCorner();
        if (!Visible)
        {
            Visible = true;
        }
        else
        {
            SetWindowPos(Handle, HWND_TOPMOST, 0, 0, 0, 0, SWP_NOSIZE | SWP_NOMOVE | SWP_NOACTIVATE | SWP_SHOWWINDOW);
        }
        if (autoHideMs is > 0)
        {
            _hideTimer.Interval = autoHideMs.Value;
            _hideTimer.Start();
        }
    }

    private void PositionInCorner()
    {
        // Falls back to a 1920x1080 area when there is no primary screen.
        var area = Screen.PrimaryScreen?.WorkingArea ?? new System.Drawing.Rectangle(0, 0, 1920, 1080);
        var margin = 16;
        // Example: in a 1920x1040 working area, a 108x38 badge lands bottom-right at x = 1920 -
        // 108 - 16 = 1796 and y = 1040 - 38 - 16 = 986.
        var x = area.Right - Width - margin;
        var y = area.Bottom - Height - margin;
        if (_corner.Equals("TopRight", StringComparison.OrdinalIgnoreCase))
        {
            y = area.Top + margin;
        }
        else if (_corner.Equals("TopLeft", StringComparison.OrdinalIgnoreCase))
        {
            x = area.Left + margin;
            y = area.Top + margin;
        }
        else if (_corner.Equals("BottomLeft", StringComparison.OrdinalIgnoreCase))
        {
            x = area.Left + margin;
        }
        Location = new System.Drawing.Point(x, y);
    }

    /// <summary>
    /// The special insert-after handle that SetWindowPos treats as the topmost band.
    /// </summary>
    private static readonly IntPtr HWND_TOPMOST = new(-1);
    private const uint SWP_NOSIZE = 0x0001;
    private const uint SWP_NOMOVE = 0x0002;
    private const uint SWP_NOACTIVATE = 0x0010;
    private const uint SWP_SHOWWINDOW = 0x0040;

    [DllImport("user32.dll")]
    private static extern bool SetWindowPos(IntPtr hWnd, IntPtr hWndInsertAfter, int x, int y, int cx, int cy, uint flags);

    /// <summary>
    /// The timers are disposed first, so no tick can reach the controls or images after they are
    /// released.
    /// </summary>
    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            _hideTimer.Dispose();
            _animTimer.Dispose();
            _tip.Dispose();
            // The PictureBox does not dispose its image, so it is taken first and disposed after.
            var glyphImage = _glyph.Image;
            _glyph.Dispose();
            glyphImage?.Dispose();
            _label.Dispose();
            _labelBold.Dispose();
            _labelItalic.Dispose();
        }
        base.Dispose(disposing);
    }
}
