/*
 * Encrypts a file with a fresh DES key and IV, wraps that key and IV with RSA through a CSP's
 * default key container, and writes the bytes of B1.bmp, then the RSA header, then the ciphertext.
 * Files under Enc_Block_Size go through one Encrypt call; larger ones are cut into 1024-byte
 * blocks, each encrypted separately, with a padding-count byte after a short final block.
 * Decryption skips the bitmap prefix, reads a 128-byte header, recovers the DES key with the
 * password in Program.TPM_PWD and reverses whichever layout the payload size implies. Small
 * registry and Explorer helpers store and open chosen directories.
 */
using System;
using System.Data;

using System.Security;
using System.Security.Cryptography;
using System.IO;
using System.Windows.Forms;
using Microsoft.Win32;


namespace EncFile
{
    class Enc_Coding
    {
        /// <summary>
        /// Sets both the small/large cut-off and the chunk size; Big_Dec relies on each full
        /// 1024-byte block becoming 1032 cipher bytes, since PKCS7 padding adds a whole 8-byte DES
        /// block to input that is already a multiple of 8.
        /// </summary>
        private int Enc_Block_Size = 1024;
        /// <summary>
        /// Returns 1 on success and 0 otherwise. Files shorter than 1024 bytes are read whole and
        /// handed to Smail_Enc; the stream is closed before Big_Enc, which reopens the file by
        /// path.
        /// </summary>
        public int Enc_File(string Enc_File_Path, string Enc_Out_File_Path)
        {
            int Enc_Status = 0;
            byte[] Read_File_BUffer;
            FileStream EncFileStream = new FileStream(Enc_File_Path, FileMode.Open);
            
            if (EncFileStream.Length < Enc_Block_Size)
            {
                Read_File_BUffer = new byte[EncFileStream.Length];
                EncFileStream.Read(Read_File_BUffer, 0, Read_File_BUffer.Length);
                EncFileStream.Close();
                if (Smail_Enc(Read_File_BUffer, Enc_Out_File_Path))
                {
                    Enc_Status = 1;
                }
            }
            else
            {
                EncFileStream.Close();
                if(Big_Enc(Enc_File_Path, Enc_Out_File_Path) )
                {
                    Enc_Status = 1;
                }
            }

            return Enc_Status;
        }

        /// <summary>
        /// Every block gets a new encryptor from the same key and IV, so blocks are independent and
        /// can be decrypted one at a time. Example: a 1500-byte file gives a 1024-byte block (1032
        /// out) and a 476-byte block (480 out) followed by the byte 4. When the length is an exact
        /// multiple of 1024 no count byte is written.
        /// </summary>
        private bool Big_Enc(string Enc_File_Path, string Enc_Out_File_Path)
        {
            try
            {
                long Read_FileLen = 0;
                byte[] Read_File_BUffer = new byte[Enc_Block_Size];
                using FileStream EncFileStream = new FileStream(Enc_File_Path, FileMode.Open);
                using FileStream EncOutFileStream = new FileStream(Enc_Out_File_Path, FileMode.Create);

                DESCryptoServiceProvider Enc_Key = Create_Enc_Key();
                byte[] Enc_Header = Create_Enc_Header(Enc_Key.Key, Enc_Key.IV);
                byte[] Fake_Bmp = Fake_BMP();

                // The bitmap prefix must come first and the header second; Dec_File and Big_Dec
                // skip exactly the bitmap's length and then read 128 header bytes.
                EncOutFileStream.Write(Fake_Bmp, 0, Fake_Bmp.Length);
                EncOutFileStream.Write(Enc_Header, 0, Enc_Header.Length);
                while (true)
                {
                    Read_FileLen = EncFileStream.Read(Read_File_BUffer, 0, Enc_Block_Size);
                    if (Read_FileLen == 0)
                    {
                        break;
                    }
                    else if (Read_FileLen == Enc_Block_Size)
                    {
                        byte[] Enc_Byte = Encrypt(Read_File_BUffer, Enc_Key);
                        EncOutFileStream.Write(Enc_Byte, 0, Enc_Byte.Length);
                    }
                    else
                    {
                        byte[] Read_File_Buffer_Len = new byte[Read_FileLen];
                        Array.Copy(Read_File_BUffer, Read_File_Buffer_Len, Read_FileLen);
                        byte[] Enc_Byte = Encrypt(Read_File_Buffer_Len, Enc_Key);
                        // Always 1 to 8 for a short block, so it fits the single byte written
                        // after the ciphertext.
                        int Add_ByteLen = Enc_Byte.Length - Read_File_Buffer_Len.Length;

                        EncOutFileStream.Write(Enc_Byte, 0, Enc_Byte.Length);
                        EncOutFileStream.WriteByte(Byte.Parse(Add_ByteLen.ToString()));
                    }

                }

                EncFileStream.Close();
                EncOutFileStream.Close();

                return (true);
            }
            catch (Exception Ex)
            {
                MessageBox.Show(Ex.Message);
                return (false);
            }
        }

