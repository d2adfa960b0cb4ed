namespace Utray
{
	public partial class Form1
	{
		// Reads the BIOS area in the layout that Real_Backup writes: password length (low, high byte),
		// then each password character plus that length. Returns -1 when no password is stored.
		private unsafe int Get_Mem_info()
		{
			byte[] tOut = new byte[Array_Length];
			int Length;
			fixed (byte* ptr_tOut = tOut)
			{
				Program.GBTPMBIOS(ptr_tOut, 0);
			}
			Length = tOut[1];
			Length = Length << 8;
			Length |= tOut[0];
			if (Length == 0)
			{
				return -1;
			}
			PWD_Str_BIOS = new char[Length];
			for (int I = 0; I < Length; I++)
			{
				PWD_Str_BIOS[I] = (char)(byte)(tOut[I + 2] - Length);
			}
			return Length;
		}
	}
}
