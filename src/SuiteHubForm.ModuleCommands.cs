/*
 * Runs one module page's commands and fills its list. LoadAsync either hosts a full view or loads
 * list rows from samples, the quarantine vault or a worker-thread read, and a generation counter
 * keeps older loads from touching the UI. Act runs the main button: for an unlocked live module it
 * asks for confirmation, starts an elevated child with a base64 argument and refreshes from the
 * exit code; otherwise it only edits the list to simulate the result. OperateAsync handles
 * cancelling and starting scans, hidden-folder recovery, USB settings and threat-database packs.
 */
using System;
using System.Collections.Generic;
using System.Drawing.Drawing2D;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;
using UsbGuard;

internal sealed partial class SuiteHubForm : Form
{
    sealed partial class ModuleWorkspace : Panel
    {
        async Task OperateAsync(string command)
        {
            // "cancel" is checked before the scanning guard, so a running scan can still be
            // stopped while every other command waits for it to finish.
            if (command == "cancel") { stopScan = true; return; }
            if (scanning) { state.Text = "รอการสแกนเสร็จก่อน"; return; }
            // A manual scan takes any picked folder as the drive root and gives it an empty serial
            // number.
            if (command == "manual") using (var folder = new FolderBrowserDialog()) { if (folder.ShowDialog(this) == DialogResult.OK) await ScanDrive(new UsbDriveInfo { DriveRoot = folder.SelectedPath, SerialNumber = "" }, ScanMode.Manual); return; }
            if (command == "hidden")
            {
                // Recovery needs a selected drive row outside the vault view, and the first Tag
                // field of that row is the drive root.
                if (list.SelectedItems.Count == 0 || vaultView) return;
                string root = ((string[])list.SelectedItems[0].Tag)[0];
                // The drive must still be connected, so a row for a drive removed after the list
                // loaded does nothing.
                if (!UsbMonitorAndRepair.GetConnectedUsbDrives().Any(d => d.DriveRoot == root)) return;
                var found = UsbMonitorAndRepair.FindHiddenUsbFolders(root);
                if (found.Count == 0) { state.Text = "ไม่พบโฟลเดอร์ที่ต้องกู้"; return; }
                // The confirmation shows the full count but at most ten names, so 25 folders show
                // the count 25 and the first ten names.
                if (CareDialog.Ask(this, "กู้โฟลเดอร์ " + found.Count + " รายการ?", string.Join(Environment.NewLine, found.Take(10).Select(f => f.FolderName)), "กู้โฟลเดอร์", "ยกเลิก"))
                    state.Text = "กู้โฟลเดอร์แล้ว " + UsbMonitorAndRepair.RepairHiddenFolders(found, new QuarantineVault()) + " รายการ";
                return;
            }
            if (command == "usbsettings")
            {
                // Settings are loaded fresh and only the two USB flags change, so every other
                // stored value is saved back as it was loaded.
                var s = SettingsStore.Load();
                using (var dialog = CareDialog.Settings(masterTheme, false, s.AutoScanUsb, s.AutoQuarantineMalicious))
                {
                    if (dialog.Present(this) != DialogResult.OK) return;
                    s.AutoScanUsb = dialog.FirstSetting.Checked;
                    s.AutoQuarantineMalicious = dialog.SecondSetting.Checked;
                    SettingsStore.Save(s);
                }
                return;
            }
            // One dialog variable serves both directions: an open dialog for import and a save
            // dialog for export, both limited to .zip.
            if (command == "importdb" || command == "exportdb")
                using (FileDialog dialog = command == "importdb" ? (FileDialog)new OpenFileDialog() : new SaveFileDialog())
                {
                    dialog.Filter = "ฐานข้อมูล USB (*.zip)|*.zip";
                    if (dialog.ShowDialog(this) != DialogResult.OK) return;
                    var updater = new ThreatDbUpdater(new ThreatDatabase());
                    // Import reports the Message of its result, while export returns its status
                    // text directly.
                    state.Text = command == "importdb" ? updater.ImportOfflinePack(dialog.FileName).Message : updater.ExportOfflinePack(dialog.FileName);
                }
        }

