using System;
using IFXSPMGTPRVLib;
using System.Windows.Forms;
using Microsoft.Win32;

namespace EncFile
{
    class TPM_Function
    {
        public struct TPM_States_ID
        {
            public const int Check_OK = 0;
            public const int Check_CHIP_Fail = 1;
            public const int Check_OWNER_Fail = 2;
            public const int Check_USER_Fail = 3;
            public const int Check_PSD_Fail = 4;
        }

        private const int STATE_TPM_ENABLED = 1;
        private const int STATE_OWNED = 2;
        private const int STATE_USERS_ISOWNER = 3;
        private const int STATE_OWNEREVICT = 8;
        private const int STATE_TRUE = 2;
        private const int STATE_FALSE = 6;

        public MgmtPrvBaseClass I_back;


        public bool Check_TPM()
        {
            bool Exit = false;
            int TPM_States = this.ini_TPM();

            switch (TPM_States)
            {
                case TPM_States_ID.Check_CHIP_Fail:
                case TPM_States_ID.Check_OWNER_Fail:
                case TPM_States_ID.Check_USER_Fail:
                case TPM_States_ID.Check_PSD_Fail:
                    Exit = false;
                    break;
                case TPM_States_ID.Check_OK:
                    Exit = true;
                    break;
                default:
                    Exit = false;
                    break;
                    
            }

            return Exit;
        }

        public int ini_TPM()
        {
            int nRetVal = TPM_States_ID.Check_OK;
            
            I_back = new MgmtPrvBaseClass();
            try
            { 
                I_back.Connect("");
            }
            catch (Exception Ex)
            {
                MessageBox.Show("Please check TPM Chipset states!" + Ex.Message);
                
                return TPM_States_ID.Check_CHIP_Fail;
            }
            nRetVal = I_back.GetState(STATE_TPM_ENABLED);
            if (nRetVal != STATE_TRUE)
            {
                MessageBox.Show("Please check TPM Chipset states!");
                return TPM_States_ID.Check_CHIP_Fail;
            }

            nRetVal = I_back.GetState(STATE_OWNED);
            if (nRetVal != STATE_TRUE)
            {
                MessageBox.Show("Please check TPM Owner states!");
                return TPM_States_ID.Check_OWNER_Fail;
            }

            nRetVal = I_back.GetState(STATE_USERS_ISOWNER);
            if (nRetVal != STATE_TRUE)
            {
                MessageBox.Show("Please check TPM user states!");
                return TPM_States_ID.Check_USER_Fail;
            }

            nRetVal = I_back.GetState(STATE_OWNEREVICT);
            if (nRetVal != STATE_FALSE)
            {
                MessageBox.Show("Please check TPM states!");
                return TPM_States_ID.Check_PSD_Fail;
            }
            
            return TPM_States_ID.Check_OK;
        }
    }
}
