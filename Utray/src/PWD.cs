/*
 * Shows a small fixed-size window that asks for a TPM user password and masks each typed character
 * with an asterisk. On OK, a non-empty entry is copied into a static field on Program and the
 * window closes.
 */
namespace Utray
{
    using System;
    using System.ComponentModel;
    using System.Drawing;
    using System.Windows.Forms;

    public class PWD : Form
    {
        private Label label1;
        private Button PWD_But;
        private TextBox Pwd_text;
        private IContainer components = null;

        /// <summary>
        /// InitializeComponent never assigns components, so it stays null and only the base
        /// disposal runs.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (this.components != null))
            {
                this.components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// The text box has the lowest TabIndex, so it is first in tab order, ahead of the button.
        /// </summary>
        private void InitializeComponent()
        {
            ComponentResourceManager manager = new ComponentResourceManager(typeof(PWD));
            this.label1 = new Label();
            this.PWD_But = new Button();
            this.Pwd_text = new TextBox();
            this.SuspendLayout();
            this.label1.AutoSize = true;
            this.label1.ForeColor = Color.Red;
            this.label1.Location = new Point(12, 9);
            this.label1.Name = "label1";
            this.label1.Size = new Size(190, 12);
            this.label1.TabIndex = 8;
            this.label1.Text = "Please Enter your TPM USER password";
            this.PWD_But.Location = new Point(292, 29);
            this.PWD_But.Name = "PWD_But";
            this.PWD_But.Size = new Size(57, 24);
            this.PWD_But.TabIndex = 7;
            this.PWD_But.Text = "OK";
            this.PWD_But.UseVisualStyleBackColor = true;
            this.PWD_But.Click += new EventHandler(this.PWD_But_Click);
            this.Pwd_text.BorderStyle = BorderStyle.FixedSingle;
            this.Pwd_text.Font = new Font("Arial", 12f, FontStyle.Regular, GraphicsUnit.Point, 0);
            this.Pwd_text.Location = new Point(11, 29);
            this.Pwd_text.Name = "Pwd_text";
            this.Pwd_text.PasswordChar = '*';
            this.Pwd_text.Size = new Size(274, 26);
            this.Pwd_text.TabIndex = 6;
            this.AutoScaleDimensions = new SizeF(6f, 12f);
            this.AutoScaleMode = AutoScaleMode.Font;
            this.ClientSize = new Size(362, 69);
            this.Controls.Add(this.label1);
            this.Controls.Add(this.PWD_But);
            this.Controls.Add(this.Pwd_text);
            this.FormBorderStyle = FormBorderStyle.FixedSingle;
            this.Icon = (Icon)manager.GetObject("$this.Icon");
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "PWD";
            this.StartPosition = FormStartPosition.CenterScreen;
            this.Text = "Please insert your password";
            this.ResumeLayout(false);
            this.PerformLayout();
        }

        public PWD()
        {
            this.InitializeComponent();
        }

        private void PWD_But_Click(object sender, EventArgs e)
        {
            // Only an empty entry is refused; spaces alone still count.
            if (this.Pwd_text.Text.Length != 0)
            {
                // Stored before closing so the caller can read it once the dialog returns; closing
                // through the title bar leaves it unchanged.
                Program.TPM_User_PWD_Str = this.Pwd_text.Text;
                base.Close();
            }
            else
            {
                // The window stays open after this message, so the user can try again.
                MessageBox.Show("Please enter your TPM user password");
            }
        }
    }
}
