/*
 * Gives buttons, tool tiles, list rows and context menus a shared rounded, themed look that is
 * painted by hand. Attach records a theme and preview flag for each control in a weak table, walks
 * the control tree, and hooks mouse, key and focus events that update hover and pressed flags and
 * then repaint. The Paint, PaintTool and PaintRow entry points read that stored state and funnel
 * into Draw, which renders the pill, border, icon or lock mark, and caption. Controls must be
 * attached before they paint; otherwise the entry points return false.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Resources;
using System.Runtime.CompilerServices;
using System.Windows.Forms;
using PrinterQueueManager;
using UsbGuard;

internal static class SuiteButtons
{
    /// <summary>
    /// Weak keys let a control's state be collected with the control, so nothing needs detaching.
    /// </summary>
    static readonly ConditionalWeakTable<Control, State> states = new ConditionalWeakTable<Control, State>();
    static readonly Font labelFont = new Font("Leelawadee UI", 9.5F, FontStyle.Bold);

    sealed class State
    {
        internal SuiteHubForm.HubTheme Theme;
        internal Ui3Icon Icon;
        internal bool Preview, Attached, Hover, Down, Selected;
    }

    /// <summary>
    /// Measures with the bold font used for drawing, with default padding, so callers can size
    /// controls to the caption.
    /// </summary>
    internal static int CaptionWidth(string text)
    {
        return TextRenderer.MeasureText(text, labelFont).Width;
    }

    /// <summary>
    /// Passes the owner's theme and preview flag on to a child form; does nothing if the owner was
    /// never attached with a theme.
    /// </summary>
    internal static void AttachChild(Control owner, Form child)
    {
        State state;
        if (!states.TryGetValue(owner, out state) || state.Theme == null) return;
        child.BackColor = state.Theme.Card;
        child.ForeColor = state.Theme.Ink;
        Attach(child, state.Theme, state.Preview);
    }

    internal static void StyleMenu(ContextMenuStrip menu, Control owner)
    {
        State state;
        if (states.TryGetValue(owner, out state) && state.Theme != null) StyleMenu(menu, state.Theme);
    }

    /// <summary>
    /// Selected items get one flat colour because both gradient ends match. Only the items already
    /// in the menu get the ink colour.
    /// </summary>
    internal static void StyleMenu(ContextMenuStrip menu, SuiteHubForm.HubTheme theme)
    {
        menu.ShowImageMargin = false;
        menu.BackColor = theme.Card;
        menu.ForeColor = theme.Ink;
        menu.Renderer = new ToolStripProfessionalRenderer(new MenuColors(theme));
        foreach (ToolStripItem item in menu.Items) item.ForeColor = theme.Ink;
    }

    /// <summary>
    /// Skips the repaint when the flag is unchanged.
    /// </summary>
    internal static void Selected(Control control, bool value)
    {
        var state = states.GetOrCreateValue(control);
        if (state.Selected == value) return;
        state.Selected = value;
        control.Invalidate();
    }

    /// <summary>
    /// Does not invalidate, so the icon shows on the next repaint.
    /// </summary>
    internal static void Glyph(Control control, Ui3Icon icon)
    {
        states.GetOrCreateValue(control).Icon = icon;
    }

    /// <summary>
    /// Can be called again to change the theme: the stored state is updated and the tree walked
    /// again, while the Attached flag keeps handlers from being added twice.
    /// </summary>
    internal static void Attach(Control root, SuiteHubForm.HubTheme theme, bool preview = false)
    {
        var state = states.GetOrCreateValue(root);
        state.Theme = theme;
        state.Preview = preview;
        if (!state.Attached)
        {
            state.Attached = true;
            root.ControlAdded += delegate(object sender, ControlEventArgs e)
            {
                // Reads state at event time, so a control added after a theme change picks up the
                // newer theme.
                Attach(e.Control, state.Theme, state.Preview);
            };
            if (root is Button || root is IosButton || root is IosChip || root is IosQuickToolTile || root is IosShareActionCard)
            {
                {
                    Button button = root as Button;
                    // Only plain Buttons get flat style and the Paint hook. The other listed types
                    // still get the state tracking below.
                    if (button != null && !(button is ModernButton) && !(button is ThemedDialogButton))
                    {
                        button.FlatStyle = FlatStyle.Flat;
                        button.FlatAppearance.BorderSize = 0;
                        button.Paint += delegate(object sender, PaintEventArgs e) { Paint(button, e.Graphics); };
                    }
                }
                root.MouseEnter += delegate { state.Hover = true; root.Invalidate(); };
                // Leaving clears the pressed flag too, so dragging off the control does not keep
                // it looking pressed.
                root.MouseLeave += delegate { state.Hover = state.Down = false; root.Invalidate(); };
                // Only the left button counts as a press; any other button clears it.
                root.MouseDown += delegate(object sender, MouseEventArgs e) { state.Down = e.Button == MouseButtons.Left; root.Invalidate(); };
                root.MouseUp += delegate { state.Down = false; root.Invalidate(); };
                root.KeyDown += delegate(object sender, KeyEventArgs e) { if (e.KeyCode == Keys.Space) { state.Down = true; root.Invalidate(); } };
                root.KeyUp += delegate { state.Down = false; root.Invalidate(); };
                root.GotFocus += delegate { root.Invalidate(); };
                // Clears the pressed flag so a Space press interrupted by a focus change does not
                // stay drawn down.
                root.LostFocus += delegate { state.Down = false; root.Invalidate(); };
            }
        }
        foreach (Control child in root.Controls) Attach(child, theme, preview);
        root.Invalidate();
    }

    /// <summary>
    /// Returns false when there is no themed state or no caption, so the caller keeps its default
    /// painting.
    /// </summary>
    internal static bool Paint(Control button, Graphics g)
    {
        State state;
        if (!states.TryGetValue(button, out state) || state.Theme == null || string.IsNullOrEmpty(button.Text))
        {
            return false;
        }
        var iosButton = button as IosButton;
        var iosChip = button as IosChip;
        // A preview-mode disabled control, or an IosButton marked Locked, is drawn with the lock
        // mark and muted colours.
        bool nativeLocked = (state.Preview && !button.Enabled) || (iosButton != null && iosButton.Locked);
        var themed = button as ThemedDialogButton;
        bool primary = (themed != null && themed.SuitePrimary) || (iosButton != null && iosButton.Primary)
            || state.Selected || (iosChip != null && iosChip.Selected) || button.Name == "SuiteLicenseAction" || button.Name == "SummaryPrimary";
        // The background normally matches the parent. OverviewAction uses its own colour, and a
        // RoundedCardPanel parent supplies its fill colour.
        var fillSource = button.Parent == null ? state.Theme.Canvas : button.Parent.BackColor;
        if (button.Name == "OverviewAction") fillSource = button.BackColor;
        var rounded = button.Parent as RoundedCardPanel;
        if (rounded != null) fillSource = rounded.FillColor;
        // A colour that is not fully opaque would not give a solid clear, so the theme card colour
        // is used instead.
        g.Clear(fillSource.A == 255 ? fillSource : state.Theme.Card);
        Draw(g, button.ClientRectangle, button.Text, state.Theme, primary, nativeLocked, button.Enabled, state.Hover, state.Down, button.Focused,
            iosButton == null ? state.Icon : iosButton.Icon);
        return true;
    }

    /// <summary>
    /// Expects an IosQuickToolTile or IosShareActionCard. A share card always shows the Plus icon,
    /// and its subtitle joins its subtitle and badge text with a middle dot.
    /// </summary>
    internal static bool PaintTool(Control control, Graphics g)
    {
        State state;
        if (!states.TryGetValue(control, out state) || state.Theme == null) return false;
        var tile = control as IosQuickToolTile;
        var share = control as IosShareActionCard;
        string subtitle = tile != null ? tile.Subtitle : (share.Subtitle + " · " + share.BadgeText);
        bool locked = tile != null ? tile.Locked : share.Locked;
        Ui3Icon icon = tile != null ? tile.Icon : Ui3Icon.Plus;
        int subHeight = TextRenderer.MeasureText(g, subtitle, labelFont).Height;
        var rect = control.ClientRectangle;
        // The pill band is 40 px at 96 DPI (60 at 144), reduced so the subtitle line still fits.
        // The band and subtitle are then centred vertically as a group.
        int iconHeight = Math.Min(rect.Height - subHeight, (int)Math.Round(40 * g.DpiY / 96));
        int top = Math.Max(0, (rect.Height - iconHeight - subHeight) / 2);
        g.Clear(state.Theme.Card);
        Draw(g, new Rectangle(0, top, rect.Width, iconHeight), control.Text, state.Theme, false, locked, control.Enabled,
            state.Hover, state.Down, control.Focused, icon);
        TextRenderer.DrawText(g, subtitle, labelFont, new Rectangle(2, top + iconHeight, rect.Width - 4, subHeight), state.Theme.Muted,
            TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPrefix |
            TextFormatFlags.SingleLine | TextFormatFlags.EndEllipsis);
        return true;
    }

    /// <summary>
    /// Preview mode shows rows as locked. Rows never show pressed or focused states.
    /// </summary>
    internal static bool PaintRow(Control owner, Graphics g, Rectangle rect, string text, bool hover)
    {
        State state;
        if (!states.TryGetValue(owner, out state) || state.Theme == null) return false;
        Draw(g, rect, text, state.Theme, false, state.Preview, owner.Enabled, hover, false, false, Ui3Icon.None);
        return true;
    }

    static void Draw(Graphics g, Rectangle rect, string text, SuiteHubForm.HubTheme theme, bool accent, bool locked, bool enabled, bool hover, bool down, bool focused, Ui3Icon icon)
    {
        float scale = g.DpiX / 96f;
        // Caps the pill at 38 px per 96 DPI. For example, a 120×50 rect at 96 DPI gives height 38
        // and a pill at (1, 6) sized 117×37.
        int height = Math.Min(rect.Height - 2, (int)Math.Round(38 * scale));
        if (height < 4 || rect.Width < 4) return;
        var button = new Rectangle(rect.X + 1, rect.Y + (rect.Height - height) / 2, rect.Width - 3, height - 1);
        // AddArc treats radius as the arc's width, so the visible corner radius is half of it: at
        // most 10 px at 96 DPI.
        int radius = Math.Min(Math.Min(button.Width, button.Height), (int)Math.Round(20 * scale));
        bool nativeActive = enabled && !locked;
        // The fixed accent fill appears only on active accent controls. Locked or disabled
        // controls fall back to the soft card fill with muted text.
        var fill = nativeActive && accent ? Color.FromArgb(5, 99, 205) : theme.CardSoft;
        var foreground = nativeActive ? (accent ? Color.White : theme.Ink) : (theme.IsDark ? Color.FromArgb(199, 211, 228) : Color.FromArgb(65, 82, 104));
        // Pressing lightens twice as much as hovering.
        if (nativeActive && (hover || down)) fill = ControlPaint.Light(fill, down ? 0.18F : 0.09F);
        // Saved and restored in finally so the antialiasing change does not leak to the caller's
        // Graphics.
        var oldState = g.Save();
        try
        {
            g.SmoothingMode = SmoothingMode.AntiAlias;
            using (var path = new GraphicsPath())
            {
                path.AddArc(button.Left, button.Top, radius, radius, 180, 90);
                path.AddArc(button.Right - radius, button.Top, radius, radius, 270, 90);
                path.AddArc(button.Right - radius, button.Bottom - radius, radius, radius, 0, 90);
                path.AddArc(button.Left, button.Bottom - radius, radius, radius, 90, 90);
                path.CloseFigure();
                using (var brush = new SolidBrush(fill)) g.FillPath(brush, path);
                using (var border = new Pen(focused ? theme.Blue : theme.Border, focused ? 2 : 1)) g.DrawPath(border, path);
            }
            var content = Rectangle.Inflate(button, -2, 0);
            int iconSize = (int)Math.Round((locked ? 11 : 17) * scale);
            int width = TextRenderer.MeasureText(g, text, labelFont, Size.Empty, TextFormatFlags.NoPadding).Width;
            // The icon is drawn only if text, icon and gap fit. With content width 115, text 60
            // and icon 17, x = X + 17. The icon ends at X + 34, and the text, centred in the
            // shifted area, starts at X + 38.
            if ((locked || icon != Ui3Icon.None) && content.Width >= width + iconSize + 6)
            {
                int x = content.X + (content.Width - width - iconSize - 4) / 2;
                int top = content.Y + (content.Height - iconSize) / 2;
                if (!locked)
                {
                    Ui3IconPainter.DrawIcon(g, icon, new RectangleF(x, top, iconSize, iconSize), foreground);
                }
                else using (var pen = new Pen(foreground, Math.Max(1, scale)))
                {
                    // The lock is a half-arc shackle above a rectangle body, 11 px at 96 DPI,
                    // drawn in the text colour.
                    g.DrawArc(pen, x + 2, top, iconSize - 5, iconSize - 4, 180, 180);
                    g.DrawRectangle(pen, x + 1, top + iconSize / 3, iconSize - 3, iconSize * 2 / 3);
                }
                // Moves the text area past the icon and its 4 px gap, so centring the text keeps
                // the pair centred.
                content.X += iconSize + 4;
                content.Width -= iconSize + 4;
            }
            TextRenderer.DrawText(g, text, labelFont, content, foreground,
                TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPrefix |
                TextFormatFlags.EndEllipsis | TextFormatFlags.WordBreak | TextFormatFlags.NoPadding);
        }
        finally { g.Restore(oldState); }
    }

    /// <summary>
    /// Colour table for ToolStripProfessionalRenderer. It reads the theme it was given when
    /// created, so StyleMenu must be called again after the theme changes.
    /// </summary>
    sealed class MenuColors : ProfessionalColorTable
    {
        readonly SuiteHubForm.HubTheme theme;
        internal MenuColors(SuiteHubForm.HubTheme theme) { this.theme = theme; }
        public override Color ToolStripDropDownBackground { get { return theme.Card; } }
        public override Color MenuItemSelected { get { return theme.CardSoft; } }
        public override Color MenuItemSelectedGradientBegin { get { return theme.CardSoft; } }
        public override Color MenuItemSelectedGradientEnd { get { return theme.CardSoft; } }
        public override Color MenuItemBorder { get { return theme.Blue; } }
        public override Color MenuBorder { get { return theme.Border; } }
    }
}
