/*
 * Holds print-spooler service state and spool-folder counts. The constructor fills defaults, so an
 * unfilled snapshot reports an unknown state, a Thai status text and the standard spool folder
 * rather than nulls.
 */
using System.ServiceProcess;

namespace PrinterQueueManager
{
    public class SpoolerStatusInfo
    {
        public string ServiceState { get; set; }
        public string StatusTextThai { get; set; }
        public bool IsRunning { get; set; }
        public bool SpoolAccessible { get; set; }
        public int SpoolFileCount { get; set; }
        public long SpoolTotalBytes { get; set; }
        public string SpoolDirectory { get; set; }
        public string ErrorMessage { get; set; }

        public SpoolerStatusInfo()
        {
            ServiceState = "Unknown";
            StatusTextThai = "ไม่ทราบสถานะ";
            SpoolDirectory = @"C:\Windows\System32\spool\PRINTERS";
            ErrorMessage = "";
        }
    }
}
