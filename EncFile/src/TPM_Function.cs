/*
 * Connects to the TPM management object and checks four states in a fixed order: enabled, owned,
 * user initialized, then the PSD state. The first check that fails shows a message and returns its
 * code, so later states are never queried. Check_TPM turns the result into a bool, and TPM_Mgmt
 * keeps the connected object afterwards.
 */
using System;
using IFXSPMGTPRVLib;
using System.Windows.Forms;
using Microsoft.Win32;

namespace EncFile
{
    class TPM_Function
    {
        /// <summary>
        /// Return codes of ini_TPM, one per check in the order they run.
        /// </summary>
        public struct TPM_States_ID
        {
            public const int Check_OK = 0;
            public const int Check_CHIP_Fail = 1;
            public const int Check_OWNER_Fail = 2;
            public const int Check_USER_Fail = 3;
            public const int Check_PSD_Fail = 4;
        }

        /// <summary>
        /// These first four values are state IDs passed to GetState; STATE_TRUE and
        /// STATE_PSD_CONFIGURED are results compared against its return, so STATE_OWNED and
        /// STATE_TRUE both being 2 is no conflict.
        /// </summary>
        private const int STATE_TPM_ENABLED = 1;
        private const int STATE_OWNED = 2;
        private const int STATE_USER_INITIALIZED = 3;
        private const int STATE_PSD = 8;
        private const int STATE_TRUE = 2;
        private const int STATE_PSD_CONFIGURED = 6;

        public MgmtPrvBaseClass TPM_Mgmt;


        /// <summary>
        /// True only for Check_OK; every failure code and any unknown value give false.
        /// </summary>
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
            
            TPM_Mgmt = new MgmtPrvBaseClass();
            try
            { 
                // A failed connection is reported as a chip failure without querying any state.
                TPM_Mgmt.Connect("");
            }
            catch (Exception Ex)
            {
                MessageBox.Show("Please check TPM Chipset states!" + Ex.Message);
                
                return TPM_States_ID.Check_CHIP_Fail;
            }
            nRetVal = TPM_Mgmt.GetState(STATE_TPM_ENABLED);
            if (nRetVal != STATE_TRUE)
            {
                MessageBox.Show("Please check TPM Chipset states!");
                return TPM_States_ID.Check_CHIP_Fail;
            }

            nRetVal = TPM_Mgmt.GetState(STATE_OWNED);
            if (nRetVal != STATE_TRUE)
            {
                MessageBox.Show("Please check TPM Owner states!");
                return TPM_States_ID.Check_OWNER_Fail;
            }

            nRetVal = TPM_Mgmt.GetState(STATE_USER_INITIALIZED);
            if (nRetVal != STATE_TRUE)
            {
                MessageBox.Show("Please check TPM user states!");
                return TPM_States_ID.Check_USER_Fail;
            }

            nRetVal = TPM_Mgmt.GetState(STATE_PSD);
            // The PSD state must equal 6, unlike the first three checks, which need 2.
            if (nRetVal != STATE_PSD_CONFIGURED)
            {
                MessageBox.Show("Please check TPM states!");
                return TPM_States_ID.Check_PSD_Fail;
            }
            
            return TPM_States_ID.Check_OK;
        }
    }
}
