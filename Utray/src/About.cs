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
            base.SuspendLayout();
            this.label1.AutoSize = true;
            this.label1.Font = new Font("Arial", 9f, FontStyle.Regular, GraphicsUnit.Point, 0);
            this.label1.Location = new Point(12, 9);
            this.label1.Name = "label1";
            this.label1.TabIndex = 0;
            this.label1.Text = "NORRANO UNITED INC.";
            this.label2.AutoSize = true;
            this.label2.Font = new Font("Arial", 9f, FontStyle.Regular, GraphicsUnit.Point, 0);
            this.label2.Location = new Point(12, 0x23);
            this.label2.Name = "label2";
            this.label2.TabIndex = 1;
            this.label2.Text = "Smart TPM program 1.0";
            this.OK_But.DialogResult = DialogResult.OK;
            this.OK_But.Location = new Point(0xa0, 0x3c);
            this.OK_But.Name = "OK_But";
            this.OK_But.Size = new Size(0x39, 0x18);
            this.OK_But.TabIndex = 2;
            this.OK_But.Text = "OK";
            this.OK_But.UseVisualStyleBackColor = true;
            base.AcceptButton = this.OK_But;
            base.AutoScaleDimensions = new SizeF(6f, 12f);
            base.AutoScaleMode = AutoScaleMode.Font;
            base.ClientSize = new Size(0xe5, 0x5e);
            base.Controls.Add(this.label1);
            base.Controls.Add(this.label2);
            base.Controls.Add(this.OK_But);
            base.FormBorderStyle = FormBorderStyle.FixedDialog;
            base.MaximizeBox = false;
            base.MinimizeBox = false;
            base.Name = "About";
            base.StartPosition = FormStartPosition.CenterScreen;
            this.Text = "About Smart TPM";
            base.ResumeLayout(false);
            base.PerformLayout();
        }

        public About()
        {
            this.InitializeComponent();
        }
    }
}
