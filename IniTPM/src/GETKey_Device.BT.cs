/*
 * Builds D_Array from a Bluetooth scan through GBFunc_BT. A call with 9 must return 1 before a
 * scan with BT_Timeout gives the device count. Each device's name is then fetched by index with 2
 * and paired with its MAC address.
 */
using System;

namespace IniTPM
{
    partial class GET_Key_Device
    {
        // Scan time in seconds, as Utray's default "Timeout" setting.
        private const int BT_Timeout = 10;

        unsafe private void Check_BT()
        {
            char[] char_array = new char[512];
            int BT_Device_Count = 0;

            if (GBFunc_BT(9, 0, null, null) == 1)
            {
                BT_Device_Count = GBFunc_BT(0, BT_Timeout, null, null);
            }
            // A negative count gives an empty array.
            D_Array = new Device_Array_Str[Math.Max(BT_Device_Count, 0)];
            for (int I = 0; I < D_Array.Length; I++)
            {
                string Dev_Name = "";
                fixed (char* ptr_chr_arr = char_array)
                {
                    int Name_Length = GBFunc_BT(2, I, ptr_chr_arr, null);
                    // The buffer is read as bytes, one character per byte, for the returned
                    // length.
                    byte* ptr_byte = (byte*)ptr_chr_arr;
                    for (int J = 0; J < Name_Length; J++)
                    {
                        Dev_Name += (char)ptr_byte[J];
                    }
                }
                D_Array[I].Device_Name = Dev_Name;
                D_Array[I].Device_ID = Get_MAC_Addr(Dev_Name);
                D_Array[I].Device_Misc = "Bluetooth";
                D_Array[I].Size_Flag = true;
                D_Array[I].File_Directory = "";
            }
        }
    }
}