        /// <summary>
        /// Writes prefix, header and one ciphertext with no count byte; Dec_File tells this layout
        /// apart because the payload is at most 1024 bytes (a 1023-byte file encrypts to 1024).
        /// </summary>
        private bool Smail_Enc(byte[] Read_File_BUffer, string Enc_Out_File_Path)
        {
            try
            {
                DESCryptoServiceProvider Enc_Key = Create_Enc_Key();
                byte[] Enc_Header = Create_Enc_Header(Enc_Key.Key, Enc_Key.IV);
                byte[] Enc_Byte = Encrypt(Read_File_BUffer, Enc_Key);
                byte[] Fake_Bmp = Fake_BMP();

                FileStream EncOutFileStream = new FileStream(Enc_Out_File_Path, FileMode.Create);
                EncOutFileStream.Write(Fake_Bmp, 0, Fake_Bmp.Length);
                EncOutFileStream.Write(Enc_Header, 0, Enc_Header.Length);
                EncOutFileStream.Write(Enc_Byte, 0, Enc_Byte.Length);
                EncOutFileStream.Close();
                return (true);
            }
            catch (Exception Ex)
            {
                MessageBox.Show(Ex.Message);
                return (false);
            }
        }

        /// <summary>
        /// Loads B1.bmp from the current working directory; the same file, at the same length, must
        /// be present at decrypt time or the prefix skip lands in the wrong place.
        /// </summary>
        private byte[] Fake_BMP()
        {
            byte[] Fake_BMP_Buffer;
            FileStream Fake_BMP_Stream = new FileStream("B1.bmp", FileMode.Open);
            Fake_BMP_Buffer = new byte[Fake_BMP_Stream.Length];
            Fake_BMP_Stream.Read(Fake_BMP_Buffer, 0, (int)Fake_BMP_Stream.Length);
            Fake_BMP_Stream.Close();

            return Fake_BMP_Buffer;
        }

        /// <summary>
        /// Packs [key length][IV length][key][IV], which is 18 bytes for DES's 8-byte key and IV,
        /// and encrypts it with the container's public key using PKCS#1 v1.5 padding, so no
        /// password is needed here. The reader expects 128 bytes, which matches a 1024-bit RSA key.
        /// </summary>
        private byte[] Create_Enc_Header(byte[] GKey, byte[] GIV)
        {
            CspParameters cspParameters = new CspParameters(24, "Infineon TPM RSA and AES Cryptographic Provider");
            cspParameters.Flags = CspProviderFlags.UseDefaultKeyContainer;
            
            RSACryptoServiceProvider RSA = new RSACryptoServiceProvider(cspParameters);
            
            int Tem_Len = GKey.Length + GIV.Length + 2;
            int Tem_Int_Index = 0;
            byte[] Tem_Byte = new byte[Tem_Len];
            Tem_Byte[Tem_Int_Index] = (byte)GKey.Length;
            Tem_Int_Index++;
            Tem_Byte[Tem_Int_Index] = (byte)GIV.Length;
            Tem_Int_Index++;
            foreach (byte o in GKey)
            {
                Tem_Byte[Tem_Int_Index] = o;
                Tem_Int_Index++;
            }
            foreach (byte o in GIV)
            {
                Tem_Byte[Tem_Int_Index] = o;
                Tem_Int_Index++;
            }
            byte[] Enc_Header = RSA.Encrypt(Tem_Byte, false);

            return Enc_Header;
        }

