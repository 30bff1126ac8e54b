using System.Drawing;
using System.Windows.Forms;

namespace WaitingBox
{
    /// <summary>
    /// Waiting box
    /// - Shown modeless around a long operation of the main form
    /// - Title is the caption, Text the message
    /// </summary>
    public class ShowWaitingBox
    {
        private Form waitingForm;

        public string Title { get; set; }
        public string Text { get; set; }

        public void Start()
        {
            waitingForm = new Form
            {
                Text = Title,
                FormBorderStyle = FormBorderStyle.FixedDialog,
                ControlBox = false,
                ShowInTaskbar = false,
                StartPosition = FormStartPosition.CenterScreen,
                ClientSize = new Size(420, 80)
            };
            waitingForm.Controls.Add(new Label { Text = Text, Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleCenter });
            waitingForm.Show();
            // The operation runs on the UI thread, so the box is painted now.
            waitingForm.Refresh();
        }

        public void Stop()
        {
            if (waitingForm != null)
            {
                waitingForm.Close();
                waitingForm = null;
            }
        }
    }
}
