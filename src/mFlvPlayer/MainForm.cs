/*
 * Builds a fixed-layout window and wires four buttons to it. Find fills the title, description and
 * URL boxes from one FindFlv call. Download builds a FileDownload from the URL and destination
 * boxes, routes its events to the labels and progress bar, and starts it. Pause and Abort act on
 * whichever download mDownload holds, and the Pause button's own text records whether the next
 * click pauses or resumes.
 */
using System;
using System.Windows.Forms;

namespace mFlvPlayer
{
    /// <summary>
    /// Finds the video behind a page with YoutubeVideo.FindFlv and downloads it with FileDownload,
    /// whose events come on the download thread and are handed to the form with BeginInvoke.
    /// </summary>
    public class MainForm : Form
    {
        private TextBox txtPage = new TextBox();
        private Button btnFind = new Button();
        private TextBox txtTitle = new TextBox();
        private TextBox txtDescription = new TextBox();
        private TextBox txtVideoUrl = new TextBox();
        private TextBox txtDestination = new TextBox();
        private Button btnDownload = new Button();
        private ProgressBar pbProgress = new ProgressBar();
        private Label lblSize = new Label();
        private Label lblReceived = new Label();
        private Label lblSpeed = new Label();
        private Button btnPause = new Button();
        private Button btnAbort = new Button();
        private Label lblStatus = new Label();
        /// <summary>
        /// Null until the first Download click, which is why Pause and Abort check it first; each
        /// later Download click replaces it with a new download.
        /// </summary>
        private FileDownload mDownload;

        public MainForm()
        {
            Text = "mFlvPlayer";
            // 520x330 is just large enough for the lowest row, the status label at y=305.
            ClientSize = new System.Drawing.Size(520, 330);
            Place(txtPage, 10, 10, 400, "");
            Place(btnFind, 420, 8, 90, "Find");
            Place(txtTitle, 10, 40, 500, "");
            Place(txtDescription, 10, 70, 500, "");
            txtDescription.Multiline = true;
            // An 80-pixel box starting at y=70 ends at 150, so the URL row at y=160 clears it.
            txtDescription.Height = 80;
            Place(txtVideoUrl, 10, 160, 500, "");
            Place(txtDestination, 10, 190, 400, "video.flv");
            Place(btnDownload, 420, 188, 90, "Download");
            Place(pbProgress, 10, 220, 500, "");
            Place(lblSize, 10, 250, 160, "");
            Place(lblReceived, 180, 250, 160, "");
            Place(lblSpeed, 350, 250, 160, "");
            Place(btnPause, 10, 275, 90, "Pause");
            Place(btnAbort, 110, 275, 90, "Abort");
            Place(lblStatus, 10, 305, 500, "");
            btnFind.Click += btnFind_Click;
            btnDownload.Click += btnDownload_Click;
            btnPause.Click += btnPause_Click;
            btnAbort.Click += btnAbort_Click;
        }

        /// <summary>
        /// Sets only position and width and keeps the control's default height; controls are added
        /// in call order.
        /// </summary>
        private void Place(Control c, int x, int y, int width, string text)
        {
            c.SetBounds(x, y, width, c.Height);
            c.Text = text;
            Controls.Add(c);
        }

        private void SetText(Control c, string text)
        {
            // BeginInvoke queues the assignment to run on the form's thread and returns at once,
            // so the caller never waits for the UI.
            BeginInvoke((MethodInvoker)delegate { c.Text = text; });
        }

        private void btnFind_Click(object sender, EventArgs e)
        {
            YoutubeVideo.FileInfo info = new YoutubeVideo().FindFlv(txtPage.Text);
            txtTitle.Text = info.Title;
            txtDescription.Text = info.Description;
            txtVideoUrl.Text = info.Url;
            // A null or empty URL is the only sign of failure checked here; title and description
            // are shown as they came.
            lblStatus.Text = String.IsNullOrEmpty(info.Url) ? "No video was found." : "Found: " + info.Title;
        }

        private void btnDownload_Click(object sender, EventArgs e)
        {
            mDownload = new FileDownload(txtVideoUrl.Text, txtDestination.Text);
            // Counts are shown as raw byte numbers, so 300000 bytes appears as "Size: 300000".
            mDownload.Size += delegate(long iBytes) { SetText(lblSize, "Size: " + iBytes); };
            mDownload.Received += delegate(long iBytes) { SetText(lblReceived, "Received: " + iBytes); };
            mDownload.Speed += delegate(string sKb) { SetText(lblSpeed, "Speed: " + sKb); };
            // The progress bar needs its Value set rather than Text, so it calls BeginInvoke
            // directly instead of going through SetText.
            mDownload.Progress += delegate(int iProgress) { BeginInvoke((MethodInvoker)delegate { pbProgress.Value = iProgress; }); };
            mDownload.DownloadCompleted += delegate(bool bSuccess) { SetText(lblStatus, bSuccess ? "Download completed." : "Download stopped."); };
            // The toggle state lives in this text, so a fresh download must start in the "Pause"
            // state.
            btnPause.Text = "Pause";
            lblStatus.Text = "Downloading...";
            mDownload.Start();
        }

        /// <summary>
        /// Pause ends the download thread; Start again resumes from the partial file.
        /// </summary>
        private void btnPause_Click(object sender, EventArgs e)
        {
            if (mDownload == null)
                return;
            if (btnPause.Text == "Pause")
            {
                // Only requests the stop; the button flips at once even though the download thread
                // may still be running.
                mDownload.Pause = true;
                btnPause.Text = "Resume";
            }
            else
            {
                // Waits for the paused thread to end before Start creates another one.
                mDownload.thrDownload.Join();
                btnPause.Text = "Pause";
                lblStatus.Text = "Downloading...";
                mDownload.Start();
            }
        }

        private void btnAbort_Click(object sender, EventArgs e)
        {
            if (mDownload != null)
                mDownload.Abort();
        }
    }
}
