/* Entry point of PrinterDoctor.exe, the stand-alone Print Queue Fix: single instance, hand-over to a newer copy, --tray. */
static class PrinterDoctorMain
{
    [System.STAThread]
    static int Main(string[] args) { return PrinterQueueManager.CustomerProgram.Run(args); }
}
