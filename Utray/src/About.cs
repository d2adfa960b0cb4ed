/*
 * Fixed About dialog with two text labels. The OK button returns DialogResult.OK and is also the
 * accept button, so Enter closes the dialog too.
 */
namespace Utray
{
    using System;
    using System.ComponentModel;
    using System.Drawing;
    using System.Windows.Forms;

    public class About : Form
    {
        private Label label1;
        private Label label2;
        private Button OK_But;
        private IContainer components = null;

        protected override void Dispose(bool disposing)
        {
            if (disposing && (this.components != null))
            {
                this.components.Dispose();
            }
            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            this.label1 = new Label();
            this.label2 = new Label();
            this.OK_But = new Button();
            this.SuspendLayout();
            this.label1.AutoSize = true;
            this.label1.Font = new Font("Arial", 9f, FontStyle.Regular, GraphicsUnit.Point, 0);
            this.label1.Location = new Point(12, 9);
            this.label1.Name = "label1";
            this.label1.TabIndex = 0;
            this.label1.Text = "NORRANO UNITED INC.";
            this.label2.AutoSize = true;
            this.label2.Font = new Font("Arial", 9f, FontStyle.Regular, GraphicsUnit.Point, 0);
            this.label2.Location = new Point(12, 35);
            this.label2.Name = "label2";
            this.label2.TabIndex = 1;
            this.label2.Text = "Smart TPM program 1.0";
            this.OK_But.DialogResult = DialogResult.OK;
            this.OK_But.Location = new Point(160, 60);
            this.OK_But.Name = "OK_But";
            this.OK_But.Size = new Size(57, 24);
            this.OK_But.TabIndex = 2;
            this.OK_But.Text = "OK";
            this.OK_But.UseVisualStyleBackColor = true;
            this.AcceptButton = this.OK_But;
            this.AutoScaleDimensions = new SizeF(6f, 12f);
            this.AutoScaleMode = AutoScaleMode.Font;
            this.ClientSize = new Size(229, 94);
            this.Controls.Add(this.label1);
            this.Controls.Add(this.label2);
            this.Controls.Add(this.OK_But);
            this.FormBorderStyle = FormBorderStyle.FixedDialog;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "About";
            this.StartPosition = FormStartPosition.CenterScreen;
            this.Text = "About Smart TPM";
            this.ResumeLayout(false);
            this.PerformLayout();
        }

        public About()
        {
            this.InitializeComponent();
        }
    }
}
