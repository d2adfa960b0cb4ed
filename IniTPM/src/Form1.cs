/*
 * Turns a selected USB drive or Bluetooth device into a TPM key, or unregisters one. The rows come
 * from two GET_Key_Device enumerations. Make Key authenticates Bluetooth rows and writes the
 * password, encoded with the device ID, together with a copy of the backup archive as hidden files
 * on the device. It keeps another archive copy in the working folder, records the BIOS support
 * value and the device ID in the registry, then decodes the written file to confirm it.
 * Program.PWD_STR carries the typed password to the rest of the program.
 */
using System;
using System.IO;
using System.Windows.Forms;
using static PWD_Coding;

namespace IniTPM
{
    public partial class Form1 : System.Windows.Forms.Form
    {
        private System.Windows.Forms.ListView Device_List;
        private System.Windows.Forms.ColumnHeader Name_Column;
        private System.Windows.Forms.ColumnHeader ID_Column;
        private System.Windows.Forms.ColumnHeader Type_Column;
        private System.Windows.Forms.Label label1;
        private System.Windows.Forms.Label label2;
        private System.Windows.Forms.TextBox PWD_Text;
        private System.Windows.Forms.TextBox Archive_Text;
        private System.Windows.Forms.Button Browse_But;
        private System.Windows.Forms.Button Refresh_But;
        private System.Windows.Forms.Button Make_But;
        private System.Windows.Forms.Button Remove_But;
        private System.ComponentModel.IContainer components = null;
        /// <summary>
        /// Shared helper for authentication, file attributes and registry work, while List_Devices
        /// builds fresh instances for each enumeration.
        /// </summary>
        private GET_Key_Device Key_Device = new GET_Key_Device();

        public Form1()
        {
            InitializeComponent();
            List_Devices();
        }

        private void List_Devices()
        {
            Device_List.Items.Clear();
            // Rows from argument 0 come before rows from argument 1, and each batch numbers its
            // tags from 0.
            Add_Devices(new GET_Key_Device().Emun_Device(0));
            Add_Devices(new GET_Key_Device().Emun_Device(1));
        }

        private void Add_Devices(Device_Array_Str[] Devices)
        {
            if (Devices == null)
                return;
            for (int I = 0; I < Devices.Length; I++)
            {
                // The columns are Device, ID and Type, and Make_But and Remove_But read them back
                // by these positions.
                ListViewItem Item = new ListViewItem(new string[] { Devices[I].Device_Name, Devices[I].Device_ID, Devices[I].Device_Misc });
                // The tag is the index within its own batch and is what Auth_BT_Device receives,
                // so two rows can carry the same tag.
                Item.Tag = I;
                Device_List.Items.Add(Item);
            }
        }

        private string Get_File_Name(string FStr)
        {
            // Computer PC1 and user bob with PWD.dat give PC1_bob_PWD.dat, so each pair of machine
            // and user has its own files.
            return SystemInformation.ComputerName + "_" + SystemInformation.UserName + "_" + FStr;
        }

        private void Refresh_But_Click(object sender, EventArgs e)
        {
            List_Devices();
        }

        private void Browse_But_Click(object sender, EventArgs e)
        {
            OpenFileDialog Archive_Dlg = new OpenFileDialog();
            Archive_Dlg.Filter = "Backup archive (*.xml)|*.xml";
            if (Archive_Dlg.ShowDialog() == DialogResult.OK)
                Archive_Text.Text = Archive_Dlg.FileName;
        }

