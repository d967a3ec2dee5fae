/*
 * Classifies where a printer's driver came from and turns that into display text, a tone and a
 * suspect flag (DriverOriginInfo.For reads a PrinterInfo and its DriverAnalysis), plus the plain
 * data records HandoverDecision and HeartbeatPrinter. The dialog that shows the result and the
 * owner-drawn controls are in ZaldeMex.Controls.cs.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Drawing.Printing;
using System.Linq;
using System.Management;
using System.ServiceProcess;
using System.Text;
using System.Web.Script.Serialization;
using System.Windows.Forms;

namespace PrinterQueueManager
{
    /// <summary>
    /// Classification of one printer's driver; Kind drives every derived property, and For is the
    /// only place here that fills Kind, Vendor and PrinterBrand.
    /// </summary>
    public class DriverOriginInfo
    {
        public DriverOriginKind Kind;
        public string Vendor;
        public string PrinterBrand;

        /// <summary>
        /// Short key per kind; Unknown and any value not listed both map to "unknown".
        /// </summary>
        public string Code
        {
            get
            {
                switch (Kind)
                {
                    case DriverOriginKind.Manufacturer: return "mfr";
                    case DriverOriginKind.Microsoft: return "ms";
                    case DriverOriginKind.Mismatch: return "mismatch";
                    case DriverOriginKind.Virtual: return "virtual";
                    default: return "unknown";
                }
            }
        }

        /// <summary>
        /// Returns an empty string for Virtual and Unknown, so list entries show nothing for them;
        /// the vendor suffix appears only when Vendor is non-empty.
        /// </summary>
        public string ListText
        {
            get
            {
                switch (Kind)
                {
                    case DriverOriginKind.Manufacturer: return "Driver จากผู้ผลิต" + (string.IsNullOrEmpty(Vendor) ? "" : " (" + Vendor + ")");
                    case DriverOriginKind.Microsoft: return "Driver พื้นฐานของ Microsoft";
                    case DriverOriginKind.Mismatch: return "Driver ไม่ตรงยี่ห้อ" + (string.IsNullOrEmpty(Vendor) ? "" : " (ใช้ของ " + Vendor + ")");
                    default: return "";
                }
            }
        }

        /// <summary>
        /// Unlike ListText this is never empty, and the three driver kinds reuse ListText so the
        /// title and list wording stay identical.
        /// </summary>
        public string TitleText
        {
            get
            {
                switch (Kind)
                {
                    case DriverOriginKind.Manufacturer:
                    case DriverOriginKind.Microsoft:
                    case DriverOriginKind.Mismatch:
                        return ListText;
                    case DriverOriginKind.Virtual: return "เครื่องพิมพ์เสมือนของ Windows";
                    case DriverOriginKind.Unknown:
                    default:
                        return "Driver ไม่ทราบที่มา";
                }
            }
        }

        /// <summary>
        /// Virtual and Unknown share the Neutral tone, so tone alone cannot tell them apart.
        /// </summary>
        public IosTone Tone
        {
            get
            {
                switch (Kind)
                {
                    case DriverOriginKind.Manufacturer: return IosTone.Success;
                    case DriverOriginKind.Microsoft: return IosTone.Warning;
                    case DriverOriginKind.Mismatch: return IosTone.Danger;
                    default: return IosTone.Neutral;
                }
            }
        }

        /// <summary>
        /// Only a generic Microsoft driver or a wrong-brand driver counts as suspect; Unknown and
        /// Virtual are not, which is why the dialog checks Unknown separately.
        /// </summary>
        public bool IsSuspect
        {
            get { return Kind == DriverOriginKind.Microsoft || Kind == DriverOriginKind.Mismatch; }
        }

        // สายเดียวกัน (เช่น Xerox กับ Fuji Xerox) ต้องไม่นับเป็น "ไม่ตรง"
        private static bool SameFamily(string a, string b)
        {
            // Identical names are the same family whatever their case.
            if (string.Equals(a, b, StringComparison.OrdinalIgnoreCase)) return true;
            // Both names are joined with "|" and tested by substring, so either side may hold
            // either word; e.g. "Fuji Xerox" and "Xerox" give "fuji xerox|xerox", which contains
            // "xerox" and "fuji", so the result is true.
            string x = (a + "|" + b).ToLowerInvariant();
            if (x.Contains("xerox") && (x.Contains("fuji") || x.Contains("xerox|") || x.Contains("|xerox"))) return true;
            if (x.Contains("samsung") && x.Contains("hp")) return true;
            if (x.Contains("honeywell") && x.Contains("datamax")) return true;
            return false;
        }

        /// <summary>
        /// A null printer returns the default object, whose Kind is Unknown because that is the
        /// enum's first value.
        /// </summary>
        public static DriverOriginInfo For(PrinterInfo p)
        {
            DriverOriginInfo r = new DriverOriginInfo();
            if (p == null) return r;
            // The virtual flag is checked before the driver, so a virtual printer is classified as
            // Virtual even when it has no driver analysis.
            if (p.IsVirtualPrinter) { r.Kind = DriverOriginKind.Virtual; return r; }
            DriverAnalysis d = p.Driver;
            if (d == null) return r;
            // Brand guessed from the printer's own name; a null result means no brand was
            // recognised, and the checks below treat it that way.
            r.PrinterBrand = DriverAnalyzer.BrandFromText(p.Name);
            // All driver text fields are joined with spaces, so a brand found in any one of them
            // becomes the driver's vendor.
            string vendor = DriverAnalyzer.BrandFromText(string.Join(" ", new string[] {
                d.Manufacturer, d.Provider, d.InfProvider, d.DriverName, d.FileCompanyName }));
            switch (d.Category)
            {
                case DriverCategory.OfficialManufacturer:
                    // Mismatch requires both brands to be known and not of one family; if either
                    // is null the driver counts as the maker's. E.g. printer "Canon" with vendor
                    // "Epson" gives Mismatch with Vendor "Epson".
                    if (r.PrinterBrand != null && vendor != null && !SameFamily(r.PrinterBrand, vendor))
                    {
                        r.Kind = DriverOriginKind.Mismatch;
                        r.Vendor = vendor;
                    }
                    else
                    {
                        r.Kind = DriverOriginKind.Manufacturer;
                        // Vendor falls back from the driver's brand to the printer's brand to the
                        // raw Manufacturer text, and stays null if all are missing, so ListText
                        // drops its suffix.
                        r.Vendor = vendor ?? r.PrinterBrand ?? (string.IsNullOrEmpty(d.Manufacturer) ? null : d.Manufacturer);
                    }
                    break;
                // The Microsoft kind leaves Vendor unset; the dialog names Microsoft itself.
                case DriverCategory.MicrosoftClassGeneric:
                    r.Kind = DriverOriginKind.Microsoft;
                    break;
                case DriverCategory.MicrosoftVirtual:
                case DriverCategory.ThirdPartyVirtual:
                    r.Kind = DriverOriginKind.Virtual;
                    break;
                // Every other category becomes Unknown, but PrinterBrand stays filled from the
                // name.
                default:
                    r.Kind = DriverOriginKind.Unknown;
                    break;
            }
            return r;
        }
    }

    /// <summary>
    /// Unknown is listed first, so it is the value of an unset field.
    /// </summary>
    public enum DriverOriginKind { Unknown, Manufacturer, Microsoft, Mismatch, Virtual }

    public class HandoverDecision
    {
        public HandoverAction Action;
        public Version HighestRunningVersion;
        /// <summary>
        /// Starts as an empty list, so readers get no null unless the field is reassigned.
        /// </summary>
        public List<RunningInstanceInfo> OlderInstances = new List<RunningInstanceInfo>();
    }

    public class HeartbeatPrinter
    {
        public string n;
        public string m;
        public string p;
        public string o;
        public string ov;
        public string d;
        public string s;
        public bool bad;
        public bool v;
    }
}
