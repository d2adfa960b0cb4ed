/*
 * Lists removable key devices and reads and writes the key data tied to them. Emun_Device clears
 * D_Array and rebuilds it, for USB storage, from numbered commands sent to Storage.dll's GBFunc;
 * Bluetooth names are narrowed to bytes before BT_Socket.dll is called. Check_BIOS_Support and
 * Get_Mem_info query BIOSTPM.dll. Get_PWD decodes a key file with the device ID through
 * PWD_Coding's decode. The registry helpers record each USB UID under one current-user key and
 * keep the UTPMOK count value in step with the other values there.
 */
using System;
using System.Text;
using System.IO;
using System.Windows.Forms;
using static PWD_Coding;

namespace IniTPM
{
    /// <summary>
    /// One entry per found device; Device_Name holds a single drive letter for USB storage, and
    /// Size_Flag and File_Directory fall back to false and "" when the drive cannot be read.
    /// </summary>
    public struct Device_Array_Str
    {
        public string Device_Name;
        public string Device_ID;
        public string Device_Misc;
        public DriveInfo Device_Info;
        public bool Size_Flag;
        public string File_Directory;
    }
    partial class GET_Key_Device
    {
        /// <summary>
        /// Shared result of the last Emun_Device call; it is null when nothing was found.
        /// </summary>
        public Device_Array_Str[] D_Array;

        [System.Runtime.InteropServices.DllImportAttribute("BIOSTPM.dll", EntryPoint = "GBTPMBIOS")]
        public static extern unsafe int GBTPMBIOS(byte* array, int r_w);
        [System.Runtime.InteropServices.DllImportAttribute("Storage.dll", EntryPoint = "GBFunc")]
        private static extern unsafe int GBFunc(int Var1, int Var2, char* Param1, int Param2);
        [System.Runtime.InteropServices.DllImportAttribute("BT_Socket.dll", EntryPoint = "GBFunc")]
        public static extern unsafe int GBFunc_BT(int Var1, int Var2, char* Param1, byte* Param2);
        /// <summary>
        /// Sel 0 lists USB storage and Sel 1 hands off to Check_BT. D_Array is cleared first, so
        /// any other Sel, or a scan that finds nothing, returns null instead of a previous list.
        /// </summary>
        public Device_Array_Str[] Emun_Device(int Sel)
        {
            //0 is USB storage 
            //1 is BT
            D_Array = null;
            switch (Sel)
            {
                case 0:
                    Emun_USB_Device();
                    break;
                case 1:
                    //BT
                    Check_BT();
                    break;
            }
            return D_Array;
        }

        /// <summary>
        /// Each character is cast to a byte, which keeps only its low 8 bits. Command 1 returns the
        /// address length, and that many bytes are read back one per character.
        /// </summary>
        private unsafe string Get_MAC_Addr(string Dev_Name)
        {
            char[] char_array = new char[512];
            byte[] BTDev_Name = new byte[Dev_Name.Length];

            for (int i = 0; i < Dev_Name.Length; i++)
            {
                BTDev_Name[i] = (byte)Dev_Name[i];
            }
            string dev_mac_addr = "";
            fixed (char* ptr_chr_arr = char_array)
            {
                fixed (byte* ptr_name = BTDev_Name)
                {
                    int Addr_length = GBFunc_BT(1, 0, ptr_chr_arr, ptr_name);
                    byte* ptr_byte = (byte*)ptr_chr_arr;
                    for (int i = 0; i < Addr_length; i++)
                    {
                        dev_mac_addr += (char)ptr_byte[i];
                    }
                }
            }
            return dev_mac_addr;
        }

