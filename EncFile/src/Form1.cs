/*
 * Lets the user encrypt or decrypt one file into a chosen folder once a TPM check has passed.
 * Loading runs TPM_Function.Check_TPM and closes the form if the check fails; otherwise both path
 * boxes are filled from folders remembered by the shared Enc_Coding instance. Both action buttons
 * go through Run_Coding, which calls Enc_File or Dec_File, stores the folders back and reports the
 * status in a message box. Before decrypting, Run_Coding refreshes Program.TPM_PWD from the
 * attached USB key.
 */
using System;
using System.IO;
using System.Windows.Forms;

namespace EncFile
{
    public partial class Form1 : System.Windows.Forms.Form
    {
        private System.Windows.Forms.Label label1;
        private System.Windows.Forms.Label label2;
        private System.Windows.Forms.TextBox Source_Text;
        private System.Windows.Forms.TextBox Output_Text;
        private System.Windows.Forms.Button Source_But;
        private System.Windows.Forms.Button Output_But;
        private System.Windows.Forms.Button Enc_But;
        private System.Windows.Forms.Button Dec_But;
        private System.Windows.Forms.Button Open_But;
        private System.ComponentModel.IContainer components = null;
        /// <summary>
        /// One Enc_Coding serves the whole life of the form: it reads and writes the remembered
        /// folders, does the encryption work and opens the output folder.
        /// </summary>
        private Enc_Coding Coding = new Enc_Coding();

        public Form1()
        {
            InitializeComponent();
        }

        private void Form1_Load(object sender, EventArgs e)
        {
            // A failed check closes the form during Load, before it is shown, and the return
            // leaves both path boxes empty.
            if (!new TPM_Function().Check_TPM())
            {
                Close();
                return;
            }
            // These keys must match the ones Run_Coding passes to Set_Directory, or the saved
            // folders are never read back.
            Source_Text.Text = Coding.Get_Directory("Source_Directory");
            Output_Text.Text = Coding.Get_Directory("Output_Directory");
        }

        private void Source_But_Click(object sender, EventArgs e)
        {
            OpenFileDialog Source_Dlg = new OpenFileDialog();
            // Source_Text holds a file path rather than a folder, so the dialog starts in the
            // stored source folder instead.
            Source_Dlg.InitialDirectory = Coding.Get_Directory("Source_Directory");
            if (Source_Dlg.ShowDialog() == DialogResult.OK)
                Source_Text.Text = Source_Dlg.FileName;
        }

        private void Output_But_Click(object sender, EventArgs e)
        {
            FolderBrowserDialog Output_Dlg = new FolderBrowserDialog();
            Output_Dlg.SelectedPath = Output_Text.Text;
            if (Output_Dlg.ShowDialog() == DialogResult.OK)
                Output_Text.Text = Output_Dlg.SelectedPath;
        }

        private void Enc_But_Click(object sender, EventArgs e)
        {
            Run_Coding(true);
        }

        private void Dec_But_Click(object sender, EventArgs e)
        {
            Run_Coding(false);
        }

        // Encrypts the chosen file into <output folder>/<file name>.bmp, or decrypts it into
        // <output folder>/<file name without its last extension>, and reports the result.
        private void Run_Coding(bool Encrypt)
        {
            int Status;
            try
            {
                string Source_File = Source_Text.Text;
                if (Encrypt)
                {
                    // For example, report.doc with the output folder D:\out is written as
                    // D:\out\report.doc.bmp.
                    Status = Coding.Enc_File(Source_File, Path.Combine(Output_Text.Text, Path.GetFileName(Source_File) + ".bmp"));
                }
                else
                {
                    // The password is refreshed from the USB key on every decrypt, before Dec_File
                    // is called.
                    Program.TPM_PWD = new Check_USB().Emum_USB_And_Get_PWD();
                    // GetFileNameWithoutExtension strips only the last extension, so
                    // D:\out\report.doc.bmp decrypts to D:\out\report.doc.
                    Status = Coding.Dec_File(Source_File, Path.Combine(Output_Text.Text, Path.GetFileNameWithoutExtension(Source_File)));
                }
                // Folders are saved only when no exception was thrown, and they are saved even
                // when the status reports failure.
                Coding.Set_Directory("Source_Directory", Path.GetDirectoryName(Source_File));
                Coding.Set_Directory("Output_Directory", Output_Text.Text);
            }
            catch (Exception Ex)
            {
                MessageBox.Show(Ex.Message);
                Status = 0;
            }
            // Only a status of 1 counts as success. After an exception, its own message is shown
            // first and then failure is reported.
            MessageBox.Show((Encrypt ? "Encrypt" : "Decrypt") + (Status == 1 ? " file success!" : " file fail!"), "Encript File");
        }

