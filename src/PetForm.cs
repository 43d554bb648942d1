/*
 * Draws a pixel-art pet in a borderless, always-on-top window whose magenta background is
 * see-through, so only the pet shows on the desktop. Callers push a state code and text through
 * SetStatus or SetPresentation. These set the tooltip and accessible name and choose the badge
 * colour that OnPaint draws. A left-button press, move and release either drags the window inside
 * the working area of the screen under the cursor or, if the pointer stays within a small
 * threshold, raises OpenRequested. A timer toggles a blink flag, and MakeIcon reuses the same
 * drawing at half scale to build an icon.
 */
using System;
using System.Drawing;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace GuardDesk
{
    // A frameless, pinned desktop companion: a chromeless window sitting on the desktop
    // TopMost. Colour outside the pet is the transparent key.
    public sealed class PetForm : Form
    {
        /// <summary>
        /// Magenta is both BackColor and TransparencyKey, so every pixel left in this colour is
        /// see-through; none of the pet colours below equal it.
        /// </summary>
        static readonly Color CanvasKey = Color.FromArgb(255, 0, 255);
        static readonly Color Fur = Color.FromArgb(226, 119, 80);
        static readonly Color FurLight = Color.FromArgb(249, 157, 114);
        static readonly Color FurShade = Color.FromArgb(170, 77, 58);
        static readonly Color Ink = Color.FromArgb(62, 47, 49);
        static readonly Color Paper = Color.FromArgb(255, 245, 226);
        /// <summary>
        /// Screen pixels per pet pixel; the 20 by 16 pet grid becomes the 80 by 64 client area.
        /// </summary>
        const int Cell = 4;

        public event Action OpenRequested;
        public event Action ScanRequested;
        public event Action HideRequested;

        /// <summary>
        /// Alternates a long open-eye wait with a short closed-eye flash, and runs only while the
        /// window is visible.
        /// </summary>
        readonly Timer blinkTimer;
        readonly ToolTip tip;
        readonly ContextMenuStrip actions;
        bool blinking;
        /// <summary>
        /// Set on first show so the corner placement happens once; later shows only pull the kept
        /// location back onto a screen.
        /// </summary>
        bool positioned;
        bool pressed;
        /// <summary>
        /// A press lasts from left-button down until release or capture loss; dragged turns true
        /// once movement passes the threshold, after which release is no longer a click.
        /// </summary>
        bool dragged;
        /// <summary>
        /// Screen point of the press, measured against for the drag threshold; grabOffset is the
        /// client point grabbed, kept under the cursor while dragging.
        /// </summary>
        Point pressAt;
        Point grabOffset;
        /// <summary>
        /// Lower-cased code that picks the badge colour; codes StatusColor does not know draw grey.
        /// </summary>
        string state = "unknown";

        public PetForm()
        {
            Text = "Gallebex 环境守护 · 桌宠";
            AccessibleRole = AccessibleRole.PushButton;
            AccessibleName = "环境守护桌宠";
            AccessibleDescription = "点击打开主面板，拖动改变位置，右键显示操作。";
            FormBorderStyle = FormBorderStyle.None;
            ShowInTaskbar = false;
            StartPosition = FormStartPosition.Manual;
            // With scaling off the form does not resize itself, keeping the client area an exact
            // multiple of Cell.
            AutoScaleMode = AutoScaleMode.None;
            ClientSize = new Size(20 * Cell, 16 * Cell);
            TopMost = true;
            BackColor = CanvasKey;
            TransparencyKey = CanvasKey;
            DoubleBuffered = true;
            Cursor = Cursors.Hand;

            actions = new ContextMenuStrip();
            actions.Items.Add("打开主面板", null, delegate { Raise(OpenRequested); });
            actions.Items.Add("立即检查", null, delegate { Raise(ScanRequested); });
            actions.Items.Add(new ToolStripSeparator());
            actions.Items.Add("隐藏桌宠", null, delegate { Raise(HideRequested); });
            // Assigning the strip to the form shows it on right-click, which is why the mouse
            // handlers only react to the left button.
            ContextMenuStrip = actions;

            tip = new ToolTip();
            tip.ShowAlways = true;
            // Needs the tooltip created above, since SetStatus writes to it.
            SetStatus("unknown", "等待检查");

            blinkTimer = new Timer();
            // The timer is started on show; each tick flips blinking and swaps the interval, so
            // eyes stay open 3600 ms and shut 160 ms.
            blinkTimer.Interval = 3600;
            blinkTimer.Tick += delegate
            {
                blinking = !blinking;
                blinkTimer.Interval = blinking ? 160 : 3600;
                Invalidate();
            };
        }

        public void SetStatus(string state, string text)
        {
            // Calls after disposal are dropped; calls from other threads are re-posted to the UI
            // thread, so they return before the update is applied.
            if (IsDisposed || Disposing) return;
            if (InvokeRequired) { BeginInvoke(new Action<string, string>(SetStatus), state, text); return; }
            // Null falls back to unknown; lower-casing lets mixed-case codes match StatusColor.
            this.state = (state ?? "unknown").ToLowerInvariant();
            string shown = string.IsNullOrWhiteSpace(text) ? "等待检查" : text;
            AccessibleName = "环境守护桌宠，" + shown;
            tip.SetToolTip(this, shown + "\n点击打开主面板 · 拖动桌宠 · 右键操作");
            Invalidate();
        }

        /// <summary>
        /// The state is replaced only when severity is greater than GuardSeverity.Of(state),
        /// otherwise kept; a non-empty exit is appended to the text as a second line.
        /// </summary>
        public void SetPresentation(int severity, string text, string exit)
        {
            // Keep the badge RefreshStatus set; a severity only raises it to warn or bad.
            SetStatus(severity > GuardSeverity.Of(state) ? GuardSeverity.Code(severity) : state, string.IsNullOrEmpty(exit) ? text : text + "\n出口 " + exit);
        }

        protected override void OnVisibleChanged(EventArgs e)
        {
            base.OnVisibleChanged(e);
            // Guards against a visibility change arriving before the constructor has created the
            // timer.
            if (blinkTimer == null) return;
            if (Visible)
            {
                if (!positioned)
                {
                    // First placement: bottom-right of the working area on the monitor holding the
                    // cursor, inset 24 pixels, clamped in case the area is too small.
                    var work = Screen.FromPoint(Cursor.Position).WorkingArea;
                    Location = Constrain(new Point(work.Right - Width - 24, work.Bottom - Height - 24), work);
                    positioned = true;
                }
                else Location = Constrain(Location, Screen.FromRectangle(Bounds).WorkingArea);
                blinkTimer.Start();
            }
            else { blinkTimer.Stop(); blinking = false; }
        }

        protected override void OnMouseDown(MouseEventArgs e)
        {
            base.OnMouseDown(e);
            if (e.Button != MouseButtons.Left) return;
            pressed = true;
            dragged = false;
            pressAt = PointToScreen(e.Location);
            grabOffset = e.Location;
            // Capture keeps move and up events arriving when a fast drag moves the cursor outside
            // the small window.
            Capture = true;
        }

        protected override void OnMouseMove(MouseEventArgs e)
        {
            base.OnMouseMove(e);
            if (!pressed || !Capture) return;
            var now = PointToScreen(e.Location);
            var drag = SystemInformation.DragSize;
            // Before a drag starts, movement below half the system drag size (at least 2) on both
            // axes is ignored; with a 4 by 4 drag size a 1-pixel move is ignored and a 2-pixel
            // move starts dragging.
            if (!dragged && Math.Abs(now.X - pressAt.X) < Math.Max(2, drag.Width / 2)
                && Math.Abs(now.Y - pressAt.Y) < Math.Max(2, drag.Height / 2)) return;
            dragged = true;
            // Keeps the grabbed point under the cursor and clamps to the monitor under the cursor,
            // so the pet can cross monitors but stays inside one working area.
            Location = Constrain(new Point(now.X - grabOffset.X, now.Y - grabOffset.Y),
                Screen.FromPoint(now).WorkingArea);
        }

        protected override void OnMouseUp(MouseEventArgs e)
        {
            // Judged before pressed is cleared; a release outside the window or after any drag
            // raises nothing.
            bool click = e.Button == MouseButtons.Left && pressed && !dragged && ClientRectangle.Contains(e.Location);
            if (e.Button == MouseButtons.Left) { pressed = false; Capture = false; }
            base.OnMouseUp(e);
            if (click) Raise(OpenRequested);
        }

        protected override void OnMouseCaptureChanged(EventArgs e)
        {
            base.OnMouseCaptureChanged(e);
            // If another window takes the capture, the press is cancelled so a later release
            // cannot count as a click.
            if (!Capture) pressed = false;
        }

        protected override bool ProcessCmdKey(ref Message msg, Keys keyData)
        {
            // Enter and Space act like a click, matching the push-button accessible role.
            if (keyData == Keys.Return || keyData == Keys.Space)
            {
                Raise(OpenRequested);
                return true;
            }
            return base.ProcessCmdKey(ref msg, keyData);
        }

        private Point Constrain(Point desired, Rectangle work)
        {
            // Clamps each axis so the whole window fits; e.g. with a work area from 0 to 1920 and
            // width 80, x is held between 0 and 1840, and if the area is narrower than the window,
            // the left edge wins.
            int x = Math.Max(work.Left, Math.Min(desired.X, work.Right - Width));
            int y = Math.Max(work.Top, Math.Min(desired.Y, work.Bottom - Height));
            return new Point(x, y);
        }

        /// <summary>
        /// With no subscribers the event is a no-op.
        /// </summary>
        static void Raise(Action action) { if (action != null) action(); }

        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            DrawPet(e.Graphics, Cell, 0, 0, blinking, state);
        }

        // The state is a small badge beside the pet rather than a colour wash over the whole pet.
        static void DrawPet(Graphics g, int scale, int x, int y, bool blink, string state)
        {
            using (Brush fur = new SolidBrush(Fur), lt = new SolidBrush(FurLight),
                   shade = new SolidBrush(FurShade), ink = new SolidBrush(Ink),
                   paper = new SolidBrush(Paper), status = new SolidBrush(StatusColor(state)))
            {
                // Coordinates are in pet pixels; x/y is the drawing origin.
                Action<Brush, int, int, int, int> px = delegate(Brush brush, int col, int row, int w, int h)
                {
                    // Each pet pixel becomes a scale-sized square offset by the origin; at scale
                    // 4, column 3 row 4 starts at (12, 16).
                    g.FillRectangle(brush, x + col * scale, y + row * scale, w * scale, h * scale);
                };

                // Body.
                px(shade, 3, 4, 13, 7);
                // Later fills paint over earlier ones; the shade block drawn first stays visible
                // only on rows 9 and 10 below the fur.
                px(fur, 4, 2, 11, 1);
                px(fur, 3, 3, 13, 6);
                px(lt, 4, 3, 5, 1);

                // Side paws.
                px(fur, 1, 6, 2, 3);
                px(fur, 16, 5, 2, 3);
                px(lt, 17, 4, 1, 2);

                // Legs.
                px(fur, 4, 10, 2, 3);
                px(shade, 7, 10, 2, 2);
                px(fur, 11, 10, 2, 3);
                px(shade, 14, 10, 1, 2);

                // Eyes.
                px(ink, 6, blink ? 7 : 5, blink ? 2 : 1, blink ? 1 : 3);
                px(ink, 12, blink ? 7 : 5, blink ? 2 : 1, blink ? 1 : 3);

                // State badge.
                px(ink, 15, 10, 3, 5);
                px(ink, 14, 11, 5, 3);
                px(paper, 15, 11, 3, 3);
                px(status, 16, 11, 1, 3);
                px(status, 15, 12, 3, 1);
            }
        }

        static Color StatusColor(string state)
        {
            // Matching ignores case; null and unlisted codes get the neutral grey.
            switch ((state ?? "").ToLowerInvariant())
            {
                case "ok": return Color.FromArgb(34, 145, 100);     // green
                case "warn": return Color.FromArgb(213, 119, 23);   // orange
                case "bad": return Color.FromArgb(196, 55, 42);     // red
                case "busy": case "info": return Color.FromArgb(64, 128, 190); // blue
                default: return Color.FromArgb(135, 133, 136);      // neutral
            }
        }

        // Build a taskbar/Alt-Tab icon that matches the current state.
        public static Icon MakeIcon(string state)
        {
            // A 32-bit ARGB bitmap cleared to transparent gives the icon real transparency instead
            // of the magenta key.
            using (var bmp = new Bitmap(40, 40, System.Drawing.Imaging.PixelFormat.Format32bppArgb))
            {
                using (var g = Graphics.FromImage(bmp))
                {
                    g.Clear(Color.Transparent);
                    // Half scale and shifted down 2 pixels, the 20 by 16 grid becomes 40 by 32 and
                    // sits inside the 40 by 40 bitmap, always with open eyes.
                    DrawPet(g, 2, 0, 2, false, state);
                }
                // GetHicon makes an unmanaged handle that Icon.FromHandle does not own, so a clone
                // is returned and the handle destroyed in finally.
                IntPtr h = bmp.GetHicon();
                try { using (var icon = Icon.FromHandle(h)) return (Icon)icon.Clone(); }
                finally { DestroyIcon(h); }
            }
        }

        [DllImport("user32.dll", SetLastError = true)]
        static extern bool DestroyIcon(IntPtr hIcon);

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                // Releases the timer, tooltip and menu created in the constructor.
                if (blinkTimer != null) blinkTimer.Dispose();
                if (tip != null) tip.Dispose();
                if (actions != null) actions.Dispose();
            }
            base.Dispose(disposing);
        }
    }
}
