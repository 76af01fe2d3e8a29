using System.Drawing;
using System.Windows.Forms;

namespace StepGeomChecker;

/// <summary>
/// The look of a button: the main action, an ordinary action, or a button of the view rail.
/// </summary>
internal enum UiButtonKind
{
    Primary,
    Secondary,
    Rail
}

/// <summary>
/// A flat button whose colours UiTheme.ApplyButtonVisual sets.
/// </summary>
internal class UiButton : Button
{
    public UiButton()
    {
        FlatStyle = FlatStyle.Flat;
        UseVisualStyleBackColor = false;
        Cursor = Cursors.Hand;
    }
}

/// <summary>
/// A panel drawn as a card: a filled rectangle with a one-pixel border and an optional shadow.
/// </summary>
internal class UiCardPanel : Panel
{
    private Color _fillColor = UiTheme.PanelBackground;
    private Color _borderColor = UiTheme.Border;
    private bool _drawShadow;

    public UiCardPanel()
    {
        SetStyle(ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer | ControlStyles.ResizeRedraw | ControlStyles.UserPaint, true);
        BackColor = _fillColor;
    }

    public Color FillColor
    {
        get => _fillColor;
        set { _fillColor = value; BackColor = value; Invalidate(); }
    }

    public Color BorderColor
    {
        get => _borderColor;
        set { _borderColor = value; Invalidate(); }
    }

    public bool DrawShadow
    {
        get => _drawShadow;
        set { _drawShadow = value; Invalidate(); }
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        base.OnPaint(e);
        Rectangle r = ClientRectangle;
        if (r.Width <= 1 || r.Height <= 1)
            return;

        if (_drawShadow)
        {
            using var shadow = new Pen(Color.FromArgb(40, 30, 54, 77));
            e.Graphics.DrawLine(shadow, r.Left + 1, r.Bottom - 1, r.Right - 1, r.Bottom - 1);
            r.Height -= 1;
        }

        using var border = new Pen(_borderColor);
        e.Graphics.DrawRectangle(border, r.X, r.Y, r.Width - 1, r.Height - 1);
    }
}

/// <summary>
/// The window's colours and fonts, and the helpers that give controls that look.
/// </summary>
internal static class UiTheme
{
    public static Color AppBackground { get; } = Color.FromArgb(238, 244, 249);
    public static Color PanelBackground { get; } = Color.White;
    public static Color Border { get; } = Color.FromArgb(216, 229, 239);
    public static Color Text { get; } = Color.FromArgb(32, 48, 60);
    public static Color MutedText { get; } = Color.FromArgb(106, 127, 145);
    public static Color Accent { get; } = Color.FromArgb(37, 122, 204);
    public static Color AccentSoft { get; } = Color.FromArgb(222, 237, 252);
    public static Color ViewChromeBackground { get; } = Color.FromArgb(24, 28, 33);

    public static Font UiFont { get; } = new Font("Segoe UI", 9f);
    public static Font UiFontTitle { get; } = new Font("Segoe UI", 11f, FontStyle.Bold);

    /// <summary>
    /// Colours a button for its kind; an active button (a toggle that is on) takes the accent.
    /// </summary>
    public static void ApplyButtonVisual(Button b, UiButtonKind kind, bool active = false)
    {
        b.FlatStyle = FlatStyle.Flat;
        b.UseVisualStyleBackColor = false;
        b.Font = UiFont;
        b.FlatAppearance.BorderSize = 1;

        if (kind == UiButtonKind.Primary || active)
        {
            b.BackColor = kind == UiButtonKind.Primary ? Accent : AccentSoft;
            b.ForeColor = kind == UiButtonKind.Primary ? Color.White : Accent;
            b.FlatAppearance.BorderColor = Accent;
        }
        else
        {
            b.BackColor = kind == UiButtonKind.Rail ? AppBackground : PanelBackground;
            b.ForeColor = Text;
            b.FlatAppearance.BorderColor = Border;
        }
    }

    public static void ApplyInput(Control c)
    {
        c.Font = UiFont;
        c.BackColor = PanelBackground;
        c.ForeColor = Text;
    }

    public static void ApplyLabel(Label l, bool secondary = false)
    {
        l.Font = UiFont;
        l.ForeColor = secondary ? MutedText : Text;
        l.BackColor = Color.Transparent;
    }

    /// <summary>
    /// A check box drawn as a toggle button: the accent while checked, grey while disabled.
    /// </summary>
    public static void RefreshToggleCheckBox(CheckBox c)
    {
        c.Appearance = Appearance.Button;
        c.FlatStyle = FlatStyle.Flat;
        c.UseVisualStyleBackColor = false;
        c.Font = UiFont;
        c.FlatAppearance.BorderColor = c.Checked ? Accent : Border;
        c.BackColor = c.Checked ? AccentSoft : PanelBackground;
        c.ForeColor = !c.Enabled ? MutedText : c.Checked ? Accent : Text;
    }
}