        /// <summary>
        /// With a password in Program.TPM_PWD it is attached as the key password before decrypting.
        /// Otherwise the user is asked; Yes decrypts without a supplied password, No returns {0xff,
        /// 0xff}, a sentinel a real header cannot equal because its first byte is the key length 8.
        /// </summary>
        private byte[] Get_Enc_Header(byte[] Enc_Header_Byte)
        {
            byte[] Dec_Header_byte;
            CspParameters cspParameters = new CspParameters(24, "Infineon TPM RSA and AES Cryptographic Provider");
            cspParameters.Flags = CspProviderFlags.UseDefaultKeyContainer;

            string PWD_String = Program.TPM_PWD;
            if (PWD_String.Length != 0)
            {
                cspParameters.KeyPassword = Get_Secure_String(PWD_String);
                RSACryptoServiceProvider RSA = new RSACryptoServiceProvider(cspParameters);
                Dec_Header_byte = RSA.Decrypt(Enc_Header_Byte, false);
                return Dec_Header_byte;
            }
            else
            {
                string Ask_Message;
                Ask_Message = "Load USB Key fail,PLease check your TPM Key" + System.Environment.NewLine;
                Ask_Message += "Do you want to input your TPM USER password manually?";
                DialogResult dr = MessageBox.Show(Ask_Message, "Encript File", MessageBoxButtons.YesNo);
                if (dr == DialogResult.Yes)
                {
                    RSACryptoServiceProvider RSA = new RSACryptoServiceProvider(cspParameters);
                    Dec_Header_byte = RSA.Decrypt(Enc_Header_Byte, false);
                    return Dec_Header_byte;
                }
                else
                {
                    Dec_Header_byte = new byte[2];
                    Dec_Header_byte[0] = 0xff;
                    Dec_Header_byte[1] = 0xff;
                    return Dec_Header_byte;
                }
            }            
        }

        /// <summary>
        /// Copies the password characters into a SecureString through a pinned pointer.
        /// </summary>
        private unsafe SecureString Get_Secure_String(string PWD_String)
        {
            char[] buf = PWD_String.ToCharArray();

            fixed (char* buf1 = buf)
            {
                SecureString Secure_PWD = new SecureString(buf1, buf.Length);

                return Secure_PWD;
            }
            
        }

        /// <summary>
        /// The payload length is the file length minus 128 and the bitmap length; up to 1024 bytes
        /// means the Smail_Enc layout, anything larger the block layout. Example: a 500-byte file
        /// encrypted to 504 bytes goes to Smail_Dec, while a 1024-byte file encrypted to 1032 goes
        /// to Big_Dec.
        /// </summary>
        public int Dec_File(string Dec_File_Path, string Dec_Out_File_Path)
        {
            int Dec_Status = 0;
            FileStream DecFileStream = new FileStream(Dec_File_Path, FileMode.Open);
            FileStream Fake_BMP_Stream = new FileStream("B1.bmp", FileMode.Open);
            byte[] Fake_BMP_Buffer = new byte[Fake_BMP_Stream.Length];
            byte[] Read_File_BUffer = new byte[DecFileStream.Length - (128 + Fake_BMP_Stream.Length)];
            byte[] Read_Dec_Header = new byte[128];
            
            DecFileStream.Read(Fake_BMP_Buffer, 0, (int)Fake_BMP_Stream.Length);
            DecFileStream.Read(Read_Dec_Header, 0, 128);
            DecFileStream.Read(Read_File_BUffer, 0, Read_File_BUffer.Length);
            DecFileStream.Close();
            Fake_BMP_Stream.Close();

            if (Read_File_BUffer.Length <= Enc_Block_Size)
            {
                if (Smail_Dec(Read_Dec_Header, Read_File_BUffer, Dec_Out_File_Path))
                {
                    Dec_Status = 1;
                }
            }
            else
            {
                if (Big_Dec(Dec_File_Path, Dec_Out_File_Path))
                {
                    Dec_Status = 1;
                }
            }
            return (Dec_Status);
        }

