/*
 * Holds the state of one file transfer: document fields, error and cancel flags, and a progress
 * dialog shown only for large files. Each Start method builds a ProgressPlayer and runs its
 * CreateProgress on a new thread. That player sets isCancelled when the user cancels. StopProgress
 * then stops the dialog and aborts the thread.
 */
using System.IO;
using System.Threading;
using log4net;

namespace dao4syncgdoc
{
    internal class UserState
    {
        /// <summary>
        /// Compared in bytes against FileInfo.Length and must be strictly greater, so a 300000-byte
        /// file shows progress but one of exactly 256000 does not.
        /// </summary>
        private const uint SHOW_PROGRESS_LIMIT = 256000;
        private string fromDest;
        public bool isError = false;
        /// <summary>
        /// Written from the dialog thread by ProgressPlayer.OnCancelled.
        /// </summary>
        public bool isCancelled = false;
        public string errorDesc = "";
        public string fileName = "";
        private string toDest = "";
        public string DocId = "";
        public string DocUpdated = "";
        public string DocUri = "";
        public string DocTitle = "";
        public Thread oThreadProgress = null;
        public ProgressPlayer progress = null;
        private bool showProgress = false;

        public UserState(string fileName, string fromDest, string toDest, FileInfo fileInfo)
        {
            this.fileName = fileName;
            this.fromDest = fromDest;
            this.toDest = toDest;
            //	Only show progress for files bigger than the limit
            if (fileInfo != null && fileInfo.Length > SHOW_PROGRESS_LIMIT)
                showProgress = true;
        }

        /// <summary>
        /// Leaves showProgress false, so every progress method does nothing.
        /// </summary>
        public UserState()
        {
            fileName = "";
            fromDest = "";
            toDest = "";
        }

        /// <summary>
        /// When showProgress is true, a Start method must run first, or progress and
        /// oThreadProgress are null here.
        /// </summary>
        public void StopProgress()
        {
            if (showProgress)
            {
                progress.Stop();
                oThreadProgress.Abort();
            }
        }

        public void StartProgressUpdate(bool marquee, ILog logger)
        {
            if (showProgress)
            {
                progress = new ProgressPlayer(this, "DAO4Sync - Updating ...", fileName,
                    "From '" + fromDest + "' to '" + toDest + "'", "", marquee, logger);
                // CreateProgress blocks in the dialog loop, so it runs on its own thread.
                oThreadProgress = new Thread(new ThreadStart(progress.CreateProgress));
                oThreadProgress.Start();
            }
        }

        public void StartProgress(bool marquee, string title, string line1, string line2, string line3, ILog logger)
        {
            if (showProgress)
            {
                progress = new ProgressPlayer(this, title, line1, line2, line3, marquee, logger);
                oThreadProgress = new Thread(new ThreadStart(progress.CreateProgress));
                oThreadProgress.Start();
            }
        }

        public enum OperationType
        {
            copyToRemote = 0,
            copyToLocal = 1,
            update = 2
        }
    }
}
