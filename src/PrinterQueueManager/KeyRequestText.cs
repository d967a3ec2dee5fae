/*
 * The text a customer copies from the licence dialog and sends to the shop to ask for a key: which
 * key (main printer-care key or share key), whether it is a renewal/re-check, the machine code the
 * key must be issued for, the computer name and the time of the request.
 */
using System;
using System.Text;

namespace PrinterQueueManager
{
    public static class KeyRequestText
    {
        public static string Create(bool isShare, string machineCode, string machineName, bool expiredOrNeedCheck)
        {
            var sb = new StringBuilder();
            sb.AppendLine((expiredOrNeedCheck ? "ขอต่ออายุ/ตรวจสอบ" : "ขอ") + (isShare ? "คีย์แชร์ (ฟังก์ชันแชร์เครื่องพิมพ์)" : "คีย์หลัก (ฟังก์ชันดูแลเครื่องพิมพ์)"));
            sb.AppendLine("รหัสเครื่อง: " + (string.IsNullOrEmpty(machineCode) ? "-" : machineCode));
            sb.AppendLine("ชื่อเครื่อง: " + (string.IsNullOrEmpty(machineName) ? "-" : machineName));
            sb.Append("เวลาที่ขอ: " + DateTime.Now.ToString("yyyy-MM-dd HH:mm"));
            return sb.ToString();
        }
    }
}