        /// <summary>
        /// Reopens the file by path and reads 1032-byte chunks, mirroring Big_Enc's output. A
        /// rejected key returns false before the output file is created. Exceptions are not caught
        /// here and reach Dec_File's caller.
        /// </summary>
        private bool Big_Dec(string Dec_File_Path, string Dec_Out_File_Path)
        {
            using FileStream DecFileStream = new FileStream(Dec_File_Path, FileMode.Open);
            using FileStream Fake_BMP_Stream = new FileStream("B1.bmp", FileMode.Open);
            byte[] Fake_BMP_Buffer = new byte[Fake_BMP_Stream.Length];
            byte[] Read_File_BUffer = new byte[Enc_Block_Size + 8];
            byte[] Read_Dec_Header = new byte[128];

            DecFileStream.Read(Fake_BMP_Buffer, 0, (int)Fake_BMP_Stream.Length);
            DecFileStream.Read(Read_Dec_Header, 0, 128);
            DESCryptoServiceProvider Dec_Key = Get_Enc_Key(Read_Dec_Header);
            if (Dec_Key != null)
            {
                using FileStream DecOutFileStream = new FileStream(Dec_Out_File_Path, FileMode.Create);

                long Read_FileLen = 0;
                while (true)
                {
                    // Clearing first keeps bytes from the previous full chunk out of a shorter
                    // final read.
                    Array.Clear(Read_File_BUffer, 0, Read_File_BUffer.Length);
                    Read_FileLen = DecFileStream.Read(Read_File_BUffer, 0, Read_File_BUffer.Length);
                    if (Read_FileLen == 0)
                    {
                        break;
                    }
                    else if (Read_FileLen == Enc_Block_Size + 8)
                    {
                        byte[] Dec_Byte = Decrypt(Read_File_BUffer, Dec_Key);
                        DecOutFileStream.Write(Dec_Byte, 0, Dec_Byte.Length);
                    }
                    else
                    {
                        // A short chunk is the final block plus its padding-count byte, so the
                        // last byte is dropped before decrypting; e.g. 481 bytes read become 480
                        // bytes of ciphertext.
                        byte[] Read_File_Buffer_Len = new byte[Read_FileLen - 1];
                        Array.Copy(Read_File_BUffer, Read_File_Buffer_Len, Read_FileLen - 1);
                        byte[] Dec_Byte = Decrypt(Read_File_Buffer_Len, Dec_Key);
                        DecOutFileStream.Write(Dec_Byte, 0, Dec_Byte.Length);
                    }
                }
                DecFileStream.Close();
                Fake_BMP_Stream.Close();
                DecOutFileStream.Close();

                return (true);
            }

            return (false);

        }

        private bool Smail_Dec(byte[] Read_Head, byte[] Read_File_BUffer, string Dec_Out_File_Path)
        {
            try
            {

                DESCryptoServiceProvider Dec_Key = Get_Enc_Key(Read_Head);
                if (Dec_Key != null)
                {
                    byte[] Dec_Byte = Decrypt(Read_File_BUffer, Dec_Key);
                    FileStream DecOutFileStream = new FileStream(Dec_Out_File_Path, FileMode.Create);
                    DecOutFileStream.Write(Dec_Byte, 0, Dec_Byte.Length);
                    DecOutFileStream.Close();

                    return (true);
                }
                return (false);
            }
            catch (Exception Ex)
            {
                MessageBox.Show(Ex.Message);
                return (false);
            }
        }

        /// <summary>
        /// Returns null when Get_Enc_Header gives the 0xff sentinel. Otherwise header byte 0 sets
        /// the key length, byte 1 is skipped, bytes 2 to 1 + key length fill the key and the rest
        /// fill the IV; for the 18-byte header, bytes 2 to 9 are the key and 10 to 17 the IV.
        /// </summary>
        public DESCryptoServiceProvider Get_Enc_Key(byte[] Read_Head)
        {
            DESCryptoServiceProvider Des_Key = new DESCryptoServiceProvider();
            byte[] Dec_Header = Get_Enc_Header(Read_Head);
            if (Dec_Header[0] == 0xff && Dec_Header[1] == 0xff)
            {
                Des_Key = null;
                return Des_Key;
            }

            int Key_Len = 0x08;
            int Enc_Index = 0;
            int Enc_Key_Index = 0;
            int Enc_IV_Index = 0;
            // Both arrays take their 8-byte size from a fresh DES provider, matching what
            // Create_Enc_Key puts in the header.
            byte[] GKey = new byte[Des_Key.Key.Length];
            byte[] GIV = new byte[Des_Key.IV.Length];
            foreach (byte o in Dec_Header)
            {
                switch (Enc_Index)
                {
                    case 0:
                        Key_Len = Dec_Header[Enc_Index];
                        break;
                    case 1:
                        int IV_Len = Dec_Header[Enc_Index];
                        break;
                    default:
                        if (Enc_Index < (2 + Key_Len))
                        {
                            GKey[Enc_Key_Index] = o;
                            Enc_Key_Index++;
                        }
                        else
                        {
                            GIV[Enc_IV_Index] = o;
                            Enc_IV_Index++;
                        }
                        break;
                }
                Enc_Index++;
            }
            Des_Key.Key = GKey;
            Des_Key.IV = GIV;

            return Des_Key;
        }

