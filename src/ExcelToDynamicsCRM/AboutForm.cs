/*
 * Shows the executing assembly's version in the version label and closes the dialog when Close,
 * also its accept button, is clicked.
 */
using System;
using System.Reflection;
using System.Windows.Forms;

namespace ExcelToDynamicsCRM
{
    public partial class AboutForm : Form
    {
        public AboutForm()
        {
            InitializeComponent();
            this.labelVersion.Text = "Version " + Assembly.GetExecutingAssembly().GetName().Version.ToString();
        }

        private void buttonClose_Click(object sender, EventArgs e)
        {
            this.Close();
        }
    }
}