        private void Make_But_Click(object sender, EventArgs e)
        {
            if (Device_List.SelectedItems.Count == 0)
            {
                MessageBox.Show("Please select a device!");
                return;
            }
            // The password is stored before validation, so a rejected attempt still leaves the
            // typed text here.
            Program.PWD_STR = PWD_Text.Text;
            // Both must hold: a non-empty password and an archive file that exists.
            if (Program.PWD_STR.Length == 0 || !File.Exists(Archive_Text.Text))
            {
                MessageBox.Show("Please enter your TPM user password and backup archive!");
                return;
            }
            ListViewItem Item = Device_List.SelectedItems[0];
            string Device_Name = Item.SubItems[0].Text, Device_ID = Item.SubItems[1].Text;
            string Key_Path;
            if (Item.SubItems[2].Text == "Bluetooth")
            {
                if (Key_Device.Auth_BT_Device(Device_Name, (int)Item.Tag) != 1)
                {
                    MessageBox.Show("Authenticate Fail!");
                    return;
                }
                Key_Path = Directory.GetCurrentDirectory() + "\\" + Device_Name;
            }
            else
            {
                // A USB row's name is used as a drive letter: E becomes E:\ and the password file
                // becomes E:\PC1_bob_PWD.dat.
                Key_Path = Device_Name + ":\\";
            }
            string PWD_File = Key_Path + Get_File_Name("PWD.dat");
            string Backup_File = Key_Path + Get_File_Name("Utpmbackup.xml");
            // Attributes set by an earlier run are turned back to Normal before the write and copy
            // below overwrite the files, and they are hidden again afterwards.
            Key_Device.Set_File_Attrib(PWD_File, FileAttributes.Normal);
            Key_Device.Set_File_Attrib(Backup_File, FileAttributes.Normal);
            // Each UTF-8 byte of the password is XORed with a character of Device_ID, cycling
            // through the ID, so only the same ID decodes it.
            File.WriteAllBytes(PWD_File, encode(Device_ID, Program.PWD_STR));
            File.Copy(Archive_Text.Text, Backup_File, true);
            Key_Device.Set_File_Attrib(PWD_File, FileAttributes.Hidden);
            Key_Device.Set_File_Attrib(Backup_File, FileAttributes.Hidden);
            File.Copy(Archive_Text.Text, Directory.GetCurrentDirectory() + "\\" + Get_File_Name("PWDlogin.xml"), true);

            Microsoft.Win32.RegistryKey main_Reg = Microsoft.Win32.Registry.CurrentUser.CreateSubKey("Software\\Norrano\\Utpm");
            main_Reg.SetValue("R_BIOS", Key_Device.Check_BIOS_Support());
            main_Reg.Close();
            Key_Device.Save_USB_To_Reg(Device_ID);

            // The file is read back through Get_PWD and compared with the typed password, which
            // confirms the key before success is reported.
            if (Key_Device.Get_PWD(PWD_File, Device_ID) == Program.PWD_STR)
                MessageBox.Show(Device_Name + " is now a Smart TPM key!");
            else
                MessageBox.Show("Check key password fail! Please try again!");
        }