        /// <summary>
        /// Command 36 fills the buffer. Its first 512 bytes are decoded as UTF-8 and NUL characters
        /// are dropped. Returns 0 only when the text compares above "0" with CompareTo yielding 1.
        /// An empty result sorts before "0" and "0" itself compares equal, so both return 1, and
        /// only a return of 1 lets Emun_USB_Device list devices.
        /// </summary>
        unsafe private int Check_Void()
        {
            char[] char_array2;
            char[] char_array1 = new char[512];
            char_array2 = new char[512];
            string TempStr;

            TempStr = "";
            fixed (char* ptr_raw = char_array1)
            {

                GBFunc(36, 0, ptr_raw, 0);

                System.Text.Decoder decoder = System.Text.Encoding.UTF8.GetDecoder();
                byte* ptr_array = (byte*)ptr_raw;
                fixed (char* ptr_decoded = char_array2)
                {
                    decoder.GetChars(ptr_array, 512, ptr_decoded, 512, false);

                    for (int i = 0; i < 512; i++)
                    {
                        if (ptr_decoded[i].ToString() != "\0")
                            TempStr += ptr_decoded[i];

                    }

                }

            }
            if (TempStr.CompareTo("0") == 1)
                return 0;
            else
                return 1;

        }

        unsafe private int Emun_USB_Device()
        {
            int release_code = 0;
            int Index = 0;
            int I, J;

            char[] char_array1 = new char[512];
            char[] char_array2 = new char[512];

            fixed (char* ptr_buffer = char_array1)
            {
                // A result of -1 from command 0 means the driver functions are not there, and
                // D_Array stays null.
                if (GBFunc(0, 0, ptr_buffer, 0) != -1)//check for driver function exist
                {
                    GBFunc(32, 0, ptr_buffer, 0);
                    // Only the first character of the reply is parsed, so the count is a single
                    // digit from 0 to 9. A non-digit character makes int.Parse throw.
                    Index = int.Parse((*ptr_buffer).ToString());
                    if (Index > 0 && Check_Void() == 1)
                    {

                        D_Array = new Device_Array_Str[Index];
                        for (I = 0; I < Index; I++)
                        {
                            GBFunc(33, I, ptr_buffer, 0);
                            // Only the first character of the reply is kept; it is used below as
                            // the drive letter.
                            D_Array[I].Device_Name = (*ptr_buffer).ToString();
                            // The buffers are reallocated for each device so that the ID bytes
                            // left by the previous device are not decoded again.
                            char_array1 = new char[512];
                            char_array2 = new char[512];
                            fixed (char* ptr_raw = char_array1)
                            {

                                GBFunc(34, I, ptr_raw, 0);

                                System.Text.Decoder decoder = System.Text.Encoding.UTF8.GetDecoder();
                                byte* ptr_array = (byte*)ptr_raw;
                                fixed (char* ptr_decoded = char_array2)
                                {

                                    decoder.GetChars(ptr_array, 512, ptr_decoded, 512, false);

                                    for (J = 0; J < 512; J++)
                                    {
                                        // Device_ID starts as null, and appending a character to
                                        // null yields just that character.
                                        if (ptr_decoded[J].ToString() != "\0")
                                            D_Array[I].Device_ID += ptr_decoded[J];

                                    }
                                }
                            }
                            D_Array[I].Device_Misc = "USB storage";
                            try
                            {
                                D_Array[I].Device_Info = new DriveInfo(D_Array[I].Device_Name + ":");
                                // Integer division in MiB: 1.5 MiB free gives 1, so the flag is
                                // false; 2 MiB gives 2, so it is true. At least 2 MiB is needed.
                                if ((D_Array[I].Device_Info.AvailableFreeSpace / 1024 / 1024) > 1)
                                {
                                    D_Array[I].Size_Flag = true;
                                }
                                else
                                {
                                    D_Array[I].Size_Flag = false;
                                }


                                D_Array[I].File_Directory = D_Array[I].Device_Info.Name;
                            }
                            catch (Exception e)
                            {
                                MessageBox.Show("USB Storage " + D_Array[I].Device_Name +
                                    ": is not ready! Please clack \"Refresh\" to refresh USB storages!", e.Message);
                                D_Array[I].Size_Flag = false;
                                D_Array[I].File_Directory = "";
                            }
                        }
                    }

                }
            }
            return release_code;
        }

        public unsafe int Check_BIOS_Support()
        {
            // Mode 2 takes no buffer. Any nonzero result maps to 1 and zero maps to 0.
            int Result = GBTPMBIOS(null, 2);
            //call 2 = Check authentication support  
            if (Result != 0)
                return 1;
            else
                return 0;

        }