        private void Open_But_Click(object sender, EventArgs e)
        {
            Coding.Open_Folder(Output_Text.Text);
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && components != null)
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        #region Windows Form Designer generated code
        private void InitializeComponent()
        {
            this.label1 = new System.Windows.Forms.Label();
            this.label2 = new System.Windows.Forms.Label();
            this.Source_Text = new System.Windows.Forms.TextBox();
            this.Output_Text = new System.Windows.Forms.TextBox();
            this.Source_But = new System.Windows.Forms.Button();
            this.Output_But = new System.Windows.Forms.Button();
            this.Enc_But = new System.Windows.Forms.Button();
            this.Dec_But = new System.Windows.Forms.Button();
            this.Open_But = new System.Windows.Forms.Button();
            this.SuspendLayout();
            // 
            // label1
            // 
            this.label1.AutoSize = true;
            this.label1.Location = new System.Drawing.Point(12, 15);
            this.label1.Name = "label1";
            this.label1.TabIndex = 0;
            this.label1.Text = "File:";
            // 
            // Source_Text
            // 
            this.Source_Text.Location = new System.Drawing.Point(100, 12);
            this.Source_Text.Name = "Source_Text";
            this.Source_Text.Size = new System.Drawing.Size(230, 20);
            this.Source_Text.TabIndex = 1;
            // 
            // Source_But
            // 
            this.Source_But.Location = new System.Drawing.Point(337, 10);
            this.Source_But.Name = "Source_But";
            this.Source_But.Size = new System.Drawing.Size(75, 24);
            this.Source_But.TabIndex = 2;
            this.Source_But.Text = "Browse...";
            this.Source_But.Click += new System.EventHandler(this.Source_But_Click);
            // 
            // label2
            // 
            this.label2.AutoSize = true;
            this.label2.Location = new System.Drawing.Point(12, 45);
            this.label2.Name = "label2";
            this.label2.TabIndex = 3;
            this.label2.Text = "Output folder:";
            // 
            // Output_Text
            // 
            this.Output_Text.Location = new System.Drawing.Point(100, 42);
            this.Output_Text.Name = "Output_Text";
            this.Output_Text.Size = new System.Drawing.Size(230, 20);
            this.Output_Text.TabIndex = 4;
            // 
            // Output_But
            // 
            this.Output_But.Location = new System.Drawing.Point(337, 40);
            this.Output_But.Name = "Output_But";
            this.Output_But.Size = new System.Drawing.Size(75, 24);
            this.Output_But.TabIndex = 5;
            this.Output_But.Text = "Browse...";
            this.Output_But.Click += new System.EventHandler(this.Output_But_Click);
            // 
            // Enc_But
            // 
            this.Enc_But.Location = new System.Drawing.Point(160, 77);
            this.Enc_But.Name = "Enc_But";
            this.Enc_But.Size = new System.Drawing.Size(75, 24);
            this.Enc_But.TabIndex = 6;
            this.Enc_But.Text = "Encrypt";
            this.Enc_But.Click += new System.EventHandler(this.Enc_But_Click);
            // 
            // Dec_But
            // 
            this.Dec_But.Location = new System.Drawing.Point(241, 77);
            this.Dec_But.Name = "Dec_But";
            this.Dec_But.Size = new System.Drawing.Size(75, 24);
            this.Dec_But.TabIndex = 7;
            this.Dec_But.Text = "Decrypt";
            this.Dec_But.Click += new System.EventHandler(this.Dec_But_Click);
            // 
            // Open_But
            // 
            this.Open_But.Location = new System.Drawing.Point(322, 77);
            this.Open_But.Name = "Open_But";
            this.Open_But.Size = new System.Drawing.Size(90, 24);
            this.Open_But.TabIndex = 8;
            this.Open_But.Text = "Open Folder";
            this.Open_But.Click += new System.EventHandler(this.Open_But_Click);
            // 
            // Form1
            // 
            this.ClientSize = new System.Drawing.Size(424, 113);
            this.Controls.Add(this.label1);
            this.Controls.Add(this.Source_Text);
            this.Controls.Add(this.Source_But);
            this.Controls.Add(this.label2);
            this.Controls.Add(this.Output_Text);
            this.Controls.Add(this.Output_But);
            this.Controls.Add(this.Enc_But);
            this.Controls.Add(this.Dec_But);
            this.Controls.Add(this.Open_But);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
            this.MaximizeBox = false;
            this.Name = "Form1";
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
            this.Text = "Encrypt/Decrypt File to Cloud";
            this.Load += new System.EventHandler(this.Form1_Load);
            this.ResumeLayout(false);
            this.PerformLayout();
        }
        #endregion
    }
}
