/*
 * Lists every file of a folder in a checked list, all ticked, and after the dialog closes splits
 * the stored full paths by tick state. The list items are added in the same order as m_files, so
 * item i of the list and m_files[i] are the same file; Files depends on that match to map ticks
 * back to full paths.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Windows.Forms;

namespace ResidentSpooler
{
    /// <summary>
    /// Offers the files of the reprises folder (failed transfers) again, newest first, all ticked.
    /// </summary>
    public class RepriseTransfert : Form
    {
        private string[] m_files;

        public RepriseTransfert(string reprisePath)
        {
            InitializeComponent();

            m_files = Directory.GetFiles(reprisePath);
            // The comparer compares b to a, so later write times sort first: a file written at
            // 10:05 comes before one written at 09:00.
            Array.Sort(m_files, (a, b) => File.GetLastWriteTimeUtc(b).CompareTo(File.GetLastWriteTimeUtc(a)));
            foreach (string file in m_files)
                m_fileList.Items.Add(Path.GetFileName(file), true);
        }

        /// <summary>
        /// True when the folder holds files.
        /// </summary>
        public bool ReprisesDispo
        {
            get { return m_files.Length > 0; }
        }

        public string[] SelectedFiles
        {
            get { return Files(true); }
        }

        public string[] UnselectedFiles
        {
            get { return Files(false); }
        }

        /// <summary>
        /// Index i of the list is used for m_files[i]; sorting or removing list items would break
        /// this pairing.
        /// </summary>
        private string[] Files(bool ticked)
        {
            List<string> files = new List<string>();
            for (int i = 0; i < m_files.Length; i++)
            {
                if (m_fileList.GetItemChecked(i) == ticked)
                    files.Add(m_files[i]);
            }
            return files.ToArray();
        }

        #region designer
        private Label m_label;
        private CheckedListBox m_fileList;
        private Button m_ok;
        private Button m_cancel;

        private void InitializeComponent()
        {
            this.m_label = new Label();
            this.m_fileList = new CheckedListBox();
            this.m_ok = new Button();
            this.m_cancel = new Button();
            this.SuspendLayout();
            // 
            // m_label
            // 
            this.m_label.Location = new System.Drawing.Point(12, 9);
            this.m_label.Name = "m_label";
            this.m_label.Size = new System.Drawing.Size(360, 30);
            this.m_label.Text = "Ces documents n'ont pas été transférés. Les documents cochés seront transférés à nouveau, les autres supprimés.";
            // 
            // m_fileList
            // 
            this.m_fileList.CheckOnClick = true;
            this.m_fileList.Location = new System.Drawing.Point(12, 42);
            this.m_fileList.Name = "m_fileList";
            this.m_fileList.Size = new System.Drawing.Size(360, 154);
            this.m_fileList.TabIndex = 0;
            // 
            // m_ok
            // 
            this.m_ok.DialogResult = DialogResult.OK;
            this.m_ok.Location = new System.Drawing.Point(216, 206);
            this.m_ok.Name = "m_ok";
            this.m_ok.Size = new System.Drawing.Size(75, 23);
            this.m_ok.TabIndex = 1;
            this.m_ok.Text = "OK";
            // 
            // m_cancel
            // 
            this.m_cancel.DialogResult = DialogResult.Cancel;
            this.m_cancel.Location = new System.Drawing.Point(297, 206);
            this.m_cancel.Name = "m_cancel";
            this.m_cancel.Size = new System.Drawing.Size(75, 23);
            this.m_cancel.TabIndex = 2;
            this.m_cancel.Text = "Annuler";
            // 
            // RepriseTransfert
            // 
            this.AcceptButton = this.m_ok;
            this.CancelButton = this.m_cancel;
            this.ClientSize = new System.Drawing.Size(384, 241);
            this.Controls.Add(this.m_label);
            this.Controls.Add(this.m_fileList);
            this.Controls.Add(this.m_ok);
            this.Controls.Add(this.m_cancel);
            this.FormBorderStyle = FormBorderStyle.FixedDialog;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "RepriseTransfert";
            this.StartPosition = FormStartPosition.CenterScreen;
            this.Text = "Reprise des transferts";
            this.ResumeLayout(false);
        }
        #endregion
    }
}
