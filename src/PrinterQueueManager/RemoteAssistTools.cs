/*
 * Decides whether the account that owns this process is the same Windows account signed in to the
 * process's session, and supplies a label control for the UI. EnsureInteractiveAccount reads the
 * session's user and domain through WTS and takes the process's name and SID from its token. It
 * also resolves a SID for the session user, then hands everything to ValidateIdentity.
 * ValidateIdentity compares SIDs when both are known and otherwise falls back to the domain\name
 * comparison in ValidateAccounts. RunForInteractiveAccount puts such a check in front of an
 * operation, and WrapLabel paints with the same format flags it measures with.
 */
using System;
using System.Drawing;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Security.Principal;
using System.Windows.Forms;

namespace PrinterQueueManager
{
    public static class WindowsUserContext
    {
        /// <summary>
        /// Shared failure text used whenever an account cannot be determined, whether from blank
        /// names, a thrown check or a null result.
        /// </summary>
        const string UnknownAccountMessage =
            "ยังยืนยันบัญชี Windows ของผู้ใช้ที่กำลังใช้งานไม่ได้ จึงไม่ตั้งค่ารายการส่วนตัว" +
            " กรุณาให้ผู้ดูแลตรวจเซสชัน Windows แล้วลองใหม่ หรือเพิ่มเครื่องพิมพ์ผ่านการตั้งค่า Windows ในบัญชีผู้ใช้ที่ต้องการ";

