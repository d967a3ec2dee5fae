/*
 * Draws each Ui3Icon as a simple line glyph in one colour. Every glyph is laid out on a 24 by 24
 * grid with 2-unit round-capped strokes; the grid is centred in the bounds and scaled to the shorter
 * side, so the same code serves 11 px button icons and 40 px tiles.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;

namespace PrinterQueueManager
{
    public static class Ui3IconPainter
    {
        public static void DrawIcon(Graphics g, Ui3Icon icon, RectangleF bounds, Color color)
        {
            if (icon == Ui3Icon.None || bounds.Width <= 0 || bounds.Height <= 0) return;
            float side = Math.Min(bounds.Width, bounds.Height);
            GraphicsState state = g.Save();
            try
            {
                g.SmoothingMode = SmoothingMode.AntiAlias;
                g.TranslateTransform(bounds.X + (bounds.Width - side) / 2f, bounds.Y + (bounds.Height - side) / 2f);
                g.ScaleTransform(side / 24f, side / 24f);
                // Small icons get a relatively thicker stroke, so they stay at least about 1.2 px wide.
                float width = Math.Max(2f, 1.2f * 24f / side);
                using (var pen = new Pen(color, Math.Min(width, 3f)))
                using (var brush = new SolidBrush(color))
                {
                    pen.StartCap = pen.EndCap = LineCap.Round;
                    pen.LineJoin = LineJoin.Round;
                    Draw(g, icon, pen, brush);
                }
            }
            finally { g.Restore(state); }
        }

        static PointF P(float x, float y) { return new PointF(x, y); }

        static void Draw(Graphics g, Ui3Icon icon, Pen pen, Brush brush)
        {
            switch (icon)
            {
                case Ui3Icon.Printer:
                    Printer(g, pen);
                    break;
                case Ui3Icon.PrinterSearch:
                    g.DrawLines(pen, new[] { P(6, 7), P(6, 3), P(15, 3), P(15, 7) });
                    RoundRect(g, pen, 2, 7, 17, 8, 2);
                    g.DrawLines(pen, new[] { P(6, 15), P(6, 19), P(11, 19) });
                    g.DrawEllipse(pen, 14, 13, 6, 6);
                    g.DrawLine(pen, 19.2f, 18.2f, 22, 21);
                    break;
                case Ui3Icon.PaperOutput:
                    RoundRect(g, pen, 3, 4, 18, 8, 2);
                    g.DrawLine(pen, 7, 12, 7, 20);
                    g.DrawLine(pen, 17, 12, 17, 20);
                    g.DrawLine(pen, 7, 20, 17, 20);
                    g.DrawLines(pen, new[] { P(9.5f, 15), P(12, 17.5f), P(14.5f, 15) });
                    g.DrawLine(pen, 12, 12, 12, 17.5f);
                    break;
                case Ui3Icon.Queue:
                    for (int i = 0; i < 3; i++)
                    {
                        float y = 6 + i * 6;
                        g.FillEllipse(brush, 3, y - 1.5f, 3, 3);
                        g.DrawLine(pen, 9, y, 21, y);
                    }
                    break;
                case Ui3Icon.Shield:
                    Shield(g, pen);
                    break;
                case Ui3Icon.ShieldCheck:
                    Shield(g, pen);
                    g.DrawLines(pen, new[] { P(8.5f, 12), P(11, 14.5f), P(15.5f, 9.5f) });
                    break;
                case Ui3Icon.ShieldAlert:
                    Shield(g, pen);
                    g.DrawLine(pen, 12, 7.5f, 12, 12.5f);
                    g.FillEllipse(brush, 10.8f, 14.8f, 2.4f, 2.4f);
                    break;
                case Ui3Icon.Chip:
                    RoundRect(g, pen, 6, 6, 12, 12, 2);
                    g.DrawRectangle(pen, 10, 10, 4, 4);
                    foreach (float k in new[] { 9f, 15f })
                    {
                        g.DrawLine(pen, k, 2, k, 6); g.DrawLine(pen, k, 18, k, 22);
                        g.DrawLine(pen, 2, k, 6, k); g.DrawLine(pen, 18, k, 22, k);
                    }
                    break;
                case Ui3Icon.Wrench:
                    g.DrawLine(pen, 4, 20, 12.5f, 11.5f);
                    g.DrawArc(pen, 11, 3, 10, 10, 0, 270);
                    break;
                case Ui3Icon.Refresh:
                    g.DrawArc(pen, 4, 4, 16, 16, -60, 300);
                    g.DrawLines(pen, new[] { P(16, 2.5f), P(16.2f, 5.2f), P(13.4f, 5.8f) });
                    break;
                case Ui3Icon.Restart:
                    g.DrawArc(pen, 4, 4, 16, 16, -120, -300);
                    g.DrawLines(pen, new[] { P(8, 2.5f), P(7.8f, 5.2f), P(10.6f, 5.8f) });
                    g.DrawLine(pen, 12, 8, 12, 12);
                    break;
                case Ui3Icon.Undo:
                    g.DrawLines(pen, new[] { P(8, 4), P(4, 8), P(8, 12) });
                    using (var path = new GraphicsPath())
                    {
                        path.AddLine(4, 8, 14, 8);
                        path.AddArc(9, 8, 11, 11, -90, 180);
                        path.AddLine(14.5f, 19, 8, 19);
                        g.DrawPath(pen, path);
                    }
                    break;
                case Ui3Icon.Broom:
                    g.DrawLine(pen, 20, 3, 12.5f, 11.5f);
                    g.DrawPolygon(pen, new[] { P(10, 10), P(15, 14.5f), P(11, 21), P(3, 14) });
                    g.DrawLine(pen, 6.5f, 16.5f, 8.5f, 14.5f);
                    g.DrawLine(pen, 9, 19, 11.5f, 16);
                    break;
                case Ui3Icon.Export:
                    g.DrawLines(pen, new[] { P(8, 10), P(5, 10), P(5, 21), P(19, 21), P(19, 10), P(16, 10) });
                    g.DrawLine(pen, 12, 15, 12, 3);
                    g.DrawLines(pen, new[] { P(8.5f, 6.5f), P(12, 3), P(15.5f, 6.5f) });
                    break;
                case Ui3Icon.Share:
                    g.DrawEllipse(pen, 15, 3, 5, 5); g.DrawEllipse(pen, 4, 9.5f, 5, 5); g.DrawEllipse(pen, 15, 16, 5, 5);
                    g.DrawLine(pen, 8.6f, 10.8f, 15.4f, 6.7f);
                    g.DrawLine(pen, 8.6f, 13.2f, 15.4f, 17.3f);
                    break;
                case Ui3Icon.Pause:
                    FillRound(g, brush, 6, 4, 4, 16, 1);
                    FillRound(g, brush, 14, 4, 4, 16, 1);
                    break;
                case Ui3Icon.Play:
                    g.FillPolygon(brush, new[] { P(7, 4), P(20, 12), P(7, 20) });
                    g.DrawPolygon(pen, new[] { P(7, 4), P(20, 12), P(7, 20) });
                    break;
                case Ui3Icon.Online:
                    g.FillEllipse(brush, 8, 8, 8, 8);
                    g.DrawEllipse(pen, 3, 3, 18, 18);
                    break;
                case Ui3Icon.Star:
                    {
                        var pts = new PointF[10];
                        for (int i = 0; i < 10; i++)
                        {
                            double a = -Math.PI / 2 + i * Math.PI / 5;
                            float r = i % 2 == 0 ? 10f : 4.2f;
                            pts[i] = P(12 + (float)Math.Cos(a) * r, 13 + (float)Math.Sin(a) * r);
                        }
                        g.DrawPolygon(pen, pts);
                    }
                    break;
                case Ui3Icon.TestPage:
                    g.DrawPolygon(pen, new[] { P(5, 2), P(14, 2), P(19, 7), P(19, 22), P(5, 22) });
                    g.DrawLines(pen, new[] { P(14, 2), P(14, 7), P(19, 7) });
                    g.DrawLine(pen, 8, 12, 16, 12); g.DrawLine(pen, 8, 16, 16, 16); g.DrawLine(pen, 8, 19, 12, 19);
                    break;
                case Ui3Icon.Ping:
                    g.FillEllipse(brush, 10, 15, 4, 4);
                    g.DrawArc(pen, 6, 11, 12, 12, 225, 90);
                    g.DrawArc(pen, 2, 7, 20, 20, 225, 90);
                    g.DrawLine(pen, 12, 17, 12, 22);
                    break;
                case Ui3Icon.Gear:
                    // Follows the hub sidebar's gear: a ring with eight ticks around a small hub.
                    g.DrawEllipse(pen, 5, 5, 14, 14);
                    g.DrawEllipse(pen, 9.5f, 9.5f, 5, 5);
                    for (int i = 0; i < 8; i++)
                    {
                        double a = i * Math.PI / 4;
                        g.DrawLine(pen, 12 + (float)Math.Cos(a) * 7, 12 + (float)Math.Sin(a) * 7, 12 + (float)Math.Cos(a) * 10, 12 + (float)Math.Sin(a) * 10);
                    }
                    break;
                case Ui3Icon.Globe:
                    g.DrawEllipse(pen, 3, 3, 18, 18);
                    g.DrawEllipse(pen, 8, 3, 8, 18);
                    g.DrawLine(pen, 3, 12, 21, 12);
                    break;
                case Ui3Icon.Folder:
                    g.DrawPolygon(pen, new[] { P(3, 5), P(9, 5), P(11, 7.5f), P(21, 7.5f), P(21, 19), P(3, 19) });
                    g.DrawLine(pen, 3, 10, 21, 10);
                    break;
                case Ui3Icon.Copy:
                    RoundRect(g, pen, 8, 8, 13, 13, 2);
                    g.DrawLines(pen, new[] { P(16, 5), P(16, 3), P(3, 3), P(3, 16), P(5, 16) });
                    break;
                case Ui3Icon.Cancel:
                    g.DrawEllipse(pen, 3, 3, 18, 18);
                    g.DrawLine(pen, 8.5f, 8.5f, 15.5f, 15.5f); g.DrawLine(pen, 15.5f, 8.5f, 8.5f, 15.5f);
                    break;
                case Ui3Icon.Alert:
                    g.DrawPolygon(pen, new[] { P(12, 3), P(22, 20.5f), P(2, 20.5f) });
                    g.DrawLine(pen, 12, 9, 12, 14);
                    g.FillEllipse(brush, 10.8f, 16, 2.4f, 2.4f);
                    break;
                case Ui3Icon.Info:
                    g.DrawEllipse(pen, 3, 3, 18, 18);
                    g.DrawLine(pen, 12, 11, 12, 17);
                    g.FillEllipse(brush, 10.8f, 6.6f, 2.4f, 2.4f);
                    break;
                case Ui3Icon.Spark:
                    g.FillPolygon(brush, new[] { P(10, 3), P(12, 10), P(18, 12), P(12, 14), P(10, 21), P(8, 14), P(2, 12), P(8, 10) });
                    g.FillPolygon(brush, new[] { P(18, 2), P(19, 5), P(22, 6), P(19, 7), P(18, 10), P(17, 7), P(14, 6), P(17, 5) });
                    break;
                case Ui3Icon.Moon:
                    using (var path = new GraphicsPath())
                    {
                        path.AddArc(3, 3, 18, 18, -60, -270);
                        path.AddArc(8, 1, 14, 14, 120, 210);
                        path.CloseFigure();
                        g.DrawPath(pen, path);
                    }
                    break;
                case Ui3Icon.Sun:
                    g.DrawEllipse(pen, 8, 8, 8, 8);
                    for (int i = 0; i < 8; i++)
                    {
                        double a = i * Math.PI / 4;
                        g.DrawLine(pen, 12 + (float)Math.Cos(a) * 7, 12 + (float)Math.Sin(a) * 7, 12 + (float)Math.Cos(a) * 10, 12 + (float)Math.Sin(a) * 10);
                    }
                    break;
                case Ui3Icon.Network:
                    RoundRect(g, pen, 9, 2, 6, 6, 1);
                    RoundRect(g, pen, 2, 16, 6, 6, 1);
                    RoundRect(g, pen, 16, 16, 6, 6, 1);
                    g.DrawLine(pen, 12, 8, 12, 12);
                    g.DrawLines(pen, new[] { P(5, 16), P(5, 12), P(19, 12), P(19, 16) });
                    break;
                case Ui3Icon.Trash:
                    g.DrawLine(pen, 3, 6, 21, 6);
                    g.DrawLines(pen, new[] { P(9, 6), P(9, 3), P(15, 3), P(15, 6) });
                    g.DrawLines(pen, new[] { P(5, 6), P(6.5f, 21), P(17.5f, 21), P(19, 6) });
                    g.DrawLine(pen, 10, 10, 10, 17); g.DrawLine(pen, 14, 10, 14, 17);
                    break;
                case Ui3Icon.Bell:
                    using (var path = new GraphicsPath())
                    {
                        path.AddLine(3, 18, 5.5f, 15);
                        path.AddLine(5.5f, 15, 5.5f, 10);
                        path.AddArc(5.5f, 3.5f, 13, 13, 180, 180);
                        path.AddLine(18.5f, 10, 18.5f, 15);
                        path.AddLine(18.5f, 15, 21, 18);
                        path.CloseFigure();
                        g.DrawPath(pen, path);
                    }
                    g.DrawArc(pen, 9.5f, 18, 5, 4, 0, 180);
                    break;
                case Ui3Icon.Phone:
                    RoundRect(g, pen, 6, 2, 12, 20, 2.5f);
                    g.DrawLine(pen, 10, 18.5f, 14, 18.5f);
                    break;
                case Ui3Icon.Check:
                    g.DrawLines(pen, new[] { P(4, 12.5f), P(9.5f, 18), P(20, 6.5f) });
                    break;
                case Ui3Icon.Swap:
                    g.DrawLine(pen, 4, 8, 20, 8); g.DrawLines(pen, new[] { P(16, 4), P(20, 8), P(16, 12) });
                    g.DrawLine(pen, 20, 16, 4, 16); g.DrawLines(pen, new[] { P(8, 12), P(4, 16), P(8, 20) });
                    break;
                case Ui3Icon.QrCode:
                    foreach (PointF o in new[] { P(3, 3), P(14, 3), P(3, 14) })
                    {
                        g.DrawRectangle(pen, o.X, o.Y, 7, 7);
                        g.FillRectangle(brush, o.X + 2.5f, o.Y + 2.5f, 2, 2);
                    }
                    g.FillRectangle(brush, 14, 14, 3, 3); g.FillRectangle(brush, 18, 18, 3, 3);
                    g.FillRectangle(brush, 18, 13, 3, 3); g.FillRectangle(brush, 13, 19, 3, 3);
                    break;
                case Ui3Icon.Image:
                    RoundRect(g, pen, 3, 4, 18, 16, 2);
                    g.DrawEllipse(pen, 14, 7, 3.5f, 3.5f);
                    g.DrawLines(pen, new[] { P(3, 17), P(9, 11), P(15, 17), P(17, 15), P(21, 19) });
                    break;
                case Ui3Icon.Plus:
                    g.DrawLine(pen, 12, 4, 12, 20); g.DrawLine(pen, 4, 12, 20, 12);
                    break;
                case Ui3Icon.Database:
                    g.DrawEllipse(pen, 4, 3, 16, 5);
                    g.DrawLine(pen, 4, 5.5f, 4, 18.5f); g.DrawLine(pen, 20, 5.5f, 20, 18.5f);
                    g.DrawArc(pen, 4, 9.5f, 16, 5, 0, 180);
                    g.DrawArc(pen, 4, 16, 16, 5, 0, 180);
                    break;
                default:
                    g.DrawEllipse(pen, 5, 5, 14, 14);
                    break;
            }
        }

        static void Printer(Graphics g, Pen pen)
        {
            g.DrawLines(pen, new[] { P(7, 8), P(7, 3), P(17, 3), P(17, 8) });
            RoundRect(g, pen, 3, 8, 18, 9, 2);
            g.DrawRectangle(pen, 7, 14, 10, 7);
            g.DrawLine(pen, 17.5f, 11, 18, 11);
        }

        static void Shield(Graphics g, Pen pen)
        {
            g.DrawPolygon(pen, new[] { P(12, 2.5f), P(20, 5.5f), P(19, 13), P(12, 21.5f), P(5, 13), P(4, 5.5f) });
        }

        static void RoundRect(Graphics g, Pen pen, float x, float y, float w, float h, float r)
        {
            using (GraphicsPath p = IosTheme.Round(new RectangleF(x, y, w, h), r)) g.DrawPath(pen, p);
        }

        static void FillRound(Graphics g, Brush b, float x, float y, float w, float h, float r)
        {
            using (GraphicsPath p = IosTheme.Round(new RectangleF(x, y, w, h), r)) g.FillPath(b, p);
        }
    }
}
