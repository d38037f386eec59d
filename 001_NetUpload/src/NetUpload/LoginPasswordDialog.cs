/*
 * A fixed-size login form whose text boxes the caller reads after the dialog closes. Enter and
 * Escape close it as OK and Cancel.
 */
using System;
using System.Windows.Forms;

namespace NetUpload
{
    /// <summary>
    /// Asks for a login and a password.
    /// </summary>
    public class LoginPasswordDialog : Form
    {
        public LoginPasswordDialog()
        {
            InitializeComponent();
        }

        public string Login
        {
            get { return m_login.Text; }
            // The login can be pre-filled before the dialog is shown; the password has a getter
            // only.
            set { m_login.Text = value; }
        }

        public string Password
        {
            get { return m_password.Text; }
        }

        /// <summary>
        /// Shows that the previous login or password was refused.
        /// </summary>
        public bool ErrorOccurred
        {
            // Only shows or hides the red message; it does not clear either field.
            set { m_error.Visible = value; }
        }

        #region designer
        private Label m_labelLogin;
        private Label m_labelPassword;
        private Label m_error;
        private TextBox m_login;
        private TextBox m_password;
        private Button m_ok;
        private Button m_cancel;

        private void InitializeComponent()
        {
            this.m_labelLogin = new Label();
            this.m_labelPassword = new Label();
            this.m_error = new Label();
            this.m_login = new TextBox();
            this.m_password = new TextBox();
            this.m_ok = new Button();
            this.m_cancel = new Button();
            this.SuspendLayout();
            // 
            // m_error
            // 
            this.m_error.ForeColor = System.Drawing.Color.Red;
            this.m_error.Location = new System.Drawing.Point(12, 9);
            this.m_error.Name = "m_error";
            this.m_error.Size = new System.Drawing.Size(260, 18);
            this.m_error.Text = "Identifiant ou mot de passe refusé";
            this.m_error.Visible = false;
            // 
            // m_labelLogin
            // 
            this.m_labelLogin.Location = new System.Drawing.Point(12, 35);
            this.m_labelLogin.Name = "m_labelLogin";
            this.m_labelLogin.Size = new System.Drawing.Size(90, 18);
            this.m_labelLogin.Text = "Identifiant";
            // 
            // m_login
            // 
            this.m_login.Location = new System.Drawing.Point(108, 32);
            this.m_login.Name = "m_login";
            this.m_login.Size = new System.Drawing.Size(164, 20);
            this.m_login.TabIndex = 0;
            // 
            // m_labelPassword
            // 
            this.m_labelPassword.Location = new System.Drawing.Point(12, 63);
            this.m_labelPassword.Name = "m_labelPassword";
            this.m_labelPassword.Size = new System.Drawing.Size(90, 18);
            this.m_labelPassword.Text = "Mot de passe";
            // 
            // m_password
            // 
            this.m_password.Location = new System.Drawing.Point(108, 60);
            this.m_password.Name = "m_password";
            this.m_password.Size = new System.Drawing.Size(164, 20);
            this.m_password.TabIndex = 1;
            this.m_password.UseSystemPasswordChar = true;
            // 
            // m_ok
            // 
            this.m_ok.DialogResult = DialogResult.OK;
            this.m_ok.Location = new System.Drawing.Point(116, 94);
            this.m_ok.Name = "m_ok";
            this.m_ok.Size = new System.Drawing.Size(75, 23);
            this.m_ok.TabIndex = 2;
            this.m_ok.Text = "OK";
            // 
            // m_cancel
            // 
            this.m_cancel.DialogResult = DialogResult.Cancel;
            this.m_cancel.Location = new System.Drawing.Point(197, 94);
            this.m_cancel.Name = "m_cancel";
            this.m_cancel.Size = new System.Drawing.Size(75, 23);
            this.m_cancel.TabIndex = 3;
            this.m_cancel.Text = "Annuler";
            // 
            // LoginPasswordDialog
            // 
            this.AcceptButton = this.m_ok;
            this.CancelButton = this.m_cancel;
            this.ClientSize = new System.Drawing.Size(284, 129);
            this.Controls.Add(this.m_error);
            this.Controls.Add(this.m_labelLogin);
            this.Controls.Add(this.m_login);
            this.Controls.Add(this.m_labelPassword);
            this.Controls.Add(this.m_password);
            this.Controls.Add(this.m_ok);
            this.Controls.Add(this.m_cancel);
            this.FormBorderStyle = FormBorderStyle.FixedDialog;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "LoginPasswordDialog";
            this.StartPosition = FormStartPosition.CenterScreen;
            this.Text = "Authentification";
            this.ResumeLayout(false);
            this.PerformLayout();
        }
        #endregion
    }
}