        [DllImport("wtsapi32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        static extern bool WTSQuerySessionInformation(IntPtr server, int sessionId, int infoClass, out IntPtr buffer, out uint bytes);
        [DllImport("wtsapi32.dll")]
        static extern void WTSFreeMemory(IntPtr memory);

        /// <summary>
        /// Returns one WTS session field as a string, or an empty string when the query fails,
        /// returns no buffer, or reports fewer than 2 bytes, which cannot hold even one UTF-16
        /// character.
        /// </summary>
        static string SessionText(int sessionId, int infoClass)
        {
            IntPtr buffer = IntPtr.Zero;
            try
            {
                uint bytes;
                if (!WTSQuerySessionInformation(IntPtr.Zero, sessionId, infoClass, out buffer, out bytes) || buffer == IntPtr.Zero || bytes < 2) return "";
                return Marshal.PtrToStringUni(buffer) ?? "";
            }
            finally
            {
                // Any non-null buffer is freed on every path, including the early empty-string
                // return.
                if (buffer != IntPtr.Zero) WTSFreeMemory(buffer);
            }
        }

        /// <summary>
        /// Resolves a SID string for the session account, trying the domain-qualified name first
        /// and the bare name second. Lookup errors are swallowed, and an empty result means
        /// unresolved, which makes ValidateIdentity fall back to name comparison.
        /// </summary>
        static string TryResolveSid(string domain, string user)
        {
            string name = (user ?? "").Trim();
            string dom = (domain ?? "").Trim();
            if (name.Length == 0) return "";

            if (dom.Length > 0)
            {
                try
                {
                    SecurityIdentifier s = new NTAccount(dom, name).Translate(typeof(SecurityIdentifier)) as SecurityIdentifier;
                    if (s != null) return s.Value;
                }
                catch { }
            }

            try
            {
                SecurityIdentifier s = new NTAccount(name).Translate(typeof(SecurityIdentifier)) as SecurityIdentifier;
                if (s != null) return s.Value;
            }
            catch { }

            return "";
        }

        // Presence and registration decisions belong to the signed-in Windows
        // user, not whichever account started this process. During Remote
        // Assist/RDP this can intentionally be a different account. Compare the
        // complete domain+name strings so that users such as customer\alice and
        // branch\alice are not treated as the same account.
        public static ActionResult EnsureInteractiveAccount()
        {
            try
            {
                int sessionId;
                using (Process current = Process.GetCurrentProcess())
                    sessionId = current.SessionId;

                // An empty result for either field leaves the later checks without that part of
                // the account.
                string sessionUser = SessionText(sessionId, 5);   // WTSUserName
                string sessionDomain = SessionText(sessionId, 7); // WTSDomainName
                string processIdentity = "";
                string processSid = "";
                using (WindowsIdentity identity = WindowsIdentity.GetCurrent())
                {
                    processIdentity = identity.Name ?? "";
                    processSid = identity.User != null ? identity.User.Value : "";
                }

                string sessionSid = TryResolveSid(sessionDomain, sessionUser);

                string processDomain = "";
                string processUser = "";
                // Splits the token name at the first backslash only when both sides are non-empty:
                // corp\bob gives corp and bob, while bob or corp\ leave both parts empty.
                int sep = processIdentity.IndexOf('\\');
                if (sep > 0 && sep < processIdentity.Length - 1)
                {
                    processDomain = processIdentity.Substring(0, sep);
                    processUser = processIdentity.Substring(sep + 1);
                }

                return ValidateIdentity(sessionDomain, sessionUser, processDomain, processUser, sessionSid, processSid);
            }
            catch
            {
                // A failure while gathering identities counts as an unknown account, so the action
                // is refused rather than allowed.
                return ActionResult.Fail(UnknownAccountMessage, false);
            }
        }

        public static ActionResult ValidateIdentity(
            string sessionDomain, string sessionUser,
            string processDomain, string processUser,
            string sessionSid, string processSid)
        {
            // When both SIDs are known they alone decide the result, and names are used only to
            // word the mismatch message.
            if (!string.IsNullOrWhiteSpace(sessionSid) && !string.IsNullOrWhiteSpace(processSid))
            {
                if (string.Equals(sessionSid.Trim(), processSid.Trim(), StringComparison.OrdinalIgnoreCase))
                    return ActionResult.Ok("ยืนยันบัญชีผู้ใช้ Windows แล้ว");

                // Differing SIDs always fail; the labels only choose between the detailed and the
                // generic message, e.g. a session user with no domain still gives the label alice.
                string interactiveLabel = FormatAccountLabel(sessionDomain, sessionUser);
                string processLabel = FormatAccountLabel(processDomain, processUser);
                if (interactiveLabel.Length > 0 && processLabel.Length > 0)
                    return MismatchResult(interactiveLabel, processLabel);

                return ActionResult.Fail(
                    "บัญชีที่เปิดโปรแกรมไม่ตรงกับผู้ใช้ที่ล็อกอินอยู่ จึงไม่ตั้งค่ารายการส่วนตัวให้บัญชีอื่น" +
                    " กรุณาเพิ่มเครื่องพิมพ์หรือเปิดพร้อม Windows ในบัญชีที่ใช้งานจริง",
                    false);
            }

            // With either SID missing, the decision rests on the domain and user names.
            return ValidateAccounts(sessionDomain, sessionUser, processDomain, processUser);
        }

        public static ActionResult ValidateAccounts(
            string sessionDomain, string sessionUser,
            string processDomain, string processUser)
        {
            // All four parts are required, so a process name without a backslash always ends here
            // as an unknown account.
            if (string.IsNullOrWhiteSpace(sessionDomain) || string.IsNullOrWhiteSpace(sessionUser) ||
                string.IsNullOrWhiteSpace(processDomain) || string.IsNullOrWhiteSpace(processUser))
                return ActionResult.Fail(UnknownAccountMessage, false);

            // Parts are trimmed, joined, then compared ordinally ignoring case, so CORP\Bob
            // matches corp\bob while customer\alice does not match branch\alice.
            string interactive = sessionDomain.Trim() + "\\" + sessionUser.Trim();
            string process = processDomain.Trim() + "\\" + processUser.Trim();
            if (!string.Equals(interactive, process, StringComparison.OrdinalIgnoreCase))
                return MismatchResult(interactive, process);

            return ActionResult.Ok("ยืนยันบัญชีผู้ใช้ Windows แล้ว");
        }

        static string FormatAccountLabel(string domain, string user)
        {
            string dom = (domain ?? "").Trim();
            string name = (user ?? "").Trim();
            if (dom.Length > 0 && name.Length > 0) return dom + "\\" + name;
            return name;
        }

        /// <summary>
        /// The message names the process account and the signed-in account, and directs the user to
        /// set things up in the signed-in account.
        /// </summary>
        static ActionResult MismatchResult(string interactive, string process)
        {
            return ActionResult.Fail(
                "Windows เปิดโปรแกรมด้วยบัญชี " + process + " แต่ผู้ใช้ที่กำลังใช้งานคือ " + interactive +
                " จึงไม่เพิ่มเครื่องพิมพ์หรือตั้งค่าเปิดพร้อม Windows ให้บัญชีอื่น" +
                " กรุณาเพิ่มเครื่องพิมพ์ผ่านการตั้งค่า Windows ในบัญชี " + interactive +
                " หรือให้ผู้ดูแลตั้งค่าเปิดพร้อม Windows สำหรับบัญชีนั้น",
                false);
        }

        // Runs the operation only after the account check succeeds; fails
        // closed when the check throws or returns nothing.
        public static ActionResult RunForInteractiveAccount(Func<ActionResult> checkAccount, Func<ActionResult> operation)
        {
            ActionResult validation;
            try { validation = checkAccount(); }
            catch { return ActionResult.Fail(UnknownAccountMessage, false); }
            if (validation == null)
                return ActionResult.Fail(UnknownAccountMessage, false);
            if (!validation.Success)
                return validation;
            // The operation runs outside the try, so its own exceptions reach the caller. A failed
            // validation is returned unchanged, which keeps its message.
            return operation();
        }
    }

    /// <summary>
    /// Owner-drawn text label that never takes focus. Its settings are public fields, so changing
    /// them does not trigger a repaint.
    /// </summary>
    public class WrapLabel : Control, IMeasure
    {
        public Font LabelFont;
        public Color TextColor;
        public bool Center;
        public bool SingleLine;

        /// <summary>
        /// Shared by MeasureHeight and OnPaint so measured and drawn layouts agree; NoPrefix keeps
        /// ampersands literal.
        /// </summary>
        TextFormatFlags Flags
        {
            get
            {
                TextFormatFlags f = TextFormatFlags.NoPrefix | TextFormatFlags.NoPadding;
                // single-line: ใส่ ellipsis แทนการตัด "..." แบบ silent — ชื่อรุ่นยาว
                // จะแสดงเป็น "Brother HL-L2500..." แทนที่จะถูกตัดเฉย ๆ จนหายไป
                f |= SingleLine ? (TextFormatFlags.EndEllipsis | TextFormatFlags.SingleLine)
                                : (TextFormatFlags.WordBreak | TextFormatFlags.TextBoxControl);
                if (Center) f |= TextFormatFlags.HorizontalCenter;
                return f;
            }
        }

        public WrapLabel(string text, Font font, Color color)
        {
            Text = text;
            LabelFont = font;
            TextColor = color;
            // Painting is done by the control itself with double buffering, and it repaints on
            // every resize so wrapped lines reflow to the new width.
            SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
            SetStyle(ControlStyles.Selectable, false);
            TabStop = false;
        }

        public int MeasureHeight(int width)
        {
            if (string.IsNullOrEmpty(Text)) return 0;
            // Width is clamped to at least 10 pixels, so width 0 measures at 10. Single-line mode
            // passes height 0, while wrap mode allows unbounded height so every line is counted.
            Size s = TextRenderer.MeasureText(Text, LabelFont, new Size(Math.Max(10, width), SingleLine ? 0 : int.MaxValue), Flags);
            // One pixel of slack is added to the measured height; empty text yields 0.
            return s.Height + 1;
        }

        protected override void OnTextChanged(EventArgs e)
        {
            // Text is drawn only in OnPaint, so a text change must request its own repaint.
            Invalidate();
            base.OnTextChanged(e);
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            // The whole client area is filled first so text from the previous paint does not
            // remain.
            e.Graphics.Clear(BackColor);
            TextRenderer.DrawText(e.Graphics, Text, LabelFont, ClientRectangle, TextColor, Flags);
        }
    }
}
