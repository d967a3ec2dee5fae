// Purpose: Drawing context for the print test page.
using System.Drawing;
namespace PrinterQueueManager
{
    /// <summary>
    /// Bundles what a test-page render needs: target printer name, colour flag, page count and
    /// index, a set title and two bitmaps.
    /// </summary>
    public class TestDrawContext
    {
        public Graphics G;
        public float W, H;
        public string PrinterName = "";
        public bool Color = true;
        public int PageCount = 1;
        public int PageIndex;
        public string SetTitle = "";
        public Bitmap Logo;
        public Bitmap Qr;
    }
}
