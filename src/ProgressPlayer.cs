using System;
using log4net;

namespace dao4syncgdoc
{
    /// <summary>
    /// Runs a WinProgressDialog on its own thread. Another thread reports progress through SetStep,
    /// and a cancel in the dialog sets userState.isCancelled.
    /// </summary>
    internal class ProgressPlayer
    {
        [System.Runtime.InteropServices.DllImport("user32.dll")]
        private static extern int GetForegroundWindow();
        WinProgressDialog progress = null;
        string title = "";
        string line1 = "";
        string line2 = "";
        string line3 = "";
        UserState userState = null;
        private int step = 0;
        private bool marquee = false;
        ILog logger = null;

        public ProgressPlayer(UserState userState, string title, string line1, string line2, string line3, bool marquee, ILog logger)
        {
            this.userState = userState;
            this.title = title;
            this.line1 = line1;
            this.line2 = line2;
            this.line3 = line3;
            this.marquee = marquee;
            this.logger = logger;
        }

        public void SetStep(int step)
        {
            this.step = step;
        }

        /// <summary>
        /// The dialog's Start loop calls this without pausing, so the 25 ms sleep limits how often
        /// it polls. Returning 100 (Total) or more ends the loop and closes the dialog.
        /// </summary>
        uint DoProgressStep()
        {
            System.Threading.Thread.Sleep(25);

            //	If we return 100 we are complete we can stop the timer
            //	and stop the dialog as well
            return (uint)step;
        }

        void OnCancelled(object sender, EventArgs e)
        {
            userState.isCancelled = true;
        }

        /// <summary>
        /// Blocks inside progress.Start until step reaches 100 or the user cancels, so it must run
        /// on a thread other than the worker's.
        /// </summary>
        public void CreateProgress()
        {
            try
            {
                int upwindow = GetForegroundWindow();
                IntPtr nDesktopHandle = IntPtr.Zero;
                progress = new WinProgressDialog(nDesktopHandle);

                // Total is 100, so step is read as a percentage.
                progress.Complete = 0;
                progress.Total = 100;

                progress.Title = title;
                progress.CancelMessage = "Cancelling operation, please wait.";

                //If marquee then return busy state.
                if (marquee)
                    progress.Flags = WinProgressDialog.IPD_Flags.Modal
                        | WinProgressDialog.IPD_Flags.Marquee;
                else
                    progress.Flags = WinProgressDialog.IPD_Flags.Modal
                        | WinProgressDialog.IPD_Flags.AutoTime;

                //	Set Animation to the file copy animation stored 
                //	inside shell32.dll
                progress.Animation = WinProgressDialog.IPD_Animations.FileCopy;

                //	Three lines of text for our dialog.  Third line
                //	will display remaining time.
                progress.SetLine(WinProgressDialog.IPD_Lines.LineOne, line1, false);
                progress.SetLine(WinProgressDialog.IPD_Lines.LineTwo, line2, false);

                WinProgressDialog.ProgressOperationCallback callback = DoProgressStep;

                // Must be subscribed before Start, because Start does not return until the loop
                // ends.
                progress.OnUserCancelled += OnCancelled;

                //	Start dialog.  This will automatically fire off the copy operation that will
                //	drive the dialog box
                progress.Start(callback);
            }
            catch (Exception ex)
            {
                // If creation fails, progress may stay null; Stop then throws and logs instead of
                // closing anything.
                logger.Error("Cannot create progress dialog \n" + ex.Message);
            }
        }

        public void Stop()
        {
            try
            {
                // Setting step first makes the next callback return 100, so the Start loop on the
                // dialog thread exits as well.
                step = 100;
                progress.Stop();
            }
            catch (Exception ex)
            {
                logger.Error("Cannot stop progress dialog\n" + ex.Message);
            }
        }
    }
}
