/*
 * Prints test pages through System.Drawing.Printing and reports what a printer can do. Print
 * chooses the mode: a queue test sends three one-page jobs through PrintDoc, and any other kind
 * sends one job of set.Pages pages. PrintDoc draws each page in millimetres with TestPageRenderer.
 * The logo and QR bitmaps are loaded once in Print, shared by every job and disposed only after
 * all jobs finish.
 */
using System;
using System.Drawing;
using System.Drawing.Printing;

namespace PrinterQueueManager
{
    public static class TestPagePrinter
    {
        /// <summary>Prefix ชื่อเอกสารของงานทดสอบคิว</summary>
        public const string QueueDocPrefix = "Printer Doctor ทดสอบคิว";

        /// <summary>
        /// เช็คว่าเครื่องพิมพ์สีหรือไม่ + หาความกว้างหน้ากระดาษ (มม.)
        /// </summary>
        public static bool ProbeColor(string printerName, out float paperWidthMm)
        {
            // The width stays 0 when the printer is invalid or probing throws, and both of those
            // cases report color as supported.
            paperWidthMm = 0;
            try
            {
                var ps = new PrinterSettings { PrinterName = printerName };
                if (!ps.IsValid) return true;
                var sz = ps.DefaultPageSettings.PaperSize;
                // Paper sizes are in hundredths of an inch, so multiplying by 0.254 gives
                // millimetres, and landscape swaps the sides; for example, an A4 portrait width of
                // 827 gives about 210 mm.
                paperWidthMm = (ps.DefaultPageSettings.Landscape ? sz.Height : sz.Width) * 0.254f;
                return ps.SupportsColor;
            }
            catch { return true; }
        }

        public static ActionResult Print(string printerName, TestSetInfo set, bool color, string printToFile)
        {
            using (var logo = CustomerBranding.LoadEmbedded("ShopLogo.png", "shop_logo"))
            using (var qr = CustomerBranding.LoadEmbedded("ShopQr.png", "shop_qr"))
            {
                // คิว: ส่ง 3 งาน งานละ 1 หน้า
                if (set.Kind == TestKind.Queue)
                {
                    for (int i = 0; i < 3; i++)
                    {
                        // Each queue job gets its own output file, so out.pdf becomes out_1.pdf,
                        // out_2.pdf and out_3.pdf.
                        var f = printToFile == null ? null : printToFile.Replace(".pdf", "_" + (i + 1) + ".pdf");
                        var r = PrintDoc(printerName, set, color, logo, qr, i, 1,
                            QueueDocPrefix + " " + (i + 1) + "/3", f, i);
                        // Stops at the first failed job and returns its result, so the later jobs
                        // are never sent.
                        if (!r.Success) return r;
                    }
                    return ActionResult.Ok("ส่งงานทดสอบคิว 3 งานแล้ว");
                }
                return PrintDoc(printerName, set, color, logo, qr, 0, set.Pages,
                    "Printer Doctor หน้าทดสอบ - " + set.Title, printToFile, -1);
            }
        }

        static ActionResult PrintDoc(string printerName, TestSetInfo set, bool color,
            Bitmap logo, Bitmap qr, int firstPage, int pageCount, string docName, string printToFile, int queueIndex)
        {
            try
            {
                using (var pd = new PrintDocument())
                {
                    pd.PrinterSettings.PrinterName = printerName;
                    if (!pd.PrinterSettings.IsValid)
                        return ActionResult.Fail("ไม่พบเครื่องพิมพ์ " + printerName, false);
                    if (!string.IsNullOrEmpty(printToFile))
                    {
                        // พิมพ์ลงไฟล์แทนการส่งเข้าเครื่อง
                        pd.PrinterSettings.PrintToFile = true;
                        pd.PrinterSettings.PrintFileName = printToFile;
                    }
                    pd.DocumentName = docName;
                    // StandardPrintController prints without the progress dialog that Windows
                    // Forms shows by default.
                    pd.PrintController = new StandardPrintController();
                    pd.DefaultPageSettings.Color = color;
                    int page = 0;
                    pd.PrintPage += (sender, e) =>
                    {
                        var ctx = new TestDrawContext
                        {
                            PrinterName = printerName,
                            Color = color,
                            PageIndex = queueIndex >= 0 ? queueIndex : firstPage + page,
                            PageCount = queueIndex >= 0 ? 3 : pageCount,
                            Logo = logo,
                            Qr = qr,
                            SetTitle = set.Title
                        };
                        DrawPage(e, ctx, set.Kind);
                        // page is declared outside the handler, so it keeps counting pages across
                        // the PrintPage calls of this document.
                        page++;
                        // A queue job always ends after one page; otherwise printing continues
                        // until pageCount pages are drawn, so a pageCount of 3 stops once page
                        // reaches 3.
                        e.HasMorePages = queueIndex < 0 && page < pageCount;
                    };
                    pd.Print();
                }
                return ActionResult.Ok("ส่งหน้าทดสอบแล้ว");
            }
            catch (Exception ex)
            {
                // Any exception from setup or from Print becomes a failed result carrying its
                // message, so callers never receive it as a thrown exception.
                return ActionResult.Fail("พิมพ์ไม่สำเร็จ: " + ex.Message, false);
            }
        }

        /// <summary>
        /// Draws one page of a PrintPage event in millimetres, with the origin at the paper corner.
        /// </summary>
        internal static void DrawPage(PrintPageEventArgs e, TestDrawContext ctx, TestKind kind)
        {
            var g = e.Graphics;
            g.PageUnit = GraphicsUnit.Millimeter;
            // Hard margins are also in hundredths of an inch, and shifting by them
            // moves the origin from the corner of the printable area to the corner of
            // the paper, which matches PageBounds.
            g.TranslateTransform(-e.PageSettings.HardMarginX * 0.254f,
                                 -e.PageSettings.HardMarginY * 0.254f);
            ctx.G = g;
            ctx.W = e.PageBounds.Width * 0.254f;
            ctx.H = e.PageBounds.Height * 0.254f;
            TestPageRenderer.Draw(ctx, kind);
        }
    }
}
