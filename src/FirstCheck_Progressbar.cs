/*
 * Shows a borderless-progress marquee window while a long step runs: the constructor fills a
 * 300x40 client area with one ProgressBar, Start_progressBar shows it, and Stop_progressBar closes
 * it.
 */
using System;
using System.Windows.Forms;

namespace DataGateWayProject
{
    class FirstCheck_Progressbar : Form
    {
        ProgressBar progressBar = new ProgressBar();

        public FirstCheck_Progressbar()
        {
            Text = "First Check";
            ClientSize = new System.Drawing.Size(300, 40);
            progressBar.Dock = DockStyle.Fill;
            progressBar.Style = ProgressBarStyle.Marquee;
            Controls.Add(progressBar);
        }

        public void Start_progressBar()
        {
            Show();
            // Refresh paints the window at once, so it is visible even if the caller then blocks
            // the UI thread.
            Refresh();
        }

        public void Stop_progressBar()
        {
            Close();
        }
    }
}
