/*
 * Plain data holders with no behaviour of their own. PrinterInfo gathers everything known
 * about one printer, PrinterPortInfo describes one port, and PrinterRow carries what a single list
 * row displays; the job, LAN, share and instance records follow.
 * Their constructors leave strings empty and lists allocated, so callers can read or
 * append without first checking for null.
 */
using System;
using System.Collections.Generic;
using System.Net.Sockets;
using System.Windows.Forms;
using System.ServiceProcess;
using System.Security.Principal;
using System.Management;
using Microsoft.VisualBasic;

namespace PrinterQueueManager {
    /// <summary>
    /// One record per printer. Every string starts as empty and both lists are created, while
    /// Driver stays null and the numeric status fields stay 0 until filled.
    /// </summary>
    public class PrinterInfo {
        /// <summary>
        /// The private setter fixes this list at construction, so callers add addresses to it
        /// rather than replacing it.
        /// </summary>
        public List<string> ResolvedHostAddresses { get; private set; }
        public string Name { get; set; }
        public string DriverName { get; set; }
        public string PortName { get; set; }
        public string PortDescription { get; set; }
        public string PortMonitor { get; set; }
        public string HostAddress { get; set; }
        public PortKind PortKind { get; set; }
        public string PortDisplay { get; set; }
        public bool IsWsdPort { get; set; }
        public bool IsVirtualPrinter { get; set; }
        public bool IsDefault { get; set; }
        public bool IsShared { get; set; }
        public string ShareName { get; set; }
        public bool IsNetwork { get; set; }
        public bool IsWorkOffline { get; set; }
        public bool IsPaused { get; set; }
        public uint Attributes { get; set; }
        public int PrinterStatus { get; set; }
        public int ExtendedPrinterStatus { get; set; }
        public int DetectedErrorState { get; set; }
        public string StatusTextThai { get; set; }
        public int JobCount { get; set; }
        public string Location { get; set; }
        public string Comment { get; set; }
        public DriverAnalysis Driver { get; set; }
        public HealthSeverity Health { get; set; }
        public string HealthSummaryThai { get; set; }
        /// <summary>
        /// Unlike ResolvedHostAddresses, Issues and Recommendations have public setters, so a
        /// caller can replace them or even set them to null.
        /// </summary>
        public List<string> Issues { get; set; }
        public List<string> Recommendations { get; set; }
        public PrinterInfo() {
            ResolvedHostAddresses = new List<string>();
            Name = "";
            DriverName = "";
            PortName = "";
            PortDescription = "";
            PortMonitor = "";
            HostAddress = "";
            PortDisplay = "";
            ShareName = "";
            StatusTextThai = "";
            Location = "";
            Comment = "";
            HealthSummaryThai = "";
            Issues = new List<string>();
            Recommendations = new List<string>();
        }
    }

    /// <summary>
    /// All strings start as empty and PortNumber starts at 0 until it is assigned.
    /// </summary>
    public class PrinterPortInfo {
        public string Name { get; set; }
        public string Description { get; set; }
        public string HostAddress { get; set; }
        public string PortMonitor { get; set; }
        public int PortNumber { get; set; }
        public PrinterPortInfo() {
            Name = "";
            Description = "";
            HostAddress = "";
            PortMonitor = "";
            PortNumber = 0;
        }
    }

    /// <summary>
    /// Public fields with no constructor, so the strings start as null and Rank starts at 0. Code
    /// reading a row must therefore handle null text.
    /// </summary>
    public class PrinterRow {
        public string Name;
        public string Detail;
        public string PillText;
        public IosTone PillTone;
        public bool IsDefault;
        public bool IsVirtual;
        public int Rank;
        public string Badge;
        public IosTone BadgeTone;
        public string BrandKey;
        public PortKind PortKind;
    }

    /// <summary>
    /// One print job as PrinterService reads it from Win32_PrintJob. StatusMask holds the raw
    /// JOB_STATUS bits (NativeSpooler), and the three flags are read from those bits.
    /// </summary>
    public class PrintJobInfo {
        public string PrinterName = "";
        public string DocumentName = "";
        public int JobId;
        public uint StatusMask;
        public bool IsError { get { return (StatusMask & (NativeSpooler.JOB_STATUS_ERROR | NativeSpooler.JOB_STATUS_OFFLINE | NativeSpooler.JOB_STATUS_PAPEROUT | NativeSpooler.JOB_STATUS_BLOCKED_DEVQ | NativeSpooler.JOB_STATUS_USER_INTERVENTION)) != 0; } }
        public bool IsDeleting { get { return (StatusMask & (NativeSpooler.JOB_STATUS_DELETING | NativeSpooler.JOB_STATUS_DELETED)) != 0; } }
        public bool IsPrinting { get { return (StatusMask & NativeSpooler.JOB_STATUS_PRINTING) != 0; } }
    }

    /// <summary>One device found by the LAN scan or a single-address probe.</summary>
    public class LanPrinterResult {
        public string IpAddress = "";
        public bool HasPort9100;
        public bool HasPort631;
        public bool HasPort80;
        public long LatencyMs;
        public string OpenPorts = "";
        public string ModelOrDesc = "";
    }

    /// <summary>A print queue shared by another computer.</summary>
    public class RemoteSharedPrinter {
        public string Host = "";
        public string ShareName = "";
        public string UncPath = "";
        public string Comment = "";
    }

    /// <summary>A local print queue that can be shared; UncPath is set by whoever lists it for the hub.</summary>
    public class ShareablePrinterInfo {
        public string Name = "";
        public string DriverName = "";
        public string PortName = "";
        public bool Shared;
        public string ShareName = "";
        public string UncPath = "";
    }

    /// <summary>Which shared-printer registry fixes are in place; all false until read.</summary>
    public class SharedPrinterFixStatus {
        public bool Fix011bApplied;
        public bool Fix0709Applied;
        public bool Fix0bcbApplied;
        public bool WindowsManageDefaultDisabled;
    }

    /// <summary>Another running copy of the program, as SingleInstanceHandover discovers it.</summary>
    public class RunningInstanceInfo {
        public int Pid;
        public int SessionId;
        public Version Version;
        public string ProductName;
        public string CompanyName;
        public string ExePath;
    }
}