        unsafe private int Get_Mem_info(int Array_Length)
        {
            int I;
            byte[] tOut = new byte[Array_Length];
            int Length;
            int temp;
            char[] PWD;

            fixed (byte* ptr_tOut = tOut)
            {
                // Mode 0 writes into tOut, which must be at least as long as the device writes.
                GBTPMBIOS(ptr_tOut, 0);
            }
            Length = tOut[1];
            Length = Length << 8;
            Length = tOut[0];
            if (Length != 0)
            {

                PWD = new char[Length];

                for (I = 0; I < Length; I++)
                {
                    temp = tOut[I + 2];
                    temp = temp - Length;
                    PWD[I] = (char)temp;
                }
            }
            return Length;
        }
        /// <summary>
        /// The whole file is read into a buffer of its exact length and passed with D_ID to decode.
        /// A missing file makes the FileStream constructor throw.
        /// </summary>
        public string Get_PWD(string PWD_Filename, string D_ID)
        {
            byte[] tOut;
            int I;

            string PWD = "";

            FileStream fs = new FileStream(PWD_Filename, FileMode.Open, FileAccess.Read);
            BinaryReader br = new BinaryReader(fs);
            tOut = new byte[fs.Length];
            for (I = 0; I < fs.Length; I++)
            {
                tOut[I] = br.ReadByte();
            }
            PWD = decode(D_ID, (int)fs.Length, ref tOut);
            br.Close();
            fs.Close();

            return PWD;
        }

        public void Save_USB_Key_Count()
        {
            int HowMany;
            Microsoft.Win32.RegistryKey main_Reg = Microsoft.Win32.Registry.CurrentUser.CreateSubKey("Software\\Norrano\\Utpm",
                Microsoft.Win32.RegistryKeyPermissionCheck.ReadWriteSubTree);
            // The count value is deleted first so that ValueCount counts only the stored UIDs.
            // With two UIDs, UTPMOK becomes 2.
            main_Reg.DeleteValue("UTPMOK", false);
            HowMany = main_Reg.ValueCount;
            main_Reg.SetValue("UTPMOK", HowMany);
            main_Reg.Close();
        }

        /// <summary>
        /// CreateSubKey opens the key, or creates it if absent. The UID is stored as a value set to
        /// 1, and the count is then recomputed.
        /// </summary>
        public void Save_USB_To_Reg(string USB_UID)
        {
            Microsoft.Win32.RegistryKey main_Reg = Microsoft.Win32.Registry.CurrentUser.CreateSubKey("Software\\Norrano\\Utpm",
                Microsoft.Win32.RegistryKeyPermissionCheck.ReadWriteSubTree);
            main_Reg.SetValue(USB_UID, 1);
            main_Reg.Close();
            Save_USB_Key_Count();
        }

        public void Remove_USB_from_Reg(string USB_UID)
        {
            Microsoft.Win32.RegistryKey main_Reg = Microsoft.Win32.Registry.CurrentUser.CreateSubKey("Software\\Norrano\\Utpm",
                Microsoft.Win32.RegistryKeyPermissionCheck.ReadWriteSubTree);
            // With the false argument, a UID that is not present is ignored instead of throwing,
            // and the count is still refreshed.
            main_Reg.DeleteValue(USB_UID, false);
            main_Reg.Close();
            Save_USB_Key_Count();
        }

        /// <summary>
        /// SetAttributes replaces the whole attribute set rather than adding to it; a missing file
        /// is a silent no-op.
        /// </summary>
        public void Set_File_Attrib(string F_name, FileAttributes Set_Attrib)
        {
            if (File.Exists(F_name))
            {
                File.SetAttributes(F_name, Set_Attrib);
            }
        }

        /// <summary>
        /// The name is narrowed to bytes as in Get_MAC_Addr. Command 4 runs without an output
        /// buffer, and its raw result is returned unchanged.
        /// </summary>
        public unsafe int Auth_BT_Device(string BT_Device_Name, int Indexnum)
        {
            byte[] BTDev_Name = new byte[BT_Device_Name.Length];
            for (int i = 0; i < BT_Device_Name.Length; i++)
            {
                BTDev_Name[i] = (byte)BT_Device_Name[i];
            }
            int Auth_Check;
            fixed (byte* ptr_name = BTDev_Name)
            {
                Auth_Check = GBFunc_BT(4, Indexnum, null, ptr_name);
            }
            return Auth_Check;

        }

    }
}
