/*
 * Wraps a Windows Forms ListView in a host panel and replaces its native vertical scrollbar with a
 * themed, painted rail. The list is sized to the whole host but sits inside a narrower viewport
 * panel, which clips the native scrollbar and any partial bottom row, and the rail panel is placed
 * where that scrollbar would be. SyncRail recomputes this layout on size, visibility and paint
 * changes. The rail's mouse handlers turn clicks, drags and wheel turns into TopItem changes or
 * native wheel messages.
 */
using System;
using System.Windows.Forms;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Linq;
using System.Runtime.InteropServices;
using global::System.Security.Cryptography;
using System.Collections.Generic;

internal sealed class CareResults : ListView
{
    /// <summary>
    /// With GetCountPerPage this asks the native list how many rows fit in its visible area.
    /// </summary>
    [DllImport("user32.dll", EntryPoint = "SendMessage")]
    private static extern IntPtr SendMessage(IntPtr window, int message, IntPtr w, IntPtr l);
    private const int GetCountPerPage = 0x1028;

    private SuiteHubForm.HubTheme palette;
    /// <summary>
    /// Painted replacement for the list's vertical scrollbar; SyncRail shows it only while rows
    /// overflow, and it reports itself to accessibility tools as a scroll bar.
    /// </summary>
    internal readonly Panel Rail = new Panel { Visible = false, TabStop = false,
        AccessibleName = "เลื่อนผลตรวจ", AccessibleRole = AccessibleRole.ScrollBar };
    private int dragOffset;
    private bool dragging;
    private int Page
    {
        // Clamped to at least 1 so a page click always moves and thumb sizing never works from a
        // zero page.
        get { return Math.Max(1, (int)SendMessage(Handle, GetCountPerPage, IntPtr.Zero, IntPtr.Zero)); }
    }

    internal readonly Panel Host = new Panel { Dock = DockStyle.Fill, TabIndex = 2 };
    /// <summary>
    /// Parent of the list; being smaller than the list, it hides the native scrollbar and any
    /// partly visible bottom row.
    /// </summary>
    private readonly Panel viewport = new Panel();

    internal CareResults()
    {
        DoubleBuffered = true;
        viewport.Controls.Add(this);
        Host.Controls.AddRange(new Control[] { viewport, Rail });
        // The list always takes the full host size, so its native scrollbar lies under the
        // viewport's cut-off edge.
        Host.ClientSizeChanged += delegate { Size = Host.ClientSize; SyncRail(); };

        Rail.Paint += PaintRail;
        Rail.MouseDown += delegate(object sender, MouseEventArgs e) {
            if (e.Button != MouseButtons.Left || Items.Count == 0) return;
            // Clicking the rail hands keyboard focus to the list so the next
            // arrow or paging key scrolls it.
            Focus();

            var thumb = Thumb();
            // A click outside the thumb pages by one screen: with top row 40 and 10 visible rows
            // it jumps to 30 above the thumb or 50 below it, clamped by ScrollToRow.
            if (e.Y < thumb.Top || e.Y >= thumb.Bottom) {
                ScrollToRow(TopItem.Index + (e.Y < thumb.Top ? -Page : Page));
                return;
            }
            // Remembering where the thumb was grabbed keeps it under the pointer instead of
            // snapping its top to the cursor, and capture keeps moves arriving after the pointer
            // leaves the rail.
            dragOffset = e.Y - thumb.Top;
            dragging = true;
            Rail.Capture = true;
        };
        Rail.MouseMove += delegate(object sender, MouseEventArgs e) {
            if (!dragging) return;
            var thumb = Thumb();
            int travel = Rail.Height - thumb.Height;
            if (travel > 0)
                ScrollToRow((int)Math.Round((e.Y - dragOffset) * (double)Math.Max(0, Items.Count - Page) / travel));
        };
        Rail.MouseUp += delegate { Rail.Capture = false; dragging = false; };
        // Losing capture any other way also ends the drag, so the thumb returns to the muted
        // colour.
        Rail.MouseCaptureChanged += delegate { dragging = false; };
        Rail.MouseWheel += delegate(object sender, MouseEventArgs e) {
            // The wheel delta goes into the high word of wParam, so the list scrolls by its own
            // native wheel step.
            SendMessage(Handle, 0x020A /*WM_MOUSEWHEEL*/, (IntPtr)(e.Delta << 16), IntPtr.Zero);
        };
    }