        /// <summary>
        /// Each encrypted file gets its own random DES key and IV, carried only inside the RSA
        /// header.
        /// </summary>
        public DESCryptoServiceProvider Create_Enc_Key()
        {
            DESCryptoServiceProvider DesCsp = new DESCryptoServiceProvider();
            DesCsp.GenerateKey();
            DesCsp.GenerateIV();

            return DesCsp;
        }

        /// <summary>
        /// Closing the CryptoStream flushes the final padded block, so the output is the input
        /// rounded up to the next multiple of 8 with 1 to 8 bytes added: 476 becomes 480, 1024
        /// becomes 1032.
        /// </summary>
        public static byte[] Encrypt(byte[] Read_File_BUffer, SymmetricAlgorithm key)
        {
            MemoryStream Out_Stream = new MemoryStream();

            CryptoStream cs = new CryptoStream(Out_Stream, key.CreateEncryptor(), CryptoStreamMode.Write);
            cs.Write(Read_File_BUffer, 0, Read_File_BUffer.Length);
            cs.Close();
            byte[] Enc_Byte = Out_Stream.ToArray();
            Out_Stream.Close();

            return Enc_Byte;
        }

        /// <summary>
        /// Reads once into a buffer the size of the ciphertext, which plaintext never exceeds, then
        /// trims it to the count that Read returned.
        /// </summary>
        public static byte[] Decrypt(byte[] CypherText, SymmetricAlgorithm key)
        {
            MemoryStream In_Stream = new MemoryStream(CypherText);

            CryptoStream de_csDecrypt = new CryptoStream(In_Stream, key.CreateDecryptor(), CryptoStreamMode.Read);
            byte[] Dec_Byte = In_Stream.ToArray();
            int Read_Len = de_csDecrypt.Read(Dec_Byte, 0, Dec_Byte.Length);
            de_csDecrypt.Close();
            In_Stream.Close();
            Array.Resize(ref Dec_Byte, Read_Len);

            return Dec_Byte;
        }

        /// <summary>
        /// Stores a directory path under Key_Name in a per-user registry subkey, creating the key
        /// when absent.
        /// </summary>
        public void Set_Directory(string Key_Name, string Directory)
        {
            RegistryKey sk = Registry.CurrentUser.CreateSubKey(@"Software\Norrano\Enc_File", RegistryKeyPermissionCheck.ReadWriteSubTree);
            sk.SetValue(Key_Name, Directory);
            sk.Flush();
            sk.Close();
        }

        /// <summary>
        /// Returns "" when no value exists for Key_Name.
        /// </summary>
        public string Get_Directory(string Key_Name)
        {
            string Directory;
            RegistryKey sk = Registry.CurrentUser.CreateSubKey(@"Software\Norrano\Enc_File", RegistryKeyPermissionCheck.ReadWriteSubTree);
            Directory = (string)sk.GetValue(Key_Name, "");

            sk.Flush();
            sk.Close();

            return Directory;
        }

        public void Open_Folder(string myDocspath)
        {
            string dir = System.Environment.GetEnvironmentVariable("WINDIR");
            System.Diagnostics.Process prc = new System.Diagnostics.Process();
            prc.StartInfo.FileName = dir + @"\explorer.exe";
            // The path is quoted so that one containing spaces reaches Explorer as a single
            // argument.
            prc.StartInfo.Arguments = "\"" + myDocspath + "\"";
            prc.Start();
        }
    }
}
