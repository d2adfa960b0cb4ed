/*
 * Finds attached USB key devices through a native call, then picks one whose serial is registered
 * in a per-user registry key and whose drive root holds both a backup XML and a password file
 * named for this computer and Windows user. Emum_USB_And_Get_PWD drives the flow: Emun_USB_Device
 * fills the parallel USB_Ser_ID and USB_Lable arrays, check_USB_ID filters by serial, and Get_PWD
 * decodes the password file with that device's serial. An empty string means no usable key was
 * found.
 */
using System;
using System.Text;
using System.Security.Cryptography;
using Microsoft.Win32;

using System.Windows.Forms;
using System.IO;
using static PWD_Coding;

namespace EncFile
{
    partial class Check_USB
    {
        /// <summary>
        /// Serial string for each enumerated device, parallel by index to USB_Lable; Get_PWD passes
        /// the entry at Item to decode.
        /// </summary>
        public string[] USB_Ser_ID;
        /// <summary>
        /// One character per device, used as a drive letter when paths are built as label + ":\\".
        /// </summary>
        public string[] USB_Lable;
        public int USB_Device_Count;
        /// <summary>
        /// Reads the whole file into memory and decodes it with the serial of device Item. On an
        /// empty result it warns but still returns the empty string, and on any exception it
        /// returns "" as well, so callers only test the length.
        /// </summary>
        public string Get_PWD(string PWD_Filename, int Item)
        {
            string PWD_String = "";
            try
            {
                using FileStream PWD_Stream = new FileStream(PWD_Filename, FileMode.Open, FileAccess.Read);
                BinaryReader PWD_Reader = new BinaryReader(PWD_Stream);
                byte[] PWD_Byte = new byte[PWD_Stream.Length];
                for (int i = 0; i < PWD_Stream.Length; i++)
                {
                    PWD_Byte[i] = PWD_Reader.ReadByte();
                }
                PWD_String = decode(USB_Ser_ID[Item], (int)PWD_Stream.Length, ref PWD_Byte);
                PWD_Reader.Close();
                PWD_Stream.Close();
                bool Status = Check_USER_Password(PWD_String);
                if (!Status)
                {
                    MessageBox.Show("Please insert correct USB Key");
                }
            }
            catch (Exception Ex)
            {
                MessageBox.Show(Ex.Message);
            }
            return PWD_String;
        }

        private bool Check_USER_Password(string PWD)
        {
            bool Status = true;
            if (PWD == null || PWD.Length == 0)
            {
                Status = false;
            }

            return Status;
        }

        /// <summary>
        /// The serial array and count are reset before any native call, so a failed or empty
        /// enumeration leaves zero devices; USB_Lable is only replaced once a count is read.
        /// </summary>
        public unsafe void Emun_USB_Device()
        {
            char[] chr2;
            byte* chr1;
            int i;
            int j;
            int k;
            int l;
            string TPM_USBID;
            char[] buf = new char[512];
            chr2 = new char[512];
            TPM_USBID = "";
            USB_Ser_ID = new string[0];
            USB_Device_Count = 0;
            try
            {
                fixed (char* buf2 = buf)
                {
                    if (Program.GBFunc(0, 0, buf2, 0) != -1)
                    {
                        i = Program.GBFunc(32, 0, buf2, 0);
                        // The count is the first buffer character parsed as a number, so only 0 to
                        // 9 devices fit; a buffer starting with '3' gives three, and a non-digit
                        // throws into the catch.
                        i = int.Parse((*buf2).ToString());
                        USB_Ser_ID = new string[i];
                        USB_Lable = new string[i];
                        for (j = 0; j < i; j++)
                        {
                            TPM_USBID = "";
                            Program.GBFunc(33, j, buf2, 0);
                            USB_Lable[j] = (*buf2).ToString();
                            fixed (char* buf1 = buf)
                            {
                                Program.GBFunc(34, j, buf1, 0);
                                System.Text.Decoder dec = System.Text.Encoding.UTF8.GetDecoder();
                                chr1 = (byte*)buf1;
                                fixed (char* buf3 = chr2)
                                {
                                    dec.GetChars(chr1, 512, buf3, 512, false);
                                    for (k = 0; k < 512; k++)
                                    {
                                        // Nul characters are dropped wherever they occur, so the
                                        // serial is every non-nul decoded character joined
                                        // together.
                                        if (buf3[k].ToString() != "\0")
                                        {
                                            TPM_USBID += buf3[k].ToString();
                                        }
                                    }
                                }
                            }
                            USB_Ser_ID[j] = TPM_USBID;
                            USB_Device_Count++;
                            // Zeroing both buffers keeps a shorter result for the next device from
                            // inheriting this device's trailing characters.
                            for (l = 0; l < 512; l++)
                            {
                                buf[l] = '\0';
                                chr2[l] = '\0';
                            }
                        }
                    }
                }
            }
            catch (System.Exception)
            {
                System.Windows.Forms.MessageBox.Show("Emnu USB Device Fail! Please check your USB Device!");
            }
        }

        /// <summary>
        /// Returns the DWORD stored under the serial's name, or -1 when absent; CreateSubKey makes
        /// the key if missing, so a first run yields -1 for every serial.
        /// </summary>
        private int check_USB_ID(string USB_ID)
        {
            int Password_Status;

            RegistryKey sk = Registry.CurrentUser.CreateSubKey(@"Software\Norrano\Utpm", RegistryKeyPermissionCheck.ReadWriteSubTree);

            if (sk.GetValue(USB_ID) == null)
            {
                Password_Status = -1;
            }
            else
            {
                Password_Status = (int)sk.GetValue(USB_ID);
            }

            sk.Close();

            return Password_Status;
        }

        /// <summary>
        /// Gives "COMPUTER_USER_FStr", e.g. HOST_USER_PWD.dat, so each machine and account has its
        /// own files.
        /// </summary>
        private string Get_File_Name(string FStr)
        {
            string Computer_Name;
            string Windows_User_Name;
            string FullFile;

            Computer_Name = SystemInformation.ComputerName;
            Windows_User_Name = SystemInformation.UserName;
            FullFile = Computer_Name;
            FullFile += "_";
            FullFile += Windows_User_Name;
            FullFile += "_";
            FullFile += FStr;

            return FullFile;
        }

        /// <summary>
        /// Stops at the first device that yields a non-empty password; with drives E and F where
        /// only F is registered and has both files, F:\HOST_USER_PWD.dat is read.
        /// </summary>
        public string Emum_USB_And_Get_PWD()
        {
            int i;
            string RFile;
            string PFile;
            string PWD = "";

            Emun_USB_Device();
            for (i = 0; i < USB_Ser_ID.Length && PWD.Length == 0; i++)
            {
                if (check_USB_ID(USB_Ser_ID[i]) != -1)
                {
                    RFile = USB_Lable[i] + ":\\" + Get_File_Name("Utpmbackup.xml");
                    PFile = USB_Lable[i] + ":\\" + Get_File_Name("PWD.dat");
                    if (File.Exists(RFile) && File.Exists(PFile))
                    {
                        PWD = Get_PWD(PFile, i);
                    }
                    else
                    {
                        PWD = "";
                    }
                }
            }

            return PWD;
        }
    }
}