    private void ScrollToRow(int index)
    {
        if (Items.Count == 0) return;
        // Clamps to 0 through Items.Count minus Page; with fewer rows than a page that upper bound
        // is negative and row 0 wins.
        TopItem = Items[Math.Max(0, Math.Min(Items.Count - Page, index))];
        Rail.Invalidate();
    }

    private Rectangle Thumb()
    {
        int page = Page;
        int total = Math.Max(1, Items.Count);
        // Height follows the visible share, at least 32 pixels and at most the rail: 10 of 100
        // rows on a 300-pixel rail gives 30, raised to 32.
        int h = Math.Min(Rail.Height, Math.Max(32, (int)(Rail.Height * (double)page / total)));
        int top = TopItem == null ? 0 : TopItem.Index;
        int y = (int)Math.Round((Rail.Height - h) * (double)top / Math.Max(1, total - page));
        // The Min keeps the thumb inside the rail when the top row lies past the last full page;
        // the rectangle is then inset 4 pixels at the sides and 2 at top and bottom.
        return new Rectangle(4, Math.Min(y, Rail.Height - h) + 2, Math.Max(4, Rail.Width - 8), Math.Max(4, h - 4));
    }

    private void PaintRail(object sender, PaintEventArgs e)
    {
        if (palette == null || !IsHandleCreated || Items.Count == 0) return;
        e.Graphics.SmoothingMode = SmoothingMode.AntiAlias;
        using (GraphicsPath path = SuiteHubForm.RoundedRect(Thumb(), 4))
        using (SolidBrush brush = new SolidBrush(dragging ? palette.Blue : palette.Muted))
            e.Graphics.FillPath(brush, path);
    }

    // Rail and host take the card-field tone so the list's own frame never
    // contrasts against the surrounding panel.
    internal void SetPalette(SuiteHubForm.HubTheme theme)
    {
        // Until this runs, PaintRail draws nothing.
        palette = theme;
        Host.BackColor = Rail.BackColor = theme.Card;
        SyncRail();
    }

    internal void SyncRail()
    {
        if (Rail == null || Rail.IsDisposed || Host.IsDisposed || viewport.IsDisposed) return;
        // The width the native vertical scrollbar takes becomes the rail width; with no handle yet
        // it counts as zero.
        int w = IsHandleCreated ? Width - ClientSize.Width : 0;
        bool overflow = w > 0 && Items.Count > 0 && !SystemInformation.HighContrast;
        int ih = overflow ? GetItemRect(0).Height : 0;
        // The viewport height is cut to whole rows: a 250-pixel list with 24-pixel rows shows 240
        // pixels; without overflow the full height is kept.
        int qh = (ih > 0 && Height >= ih) ? Height - Height % ih : Height;
        // Without overflow the viewport spans the full list width, so in high contrast the native
        // scrollbar stays usable.
        viewport.Size = new Size(overflow ? ClientSize.Width : Width, qh);
        if (overflow) Rail.SetBounds(viewport.Right, 0, w, ClientSize.Height);
        if (Rail.Visible != overflow) Rail.Visible = overflow;
        if (overflow) Rail.Invalidate();
    }

    protected override void OnVisibleChanged(EventArgs e)
    {
        base.OnVisibleChanged(e);
        SyncRail();
    }

    protected override void OnSizeChanged(EventArgs e)
    {
        base.OnSizeChanged(e);
        SyncRail();
    }

    protected override void WndProc(ref Message m)
    {
        base.WndProc(ref m);
        if (m.Msg != 0x000F /*WM_PAINT*/ || Rail == null || Rail.IsDisposed || !IsHandleCreated) return;
        // Each paint rechecks whether the rail should show, catching item changes that raise no
        // size event; otherwise the rail is redrawn so the thumb follows keyboard and wheel
        // scrolling.
        if (Rail.Visible != (Width > ClientSize.Width && Items.Count > 0 && Visible && !SystemInformation.HighContrast))
        { SyncRail(); return; }
        if (Rail.Visible) Rail.Invalidate();
    }
}