        async void ActClick(object sender, EventArgs e)
        {
            await Act();
        }

        async void LoadAsync(string result = null)
        {
            if (current == null) return;
            // Each call raises the generation and snapshots Index, so a newer load makes this one
            // drop its results after any await.
            int generation = ++this.generation, index = Index;
            reading = true;
            live = current.Unlocked;
            // A hosted view built for the other live state is closed and the summary request is
            // cleared, so the view is rebuilt for the current state.
            if (details != null && hostedLive != live) { CloseDetails(); summaryRequested = false; }
            // With no summary request and no scan, a full view is tried first: the dashboard for
            // module 0, a full view for the others. The list is filled only when no view gets
            // hosted.
            if (!summaryRequested && !scanning)
            {
                reading = false;
                if (details != null) return;
                try
                {
                    if (index == 0) ShowDashboard(); else OpenFullView();
                    if (details != null) { hostedLive = live; return; }
                }
                catch (Exception ex)
                {
                    CloseDetails(); state.Text = ex.Message;
                    return;
                }
            }
            // A live module passes -1 in place of its index.
            UpdatePreviewTabs(live ? -1 : index);
            ExtraState();
            list.Columns[0].Text = index == 2 ? "เครื่องพิมพ์" : "รายการ";
            list.Columns[1].Text = index == 2 ? "สถานะการแชร์" : "รายละเอียด";
            title.Text = current.Title + "   ·   " + (live ? "พร้อมใช้งาน" : "ทดลองดู");
            description.Text = current.Subtitle;
            state.Text = live ? "ข้อมูลจากเครื่องนี้" : "ข้อมูลตัวอย่าง · ลองเลือกแถวและกดปุ่มเพื่อดูวิธีใช้";
            key.Visible = !live;
            action.Text = live && index == 0 ? "เปิดแดชบอร์ด" : actions[index];
            // The button stays disabled while rows load and is enabled again below.
            action.Enabled = false;
            try
            {
                // Module 4 in vault view reads vault rows on a worker when live, or shows one
                // sample row on the first preview page. Other locked pages split sample strings on
                // '|', so "a|b" gives ["a","b"]. Other live pages read ReadRows on a worker.
                var rows = index == 4 && vaultView && (live || previewPage == 0) ? live ? await Task.Run(() => VaultRows()) : new List<string[]> { new[] { "example.tmp", "ตัวอย่าง · ถูกกักกัน" } } : !live ? SectionPreview(index, previewPage).Select(s => s.Split('|')).ToList() : await Task.Run(() => ReadRows(index));
                // A newer load or a disposed control discards these rows.
                if (generation != this.generation || IsDisposed) return;
                list.Items.Clear();
                // The whole row is kept in Tag, and Act and OperateAsync read field 0 as the
                // target and field 1 as the status.
                foreach (var row in rows) { var item = new ListViewItem(new[] { row[0], row[1] }) { Tag = row }; list.Items.Add(item); }
                if (list.Items.Count > 0) list.Items[0].Selected = true; else state.Text = "ยังไม่มีรายการบนเครื่องนี้";
                action.Visible = action.Visible && (live || previewPage == 0);
                // The scan module keeps its button disabled while a scan runs.
                action.Enabled = index != 4 || !scanning;
                if (index == 2 && live) UpdateSharingAction();
                if (!live && previewPage != 0)
                {
                    state.Text = "ข้อมูลตัวอย่าง · " + previewNames[index][previewPage];
                    extra.Visible = restore.Visible = delete.Visible = false;
                }
            }
            catch (Exception ex)
            {
                if (generation == this.generation && !IsDisposed) state.Text = ex.Message;
            }
            finally
            {
                // Only the latest load clears reading, so an older load that finishes late cannot
                // mark a newer read as done.
                if (generation == this.generation)
                {
                    reading = false;
                    if (result != null && !IsDisposed) state.Text = result;
                }
            }
        }

