// Stands in for the Windows shell's progress dialog (the COM class ProgressDialog and its
// IProgressDialog interface), which Mono cannot create: a small Windows Forms window on the
// stand-in's UI thread.
using System;
using System.Drawing;
using System.Threading;
using System.Windows.Forms;

namespace dao4syncgdoc
{
    /// <summary>
    /// The members of the shell's IProgressDialog that WinProgressDialog calls.
    /// </summary>
    internal interface IProgressDialog
    {
        void StartProgressDialog(IntPtr hwndParent, object punkEnableModless, uint dwFlags, IntPtr pvResevered);
        void StopProgressDialog();
        void SetTitle(string pwzTitle);
        void SetAnimation(IntPtr hInstAnimation, ushort idAnimation);
        bool HasUserCancelled();
        void SetProgress(uint dwCompleted, uint dwTotal);
        void SetProgress64(ulong ullCompleted, ulong ullTotal);
        void SetLine(uint dwLineNum, string pwzString, bool fCompactPath, IntPtr pvResevered);
        void SetCancelMsg(string pwzCancelMsg, object pvResevered);
        void Timer(uint dwTimerAction, object pvResevered);
    }

    /// <summary>
    /// Keeps what the setters give and shows it once the window is open; the window closes on
    /// StopProgressDialog.
    /// </summary>
    internal class ProgressDialog : IProgressDialog
    {
        private const uint PROGDLG_MARQUEEPROGRESS = 0x20;
        private string title = "";
        private string[] lines = { "", "", "" };
        private string cancelMsg = "";
        private ushort animation = 0;
        private ulong complete = 0;
        private ulong total = 0;
        private volatile bool cancelled = false;
        private Form form = null;
        // Every window of the stand-in is made, drawn and closed on one UI thread, which runs
        // for the rest of the process; ui is a hidden control of that thread.
        private static Control ui = null;
        private static readonly object uiLock = new object();
        private Label[] lineLabels = new Label[3];
        private Label animationLabel, cancelLabel;
        private ProgressBar bar;

        public void StartProgressDialog(IntPtr hwndParent, object punkEnableModless, uint dwFlags, IntPtr pvResevered)
        {
            UiThread().BeginInvoke((MethodInvoker)delegate
            {
                CreateForm(dwFlags);
                Show();
                form.Show();
            });
        }

        // Queued behind the opening, so it also closes a window that had not opened yet.
        public void StopProgressDialog()
        {
            UiThread().BeginInvoke((MethodInvoker)delegate
            {
                if (form != null && !form.IsDisposed) form.Close();
            });
        }

        // The first call starts the thread and waits until it can take windows, so a display that
        // cannot be opened is thrown to the caller.
        private static Control UiThread()
        {
            lock (uiLock)
            {
                if (ui != null) return ui;
                ManualResetEvent ready = new ManualResetEvent(false);
                Exception error = null;
                Control control = null;
                Thread thread = new Thread(delegate()
                {
                    try
                    {
                        control = new Control();
                        control.Visible = false;
                        IntPtr handle = control.Handle; // BeginInvoke needs the handle
                        ready.Set();
                        Application.Run();
                    }
                    catch (Exception e)
                    {
                        error = e;
                        ready.Set();
                    }
                });
                thread.IsBackground = true;
                thread.SetApartmentState(ApartmentState.STA);
                thread.Start();
                ready.WaitOne();
                if (error != null) throw error;
                ui = control;
                return ui;
            }
        }

        public void SetTitle(string pwzTitle)
        {
            title = pwzTitle.TrimEnd('\0');
            Refresh();
        }

        public void SetAnimation(IntPtr hInstAnimation, ushort idAnimation)
        {
            animation = idAnimation;
            Refresh();
        }

        public bool HasUserCancelled()
        {
            return cancelled;
        }

        public void SetProgress(uint dwCompleted, uint dwTotal)
        {
            SetProgress64(dwCompleted, dwTotal);
        }

        public void SetProgress64(ulong ullCompleted, ulong ullTotal)
        {
            complete = ullCompleted;
            total = ullTotal;
            Refresh();
        }

        public void SetLine(uint dwLineNum, string pwzString, bool fCompactPath, IntPtr pvResevered)
        {
            lines[dwLineNum - 1] = pwzString.TrimEnd('\0');
            Refresh();
        }

        public void SetCancelMsg(string pwzCancelMsg, object pvResevered)
        {
            cancelMsg = pwzCancelMsg.TrimEnd('\0');
            Refresh();
        }

        public void Timer(uint dwTimerAction, object pvResevered)
        {
        }

        private Form CreateForm(uint flags)
        {
            Form f = new Form();
            form = f;
            f.FormBorderStyle = FormBorderStyle.FixedDialog;
            f.ControlBox = false;
            f.StartPosition = FormStartPosition.CenterScreen;
            f.ClientSize = new Size(420, 180);
            for (int i = 0; i < 3; i++)
                lineLabels[i] = AddLabel(f, 10 + i * 22);
            animationLabel = AddLabel(f, 76);
            bar = new ProgressBar();
            bar.SetBounds(12, 102, 396, 20);
            if ((flags & PROGDLG_MARQUEEPROGRESS) != 0) bar.Style = ProgressBarStyle.Marquee;
            f.Controls.Add(bar);
            cancelLabel = AddLabel(f, 140);
            cancelLabel.Width = 300;
            Button cancel = new Button();
            cancel.Text = "Cancel";
            cancel.SetBounds(333, 136, 75, 26);
            cancel.Click += delegate
            {
                cancelled = true;
                cancel.Enabled = false;
                Show();
            };
            f.Controls.Add(cancel);
            return f;
        }

        private static Label AddLabel(Form f, int top)
        {
            Label label = new Label();
            label.SetBounds(12, top, 396, 20);
            label.AutoEllipsis = true;
            f.Controls.Add(label);
            return label;
        }

        // Runs on the UI thread.
        private void Show()
        {
            if (form == null || form.IsDisposed) return;
            form.Text = title;
            for (int i = 0; i < 3; i++)
                lineLabels[i].Text = lines[i];
            animationLabel.Text = animation == 0 ? "" : "Animation " + animation;
            bar.Value = total == 0 ? 0 : (int)(Math.Min(complete, total) * 100 / total);
            cancelLabel.Text = cancelled ? cancelMsg : "";
        }

        private void Refresh()
        {
            if (ui != null) ui.BeginInvoke((MethodInvoker)Show);
        }
    }
}
