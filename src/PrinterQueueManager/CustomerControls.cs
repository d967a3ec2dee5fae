/*
 * The owner-drawn controls of the customer window that the kit does not hold: the hero card with
 * its action button and three-step progress, the care-setting row with an icon tile and a switch
 * or a value, the search field, the licence badge, the shop logo box and the QR mini card. Each
 * is built on its nearest kit control (IosCard, IosTextField, IosStatusPill, Ui3BrandLogoBox,
 * Ui3QrCardBox) and takes its colours, fonts and scaling from IosTheme at paint time, so a theme
 * switch only needs a repaint.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace PrinterQueueManager
{
    /// <summary>
    /// Status card at the top of the printer page: a tone-tinted icon disc, title and subtitle in
    /// the style of StatusHeader, an optional repair progress of three steps, and the primary
    /// action button along the bottom.
    /// </summary>
    public class IosHeroCard : IosCard
    {
        public IosTone Tone { get; set; }
        public Ui3Icon StatusIcon { get; set; }
        public string Title { get; set; }
        public string Subtitle { get; set; }
        public string ProgressText { get; set; }
        /// <summary>0 shows no progress; 1 to 3 fills that many of the three step bars.</summary>
        public int ProgressStep { get; set; }
        public IosButton ActionButton { get; private set; }

        public IosHeroCard()
        {
            Title = ""; Subtitle = ""; ProgressText = "";
            Tone = IosTone.Accent; StatusIcon = Ui3Icon.Printer;
            Highlight = true;
            ActionButton = new IosButton { Primary = true, Height = IosTheme.Px(38), Radius = IosTheme.Px(11) };
            ActionButton.TextChanged += delegate { PerformLayout(); };
            Controls.Add(ActionButton);
        }

        protected override void OnLayout(LayoutEventArgs e)
        {
            base.OnLayout(e);
            int pad = IosTheme.Px(16);
            int w = TextRenderer.MeasureText(ActionButton.Text ?? "", IosTheme.F(10f, true)).Width + IosTheme.Px(40);
            ActionButton.SetBounds(pad, Height - pad - ActionButton.Height, Math.Min(Math.Max(w, IosTheme.Px(150)), Math.Max(10, Width - 2 * pad)), ActionButton.Height);
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            HighlightColor = IosTheme.Blend(IosTheme.ToneColor(Tone), IosTheme.Surface, 0.45f);
            // The button clears its corners with this control's colour, which must be the card's.
            if (BackColor != IosTheme.Surface) BackColor = IosTheme.Surface;
            base.OnPaint(e);
            Graphics g = e.Graphics;
            g.SmoothingMode = SmoothingMode.AntiAlias;
            int pad = IosTheme.Px(16), disc = IosTheme.Px(40);
            Rectangle icon = new Rectangle(pad, pad, disc, disc);
            using (var b = new SolidBrush(IosTheme.ToneSoft(Tone))) g.FillEllipse(b, icon);
            int ip = IosTheme.Px(10);
            Ui3IconPainter.DrawIcon(g, StatusIcon, new RectangleF(icon.X + ip, icon.Y + ip, disc - 2 * ip, disc - 2 * ip), IosTheme.ToneText(Tone));

            int x = icon.Right + IosTheme.Px(12);
            int tw = Math.Max(10, Width - x - pad);
            TextFormatFlags one = TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine | TextFormatFlags.EndEllipsis;
            Font tf = IosTheme.F(IosTheme.Compact ? 12f : 13f, true), sf = IosTheme.F(9f, false);
            int th = TextRenderer.MeasureText(g, "Ag", tf).Height;
            TextRenderer.DrawText(g, Title, tf, new Rectangle(x, pad - IosTheme.Px(2), tw, th), IosTheme.TextPrimary, one);
            int y = pad - IosTheme.Px(2) + th + IosTheme.Px(2);
            // The subtitle wraps into the room left above the button (or above the progress line).
            int bottom = ActionButton.Top - IosTheme.Px(ProgressStep > 0 ? 30 : 6);
            if (bottom > y)
                TextRenderer.DrawText(g, Subtitle, sf, new Rectangle(x, y, tw, bottom - y), IosTheme.TextSecondary,
                    TextFormatFlags.NoPrefix | TextFormatFlags.WordBreak | TextFormatFlags.EndEllipsis | TextFormatFlags.TextBoxControl);

            if (ProgressStep > 0)
            {
                // Three equal bars; the first ProgressStep of them take the tone colour.
                int py = ActionButton.Top - IosTheme.Px(24), bw = (tw - 2 * IosTheme.Px(6)) / 3, bh = IosTheme.Px(5);
                for (int i = 0; i < 3; i++)
                {
                    Color c = i < ProgressStep ? IosTheme.ToneColor(Tone) : IosTheme.Separator;
                    using (GraphicsPath p = IosTheme.Round(new RectangleF(x + i * (bw + IosTheme.Px(6)), py, bw, bh), bh / 2f))
                    using (var b = new SolidBrush(c)) g.FillPath(b, p);
                }
                TextRenderer.DrawText(g, ProgressText, IosTheme.F(8.5f, false), new Rectangle(x, py + bh + IosTheme.Px(2), tw, IosTheme.Px(16)), IosTheme.ToneText(Tone), one);
            }
        }
    }

    /// <summary>
    /// One row of the care card: a tinted icon tile, the title and, at the right, either the
    /// switch or the value text with a chevron. A locked row hides its switch and shows a lock,
    /// and the row's Click then belongs to the caller (which opens the licence).
    /// </summary>
    public class IosSettingRow : Control
    {
        readonly Ui3Icon _icon;
        readonly Color _iconColor;
        bool _locked, _hover;
        string _value = "";
        public IosSwitch Switch { get; private set; }
        public bool ShowSeparator { get; set; }
        public string ValueText { get { return _value; } set { _value = value ?? ""; Invalidate(); } }
        public bool Locked
        {
            get { return _locked; }
            set { _locked = value; if (Switch != null) Switch.Visible = !value; Invalidate(); }
        }

        public IosSettingRow(string title, Ui3Icon icon, Color iconColor, bool hasSwitch)
        {
            Text = title; _icon = icon; _iconColor = iconColor;
            Height = IosTheme.Px(IosTheme.RowH);
            Cursor = hasSwitch ? Cursors.Default : Cursors.Hand;
            SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
            if (hasSwitch) { Switch = new IosSwitch(); Controls.Add(Switch); }
        }

        protected override void OnLayout(LayoutEventArgs e)
        {
            base.OnLayout(e);
            if (Switch != null) Switch.Location = new Point(Width - Switch.Width - IosTheme.Px(14), (Height - Switch.Height) / 2);
        }
        protected override void OnMouseEnter(EventArgs e) { _hover = true; Invalidate(); base.OnMouseEnter(e); }
        protected override void OnMouseLeave(EventArgs e) { _hover = false; Invalidate(); base.OnMouseLeave(e); }
        protected override void OnEnabledChanged(EventArgs e) { Invalidate(); base.OnEnabledChanged(e); }

        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            bool clickable = Enabled && (Switch == null || _locked);
            g.Clear(_hover && clickable ? IosTheme.SurfaceHover : IosTheme.Surface);
            g.SmoothingMode = SmoothingMode.AntiAlias;
            int pad = IosTheme.Px(14), tile = IosTheme.Px(28);
            if (ShowSeparator)
                using (var pen = new Pen(IosTheme.Separator)) g.DrawLine(pen, pad + tile + IosTheme.Px(12), 0, Width - pad, 0);
            IosTheme.DrawIconTile(g, new Rectangle(pad, (Height - tile) / 2, tile, tile), Enabled ? _iconColor : IosTheme.Gray, _icon);

            int x = pad + tile + IosTheme.Px(12);
            int right = Width - pad;
            Color muted = IosTheme.TextSecondary;
            TextFormatFlags flags = TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine | TextFormatFlags.VerticalCenter | TextFormatFlags.EndEllipsis;
            if (_locked)
            {
                int ls = IosTheme.Px(13);
                IosTheme.DrawLock(g, new Rectangle(right - ls, (Height - ls) / 2, ls, ls), muted);
                right -= ls + IosTheme.Px(8);
            }
            else if (Switch != null) right = Switch.Left - IosTheme.Px(8);
            else
            {
                // Value rows end in a chevron, as a hint that a click changes the value.
                Font vf = IosTheme.F(9.5f, false);
                string v = _value + "  ›";
                int vw = TextRenderer.MeasureText(g, v, vf).Width;
                TextRenderer.DrawText(g, v, vf, new Rectangle(right - vw, 0, vw, Height), muted, flags);
                right -= vw + IosTheme.Px(8);
            }
            TextRenderer.DrawText(g, Text, IosTheme.F(9.75f, false), new Rectangle(x, 0, Math.Max(10, right - x), Height),
                Enabled ? IosTheme.TextPrimary : IosTheme.TextMuted, flags);
        }
    }

    /// <summary>
    /// Search box of the printer list: the kit's text field with the cue banner, recoloured by
    /// ApplyTheme after a theme switch.
    /// </summary>
    public class IosSearchField : IosTextField
    {
        public IosSearchField(string cue) : base(cue, IosTheme.F(9.5f, false)) { Height = IosTheme.Px(34); }

        public void ApplyTheme()
        {
            Box.BackColor = IosTheme.FieldBg;
            Box.ForeColor = IosTheme.TextPrimary;
            Invalidate();
        }
    }

    /// <summary>
    /// Licence state chip beside the shop name; a status pill that shows a hand cursor because a
    /// click opens the licence information.
    /// </summary>
    public class IosLicenseBadge : IosStatusPill
    {
        public IosLicenseBadge() { Height = IosTheme.Px(24); Cursor = Cursors.Hand; }

        public void SetBadge(string text, IosTone tone) { SetStatus(text, tone); }
    }

    /// <summary>
    /// Shop logo in the header: the brand logo tile at header size. SetImage takes ownership of
    /// the bitmap; null keeps the default printer tile.
    /// </summary>
    public class IosLogoBox : Ui3BrandLogoBox
    {
        public IosLogoBox() { Size = IosTheme.Px(46, 46); Cursor = Cursors.Default; }

        public void SetImage(Bitmap image) { SetLogo(image); }
    }

    /// <summary>
    /// Small shop-contact QR card: the QR card box with its placeholder.
    /// </summary>
    public class IosQrMiniCard : Ui3QrCardBox
    {
    }
}