        async Task Act()
        {
            // Module and index are captured before any await, and the later current == module
            // check keeps results off a page the user has left.
            var module = current; int index = Index;
            if (live && module.Unlocked)
            {
                if (index == 0) { ShowDashboard(); return; }
                if (index == 4) { await ScanSelected(); return; }
                if (index == 3) { LoadAsync(HostedSharingActions.OpenProfiles()); return; }
                if (list.SelectedItems.Count == 0) { state.Text = "กรุณาเลือกรายการก่อน"; return; }
                string target = ((string[])list.SelectedItems[0].Tag)[0];
                // A printer row with the not-shared status starts sharing, and any other status
                // stops it.
                bool start = index == 2 && ((string[])list.SelectedItems[0].Tag)[1] == "ยังไม่แชร์";
                string operation = index == 2 ? start ? "แชร์เครื่องพิมพ์" : "หยุดแชร์เครื่องพิมพ์" : actions[index];
                if (!CareDialog.Ask(this, "ยืนยันการทำรายการ", operation + "\r\n" + target, "ดำเนินการ", "ยกเลิก")) return;
                action.Enabled = false;
                try
                {
                    string arg="--operation ";
                    if (index == 2)
                    {
                        arg = "--tool ";
                        string mode = start ? "share" : "stop";
                        // For sharing, the payload is mode, newline, name and NUL, so sharing
                        // printer P sends "share\nP\0" encoded in UTF-8 and then base64.
                        target = mode + "\n" + target + "\0";
                    }
                    // Final form: prefix, ProductId, a space, then the base64 payload.
                    string encoded = arg + module.ProductId + " " + Convert.ToBase64String(System.Text.Encoding.UTF8.GetBytes(target));
                    using (var child = ElevatedAction.Start(module.ProductId, encoded))
                    {
                        // The wait runs on a worker so the form keeps responding while the
                        // elevated child runs.
                        await Task.Run(() => child.WaitForExit());
                        if (!IsDisposed && current == module)
                            LoadAsync(ElevatedAction.Result(child.ExitCode, arg));
                    }
                }
                catch (Exception ex)
                {
                    // The button is enabled again only on failure, because on success
                    // LoadAsync reloads the page.
                    if (!IsDisposed && current == module) { action.Enabled = true; state.Text = ex.Message; }
                }
            }
            else if (list.Items.Count == 0) return;
            else
            {
                // The list is known to be non-empty here, so the first row stands in when nothing
                // is selected.
                var selected = list.SelectedItems.Count > 0 ? list.SelectedItems[0] : list.Items[0];
                // These simulated actions change only the displayed rows and status text, and
                // nothing on the machine.
                switch (index)
                {
                    case 0: state.Text = "ตัวอย่าง · ช่วง 14:32 ดิสก์ D: ทำงาน 100% ขณะ backup.exe เขียนข้อมูล"; break;
                    case 1: list.Items.Remove(selected); state.Text = "ตัวอย่าง · ยกเลิกงานแล้ว กดรีเฟรชเพื่อเริ่มใหม่"; break;
                    case 2: selected.SubItems[1].Text = "แชร์แล้ว · OFFICE-PC"; state.Text = "ตัวอย่าง · เครื่องอื่นในวง LAN จะเห็นเครื่องพิมพ์นี้"; break;
                    case 3: list.Items.Add(new ListViewItem(new[] { "PublicDocs", "แชร์แบบอ่านอย่างเดียว" })); state.Text = "ตัวอย่าง · ลูกข่ายเปิดอ่านไฟล์ได้"; break;
                    case 4: selected.SubItems[1].Text = "ตัวอย่างผลสแกน · ตรวจ 128 ไฟล์"; state.Text = "ตัวอย่าง · ตรวจเสร็จแล้ว"; break;
                }
            }
        }
    }
}
