using System.Text;

/// <summary>
/// The password encoding of the PWD.dat key files, shared by Utray, IniTPM and EncFile:
/// the UTF-8 bytes of the TPM user password, each XORed with a character of the key
/// (the USB serial of the drive, or the MAC address of the Bluetooth device).
/// </summary>
static class PWD_Coding
{
    public static string decode(string key, int length, ref byte[] data)
    {
        if (key == null || key.Length == 0)
            return "";
        byte[] PWD_Byte = new byte[length];
        for (int i = 0; i < length; i++)
        {
            PWD_Byte[i] = (byte)(data[i] ^ key[i % key.Length]);
        }
        return Encoding.UTF8.GetString(PWD_Byte);
    }

    public static byte[] encode(string key, string PWD)
    {
        byte[] PWD_Byte = Encoding.UTF8.GetBytes(PWD);
        for (int i = 0; i < PWD_Byte.Length; i++)
        {
            PWD_Byte[i] = (byte)(PWD_Byte[i] ^ key[i % key.Length]);
        }
        return PWD_Byte;
    }
}
