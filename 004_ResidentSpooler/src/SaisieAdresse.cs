/*
 * Builds a seven-line recipient address from loose lines, shows it in seven text boxes and returns
 * the edited lines only when they pass the check. The constructor fills m_lignes before the boxes
 * exist, then copies it into them. OK validates the trimmed box texts and keeps the dialog open on
 * failure, so LignesAdresse still holds the constructor's lines after a cancel or a failed OK.
 */
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using System.Windows.Forms;

namespace ResidentSpooler
{
    /// <summary>
    /// Shows a recipient address in the seven lines of the French postal form (1 recipient, 2 to 5
    /// delivery details, 6 postcode and town, 7 country) and lets the user correct it.
    /// </summary>
    public class SaisieAdresse : Form
    {
        private string[] m_lignes = new string[7];
        private TextBox[] m_boxes = new TextBox[7];

        /// <summary>
        /// The given lines without the empty ones: the first at line 1, the last at line 6, or at
        /// line 7 when it names a country of the list, the ones between from line 2 on.
        /// </summary>
        public SaisieAdresse(string[] lignesAdresse, Dictionary<string, string> countries)
        {
            List<string> lines = new List<string>();
            // Whitespace-only lines are dropped and the kept ones are trimmed, so a blank line
            // between two address lines takes no slot.
            foreach (string line in lignesAdresse ?? new string[0])
            {
                if (!string.IsNullOrEmpty(line) && line.Trim().Length > 0)
                    lines.Add(line.Trim());
            }
            for (int i = 0; i < 7; i++)
                m_lignes[i] = "";
            // Needs two lines or more, so a lone line naming a country stays as the recipient.
            // Example: "M. Dupont", "12 rue X", "Bât A", "Escalier 3", "Porte 2", "75001 Paris",
            // "France" gives "France" at 7, "M. Dupont" at 1 and "75001 Paris" at 6; the four
            // between go to 2 to 5.
            if (lines.Count > 1 && countries != null && countries.ContainsKey(lines[lines.Count - 1]))
            {
                m_lignes[6] = lines[lines.Count - 1];
                lines.RemoveAt(lines.Count - 1);
            }
            if (lines.Count > 0)
            {
                m_lignes[0] = lines[0];
                lines.RemoveAt(0);
            }
            if (lines.Count > 0)
            {
                m_lignes[5] = lines[lines.Count - 1];
                lines.RemoveAt(lines.Count - 1);
            }
            for (int i = 0; i < lines.Count; i++)
            {
                int index = Math.Min(1 + i, 4);
                m_lignes[index] = m_lignes[index].Length == 0 ? lines[i] : m_lignes[index] + " " + lines[i];
            }

            // The boxes are created here, so they can be filled only after this call.
            InitializeComponent();
            for (int i = 0; i < 7; i++)
                m_boxes[i].Text = m_lignes[i];
        }

        /// <summary>
        /// Always seven lines.
        /// </summary>
        public string[] LignesAdresse
        {
            // A copy, so callers cannot change the dialog's lines.
            get { return (string[])m_lignes.Clone(); }
        }

        public bool IsValid()
        {
            return IsValid(m_lignes);
        }

        /// <summary>
        /// Lines 1 and 6 are not empty; in France (line 7 empty or France) line 6 starts with a
        /// five-digit postcode; line 7 is empty or a known country.
        /// </summary>
        private static bool IsValid(string[] lignes)
        {
            if (string.IsNullOrEmpty(lignes[0]) || string.IsNullOrEmpty(lignes[5]))
                return false;
            bool france = string.IsNullOrEmpty(lignes[6]) || string.Equals(lignes[6], "France", StringComparison.OrdinalIgnoreCase);
            if (france && !Regex.IsMatch(lignes[5], "^[0-9]{5}"))
                return false;
            return string.IsNullOrEmpty(lignes[6]) || MainProgram.IsValidCountry(lignes[6]);
        }

        /// <summary>
        /// OK takes the edited lines, and is accepted only when they are valid.
        /// </summary>
        private void OnOk(object sender, EventArgs e)
        {
            string[] edited = new string[7];
            for (int i = 0; i < 7; i++)
                edited[i] = m_boxes[i].Text.Trim();
            // The OK button has no DialogResult of its own, so on invalid input the form stays
            // open and shows the error label.
            if (!IsValid(edited))
            {
                m_error.Visible = true;
                return;
            }
            m_lignes = edited;
            this.DialogResult = DialogResult.OK;
        }

        #region designer
        private Label m_title;
        private Label m_error;
        private Button m_ok;
        private Button m_cancel;

        private void InitializeComponent()
        {
            this.m_title = new Label();
            this.m_error = new Label();
            this.m_ok = new Button();
            this.m_cancel = new Button();
            this.SuspendLayout();
            // 
            // m_title
            // 
            this.m_title.Location = new System.Drawing.Point(12, 9);
            this.m_title.Name = "m_title";
            this.m_title.Size = new System.Drawing.Size(360, 18);
            this.m_title.Text = "Vérifiez l'adresse du destinataire";
            // 
            // m_boxes: lines 1 to 7
            // 
            for (int i = 0; i < 7; i++)
            {
                this.m_boxes[i] = new TextBox();
                this.m_boxes[i].Location = new System.Drawing.Point(12, 32 + 26 * i);
                this.m_boxes[i].Name = "m_ligne" + (i + 1);
                this.m_boxes[i].Size = new System.Drawing.Size(360, 20);
                this.m_boxes[i].TabIndex = i;
                this.Controls.Add(this.m_boxes[i]);
            }
            // 
            // m_error
            // 
            this.m_error.ForeColor = System.Drawing.Color.Red;
            this.m_error.Location = new System.Drawing.Point(12, 218);
            this.m_error.Name = "m_error";
            this.m_error.Size = new System.Drawing.Size(360, 18);
            this.m_error.Text = "Adresse incomplète : destinataire, code postal et ville, pays";
            this.m_error.Visible = false;
            // 
            // m_ok
            // 
            this.m_ok.Location = new System.Drawing.Point(216, 242);
            this.m_ok.Name = "m_ok";
            this.m_ok.Size = new System.Drawing.Size(75, 23);
            this.m_ok.TabIndex = 7;
            this.m_ok.Text = "OK";
            this.m_ok.Click += new EventHandler(this.OnOk);
            // 
            // m_cancel
            // 
            this.m_cancel.DialogResult = DialogResult.Cancel;
            this.m_cancel.Location = new System.Drawing.Point(297, 242);
            this.m_cancel.Name = "m_cancel";
            this.m_cancel.Size = new System.Drawing.Size(75, 23);
            this.m_cancel.TabIndex = 8;
            this.m_cancel.Text = "Annuler";
            // 
            // SaisieAdresse
            // 
            this.AcceptButton = this.m_ok;
            this.CancelButton = this.m_cancel;
            this.ClientSize = new System.Drawing.Size(384, 277);
            this.Controls.Add(this.m_title);
            this.Controls.Add(this.m_error);
            this.Controls.Add(this.m_ok);
            this.Controls.Add(this.m_cancel);
            this.FormBorderStyle = FormBorderStyle.FixedDialog;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "SaisieAdresse";
            this.StartPosition = FormStartPosition.CenterScreen;
            this.Text = "Adresse du destinataire";
            this.ResumeLayout(false);
        }
        #endregion
    }
}