        private void Remove_But_Click(object sender, EventArgs e)
        {
            if (Device_List.SelectedItems.Count == 0)
            {
                MessageBox.Show("Please select a device!");
                return;
            }
            // Only the device ID is passed to Remove_USB_from_Reg, and no files are touched here.
            Key_Device.Remove_USB_from_Reg(Device_List.SelectedItems[0].SubItems[1].Text);
            MessageBox.Show(Device_List.SelectedItems[0].SubItems[0].Text + " is no longer a Smart TPM key!");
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
            this.Device_List = new System.Windows.Forms.ListView();
            this.Name_Column = new System.Windows.Forms.ColumnHeader();
            this.ID_Column = new System.Windows.Forms.ColumnHeader();
            this.Type_Column = new System.Windows.Forms.ColumnHeader();
            this.label1 = new System.Windows.Forms.Label();
            this.label2 = new System.Windows.Forms.Label();
            this.PWD_Text = new System.Windows.Forms.TextBox();
            this.Archive_Text = new System.Windows.Forms.TextBox();
            this.Browse_But = new System.Windows.Forms.Button();
            this.Refresh_But = new System.Windows.Forms.Button();
            this.Make_But = new System.Windows.Forms.Button();
            this.Remove_But = new System.Windows.Forms.Button();
            this.SuspendLayout();
            // 
            // Device_List
            // 
            this.Device_List.Columns.AddRange(new System.Windows.Forms.ColumnHeader[] { this.Name_Column, this.ID_Column, this.Type_Column });
            this.Device_List.FullRowSelect = true;
            this.Device_List.HideSelection = false;
            this.Device_List.Location = new System.Drawing.Point(12, 12);
            this.Device_List.MultiSelect = false;
            this.Device_List.Name = "Device_List";
            this.Device_List.Size = new System.Drawing.Size(400, 150);
            this.Device_List.TabIndex = 0;
            this.Device_List.View = System.Windows.Forms.View.Details;
            this.Name_Column.Text = "Device";
            this.Name_Column.Width = 120;
            this.ID_Column.Text = "ID";
            this.ID_Column.Width = 170;
            this.Type_Column.Text = "Type";
            this.Type_Column.Width = 100;
            // 
            // label1
            // 
            this.label1.AutoSize = true;
            this.label1.Location = new System.Drawing.Point(12, 175);
            this.label1.Name = "label1";
            this.label1.TabIndex = 1;
            this.label1.Text = "TPM user password:";
            // 
            // PWD_Text
            // 
            this.PWD_Text.Location = new System.Drawing.Point(130, 172);
            this.PWD_Text.Name = "PWD_Text";
            this.PWD_Text.PasswordChar = '*';
            this.PWD_Text.Size = new System.Drawing.Size(282, 20);
            this.PWD_Text.TabIndex = 2;
            // 
            // label2
            // 
            this.label2.AutoSize = true;
            this.label2.Location = new System.Drawing.Point(12, 205);
            this.label2.Name = "label2";
            this.label2.TabIndex = 3;
            this.label2.Text = "Backup archive:";
            // 
            // Archive_Text
            // 
            this.Archive_Text.Location = new System.Drawing.Point(130, 202);
            this.Archive_Text.Name = "Archive_Text";
            this.Archive_Text.Size = new System.Drawing.Size(200, 20);
            this.Archive_Text.TabIndex = 4;
            // 
            // Browse_But
            // 
            this.Browse_But.Location = new System.Drawing.Point(337, 200);
            this.Browse_But.Name = "Browse_But";
            this.Browse_But.Size = new System.Drawing.Size(75, 24);
            this.Browse_But.TabIndex = 5;
            this.Browse_But.Text = "Browse...";
            this.Browse_But.Click += new System.EventHandler(this.Browse_But_Click);
            // 
            // Refresh_But
            // 
            this.Refresh_But.Location = new System.Drawing.Point(12, 237);
            this.Refresh_But.Name = "Refresh_But";
            this.Refresh_But.Size = new System.Drawing.Size(75, 24);
            this.Refresh_But.TabIndex = 6;
            this.Refresh_But.Text = "Refresh";
            this.Refresh_But.Click += new System.EventHandler(this.Refresh_But_Click);
            // 
            // Make_But
            // 
            this.Make_But.Location = new System.Drawing.Point(236, 237);
            this.Make_But.Name = "Make_But";
            this.Make_But.Size = new System.Drawing.Size(85, 24);
            this.Make_But.TabIndex = 7;
            this.Make_But.Text = "Make Key";
            this.Make_But.Click += new System.EventHandler(this.Make_But_Click);
            // 
            // Remove_But
            // 
            this.Remove_But.Location = new System.Drawing.Point(327, 237);
            this.Remove_But.Name = "Remove_But";
            this.Remove_But.Size = new System.Drawing.Size(85, 24);
            this.Remove_But.TabIndex = 8;
            this.Remove_But.Text = "Remove Key";
            this.Remove_But.Click += new System.EventHandler(this.Remove_But_Click);
            // 
            // Form1
            // 
            this.ClientSize = new System.Drawing.Size(424, 273);
            this.Controls.Add(this.Device_List);
            this.Controls.Add(this.label1);
            this.Controls.Add(this.PWD_Text);
            this.Controls.Add(this.label2);
            this.Controls.Add(this.Archive_Text);
            this.Controls.Add(this.Browse_But);
            this.Controls.Add(this.Refresh_But);
            this.Controls.Add(this.Make_But);
            this.Controls.Add(this.Remove_But);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
            this.MaximizeBox = false;
            this.Name = "Form1";
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
            this.Text = "Smart TPM Initialization Wizard";
            this.ResumeLayout(false);
            this.PerformLayout();
        }
        #endregion
    }
}
