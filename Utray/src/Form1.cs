/*
 * Runs as a hidden tray form that connects to a TPM management object, picks a tray menu from the
 * chip and owner state and a per-user Utpm registry key, and then mounts or unmounts a protected
 * drive as USB keys or Bluetooth devices come and go. Device-change messages start timer1, whose
 * tick runs Check_USB_Device; a one-shot threading timer starts Check_BT on a worker thread, and
 * timer2 runs Check_BT_Device. Several fields are shared state read and written across these
 * paths: PSD_Flag records how the drive was mounted, TPM_USER_PWD holds the recovered user
 * password, and USB_Ser_ID with USB_Lable are parallel arrays. A mount always takes the same
 * order: Restore_information restores the user from a backup XML, a password is decoded from a key
 * file and checked, and Mount_PSD starts tPSDLL.exe with "/" plus that password. Emun_USB_Device
 * must run before either array is indexed, because it rebuilds both.
 */
using System;
using System.Drawing;
using System.Xml;
using System.IO;
using System.Collections;
using System.Collections.Generic;
using Microsoft.Win32;
using System.Security.Principal;
using System.Runtime.InteropServices;
using System.Security.Cryptography.X509Certificates;
using System.Diagnostics;
using System.Windows.Forms;
using IFXSPMGTPRVLib;
using CypherAtlApi;
using System.Threading;
using static PWD_Coding;

namespace Utray
{

	public partial class Form1 : System.Windows.Forms.Form
	{
		/// <summary>
		/// These are the states of PSD_Flag, which drives the switches in Check_USB_Device and
		/// Check_BT_Device. The BY values mark a drive mounted through that route, and the
		/// not_Mount values mark that route after a logout or removal. PSD_not_init is the start
		/// state, and the code returns to it after a USB key fails.
		/// </summary>
		public struct Mount_PSD_Flag
		{
			public const int PSD_not_init = 0 ;
			public const int PSD_Mount_BY_BT = 1 ;
			public const int PSD_not_Mount_By_BT = 2 ;
			public const int PSD_Mount_BY_USB = 3 ;
			public const int PSD_not_Mount_By_USB = 4 ;
			public const int PSD_Mount_BY_Login = 5 ;
			
		}
		
		/// <summary>
		/// These are single-bit flags, so several can be combined with OR. For example, an invalid
		/// image together with a drive letter in use gives 1 | 4 = 5.
		/// </summary>
		public struct SecurityPlatformPSDDriveState
		{
			public const int SPPSDDS_INVALID_IMAGE = (1<<0);
			public const int SPPSDDS_WRONG_DRIVEID = (1<<1);
			public const int SPPSDDS_DRIVE_LETTER_IN_USE = (1<<2);
			public const int SPPSDDS_KEY_NOT_AVAILABLE = (1<<3);
		}

		public struct SecurityPlatformPSDMountState
		{
			public const int SPPMS_UNKNOWN				= 0;
			public const int SPPMS_NOT_MOUNTED			= 1;
			public const int SPPMS_MOUNTED_SELF			= 2;
		}

		public struct SecurityPlatformPSDInUseState
		{
			public const int SPPIUS_UNKNOWN				= 0;
			public const int SPPIUS_NOT_IN_USE			= 1;
			public const int SPPIUS_IN_USE				= 2;
		}

		public struct SecurityPlatformPSDUnmountFlags
		{
			public const int SPPUF_FORCE = 1;
		}


		public struct SecurityPlatformSystemBackupState
		{
			public const int SPSBS_UNKNOWN				= 0;
			public const int SPSBS_NOT_INSTALLED			= 1;	// Has never been installed on this system
			public const int SPSBS_NOT_CONFIGURED_SYSTEM		= 2;	// Has been installed, but not configured on this system (=> see PlatformStateECR)
			public const int SPSBS_NEEDS_RECONFIGURATION_SYSTEM	= 3;	// System reconfiguration needed (=> see PlatformStateECR)
			public const int SPSBS_NOT_CONFIGURED_USER		= 4;	// Could work on this system, but not for the current user (=> see PlatformStateECR)
			public const int SPSBS_NEEDS_RECONFIGURATION_USER	= 5;	// User reconfiguration needed (=> see PlatformStateECR)
			public const int SPSBS_CONFIGURED_USER			= 6;	// Platform is setup (stable and functional) (=> see PlatformStateECR)
			public const int SPSBS_BACKUP_DATA_AVAILABLE		= 7;	// Backup data is available
			public const int SPSBS_RESTORE_DATA_AVAILABLE		= 8;	// Restore data is available
		}

		public struct SecurityPlatformScheduledBackupInfo
		{
			public const int SPSBII_SCHEDULER_OBJECT	= 1;	// Scheduler Object
			public const int SPSBII_RESULT_LAST_RUN		= 2;	// Result Information as LONGLONG (VT_I8) equals to the DWORD as HRESULT returned by the scheduled task of the last run
		}

		public struct SecurityPlatformEnhAuthState
		{
			public const int SPEAS_UNKNOWN							= 0;
			public const int SPEAS_NOT_INSTALLED						= 1;	// Has never been installed on this system
			public const int SPEAS_NOT_CONFIGURED_SYSTEM					= 2;	// Has been installed, but not configured on this system (=> see platform state ECR (see eCR3689))
			public const int SPEAS_NEEDS_RECONFIGURATION_SYSTEM				= 3;	// System reconfiguration needed
			public const int SPEAS_NOT_CONFIGURED_USER					= 4;	// Could work on this system, but not for the current user (=> see platform state ECR)
			public const int SPEAS_NEEDS_RECONFIGURATION_USER				= 5;	// User reconfiguration needed
			public const int SPEAS_CONFIGURED_USER						= 6;	// Platform is setup (stable and functional)
		}

		public struct SecurityPlatformPwdResetState
		{
			public const int SPPRS_UNKNOWN							= 0;
			public const int SPPRS_NOT_INSTALLED						= 1;	// Has never been installed on this system
			public const int SPPRS_NOT_CONFIGURED_SYSTEM					= 2;	// Has been installed, but not configured on this system (=> see platform state ECR (see eCR3689))
			public const int SPPRS_NEEDS_RECONFIGURATION_SYSTEM				= 3;	// System reconfiguration needed
			public const int SPPRS_NOT_CONFIGURED_USER					= 4;	// Could work on this system, but not for the current user (=> see platform state ECR)
			public const int SPPRS_NEEDS_RECONFIGURATION_USER				= 5;	// User reconfiguration needed
			public const int SPPRS_CONFIGURED_USER						= 6;	// Platform is setup (stable and functional)
		}

		public struct SecurityPlatformPasswordMetricId
		{
			public const int SPPMI_OWNER_PASSWORD_MIN					= 1;	// minimum size of owner password
			public const int SPPMI_OWNER_PASSWORD_MAX					= 2;	// maximum size of owner password
			public const int SPPMI_RECOVERY_TOKEN_PASSWORD_MIN				= 3;	// minimum size of recovery token password
			public const int SPPMI_RECOVERY_TOKEN_PASSWORD_MAX				= 4;	// maximum size of recovery token password
			public const int SPPMI_BASIC_USER_KEY_PASSWORD_MIN				= 5;	// minimum size of basic user key password
			public const int SPPMI_BASIC_USER_KEY_PASSWORD_MAX				= 6;	// maximum size of basic user key password
			public const int SPPMI_PASSWORD_MIN						= 7;	// minimum size of a password
			public const int SPPMI_PASSWORD_MAX						= 8;	// maximum size of a password
		}

		/// <summary>
		/// The USER indices reuse the values 0 and 1 of the SYSTEM indices.
		/// </summary>
		public struct SecurityPlatformEmRecBackupIdx
		{
			public const int SPER_INDEX_SYSTEM_SID						= 0;
			public const int SPER_INDEX_SYSTEM_NAME						= 1;
			public const int SPER_INDEX_USER_SID						= 0;
			public const int SPER_INDEX_USER_NAME						= 1;
		}

		public struct SecurityPlatformMigrationIdx
		{
			public const int SPMIG_INDEX_TICKET_ID						= 0;
			public const int SPMIG_INDEX_SYSTEM_SID						= 1;
			public const int SPMIG_INDEX_SYSTEM_NAME					= 2;
		}

		public struct SecurityPlatformEfsState
		{
			public const int SPEFSS_UNKNOWN							= 0;
			public const int SPEFSS_NOT_INSTALLED						= 1;	// has never been installed on this system
			public const int SPEFSS_NOT_CONFIGURED_SYSTEM					= 2;	// has been installed, but not configured on this system
			public const int SPEFSS_NEEDS_RECONFIGURATION_SYSTEM				= 3;	// system reconfiguration needed
			public const int SPEFSS_NOT_CONFIGURED_USER					= 4;	// could work on this system, but not for the current user
			public const int SPEFSS_NEEDS_RECONFIGURATION_USER				= 5;	// user reconfiguration needed
			public const int SPEFSS_CONFIGURED_USER						= 6;	// platform is setup (stable and functional)
		}

		public struct SecurityPlatformEfsCertFlags
		{
			public const int SPECF_REG							= 0x01;	// PSPSelectEfsCertificate shows cert selection dialog of the CSP (not a Cypher Area dialog)
			public const int SPECF_OS							= 0x02;	// if PSPSelectEfsCertificate shows cert selection dialog of the OS (CryptUI)
			public const int SPECF_MYSTORE							= 0x10000;	// MSCAPI my store is used as store for certificates
		}

		public struct SecurityPlatformKeyAndCertDetailsId
		{
			public const int SPKCDI_KEY_EXPORTABLE						= 1;	// Is the private key of a cert exportable? BOOL
			public const int SPKCDI_KEY_TPM_GENERATED					= 2;	// Is the private key outside the TPM generated? BOOL
			public const int SPKCDI_KEY_CONTAINER_ONE_KEY					= 3;	// Is there only the one private key in the container? BOOL
			public const int SPKCDI_KEY_STRONG_PROTECTED					= 4;	// Is the private key protected by strong protection (user prompt)? BOOL
			public const int SPKCDI_KEY_VALID						= 5;	// Is the private key valid? BOOL
		}

		public struct SecurityPlatformKeyAndCertFlags
		{
			public const int SPKCF_STRONG_PRIVATE_KEY_PROTECTION				= 0x01;	// Set strong (prompted) private key protection, if supported?
			public const int SPKCF_FORCE_DELETE_KEY_CONTAINER				= 0x02;	// delete the key container (and the cert) even if there are more key material and/or certs in it (otherwise it will throw an exception to prevent deleting other certs and keys)
			public const int SPKCF_COMPLETE_CERTIFICATE_CHAIN				= 0x04;	// Require a complete certificate chain (up to (including) a trusted certificate) when certificates are imported into the certificate store
			public const int SPKCF_IMPORT_EFS_ONLY						= 0x08;	//Import only cert with EFS purpose specification (obsolete)
		}

		public struct SecurityPlatformRestorationState
		{
			public const int SPRS_UNKNOWN							= 0;
			public const int SPRS_ARCHIVE_NOT_AVAILABLE					= 1;	// Additional info required from another source
			public const int SPRS_ARCHIVE_AVAILABLE						= 2;	// Sufficient information to perform reconstructive function
			public const int SPRS_KEYPAIR_AVAILABLE						= 3;	// Key pair is available for testing.
		}

		/// <summary>
		/// The form passes these IDs to TPM_Mgmt.GetState. Only CHIP, OWNER and PSD are queried
		/// here. The numbering has no entries for 5 or 13.
		/// </summary>
		public struct SecurityPlatformStateId
		{
			public const int SPSI_CHIP							= 1;
			public const int SPSI_OWNER							= 2;
			public const int SPSI_USER							= 3;
			public const int SPSI_RESTORATION						= 4;
			public const int SPSI_CHIPSELFTEST						= 6;

			// proxied states:
			public const int SPSI_EFS							= 7;	// see SPInterface.EfsState
			public const int SPSI_PSD							= 8;
			public const int SPSI_SYSTEM_BACKUP						= 9;	// see SPInterface.SystemBackupState
			public const int SPSI_PWD_RESET							= 10;	// see SPInterface.PwdResetState
			public const int SPSI_RESTORE_REASON						= 11;
			public const int SPSI_ENHANCED_AUTHENTICATION					= 12;	// see SPInterface.EnhAuthState
			public const int SPSI_DEFENSE_MODE						= 14;   //see SPInterface.DefenseModeState
		}

		/// <summary>
		/// The constructor compares GetState(SPSI_OWNER) with SPOS_INITIALIZED, as does
		/// Set_Ini_Menu. Any other value here leads to the Initialization Wizard menu.
		/// </summary>
		public struct SecurityPlatformOwnerState
		{
			public const int SPOS_UNKNOWN							= 0;
			public const int SPOS_NOT_INITIALIZED						= 1;
			public const int SPOS_INITIALIZED						= 2;
			public const int SPOS_INITIALIZED_BUT_CHANGED					= 3;
			public const int SPOS_INITIALIZED_WITH_OTHER_OS					= 4;
			public const int SPOS_INITIALIZATION_INCONSISTENT				= 5;
			public const int SPOS_INITIALIZATION_INTERRUPTED				= 6;
		}

		public struct SecurityPlatformUserState
		{
			public const int SPUS_UNKNOWN							= 0;
			public const int SPUS_NOT_INITIALIZED						= 1;
			public const int SPUS_INITIALIZED						= 2;
			public const int SPUS_INITIALIZED_BUT_CHANGED					= 3;
			public const int SPUS_INITIALIZATION_INCONSISTENT				= 4;
			public const int SPUS_INITIALIZATION_INTERRUPTED				= 5;
		}

		public struct SecurityPlatformChipState
		{
			public const int SPCS_UNKNOWN							= 0;
			public const int SPCS_DISABLED							= 1;
			public const int SPCS_ENABLED							= 2;
			public const int SPCS_DISABLED_TEMP						= 3;
			public const int SPCS_DISABLED_TEMP_AND_DISABLED				= 4;
			public const int SPCS_FAILEDSELFTEST						= 5;
		}

		public struct SecurityPlatformPSDParam
		{
			public const int SPPP_DRIVELETTER			= 1;
			public const int SPPP_DRIVEIMAGENAME		= 2;
			public const int SPPP_DRIVELABEL			= 3;
			public const int SPPP_DRIVESIZE				= 50;
			public const int SPPP_MOUNTSTATE			= 51;
			public const int SPPP_INUSESTATE			= 52;
			public const int SPPP_LOADMETHOD			= 53;
			public const int SPPP_IMAGEVOLUMETYPE		= 54;
		}

		public struct SecurityPlatformPSDLoadMethod
		{
			public const int SPPLM_DEFAULT				= 0;
			public const int SPPLM_AT_LOGON				= 1;
		}

		public struct SecurityPlatformPSDState
		{
			public const int SPPSDS_UNKNOWN				= 0;
			public const int SPPSDS_NOT_INSTALLED			= 1;
			public const int SPPSDS_NOT_CONFIGURED_SYSTEM		= 2;
			public const int SPPSDS_NEEDS_RECONFIGURATION_SYSTEM	= 3;
			public const int SPPSDS_NOT_CONFIGURED_USER		= 4;
			public const int SPPSDS_NEEDS_RECONFIGURATION_USER	= 5;
			public const int SPPSDS_CONFIGURED_USER			= 6;
		}

		public struct SecurityPlatformPSDFileOperationType
		{
			public const int SPPSDFOT_BACKUP				= 0;
			public const int SPPSDFOT_RESTORE				= 1;
			public const int SPPSDFOT_RELOCATE				= 2;
		}
		public struct SecurityPlatformBackupFlags
		{
			public const int SPBK_UNKNOWN			= 0;
			public const int SPBK_SP_USER_DATA	  	= 1;
			public const int SPBK_SP_EMREC_ARCHIVE		= 2;
			public const int SPBK_SP_PSD_BACKUPED	= 4;
		}

		public struct SecurityPlatformBackupRegisterFlags
		{
			public const int SPBRF_OVERWRITE_EXISTING	= 1;
		}

		public struct SecurityPlatformDefenseModeState
		{
			public const int SPDMS_UNKNOWN			= 0;
			public const int SPDMS_NOT_ACTIVE		= 1;
			public const int SPDMS_ACTIVE			= 2;
			public const int SPDMS_ACTIVE_NO_RESET	= 3;
			public const int SPDMS_NOT_SUPPORTED	= 4;
			public const int SPDMS_NOT_DETECTABLE	= 5;
		}
		public struct SecurityPlatformRestoreReasonState
		{
			public const int SPRRS_UNKNOWN							= 0;
			public const int SPRRS_BROKEN_HARDDISK_OR_LOST_DATA						= 1;
			public const int SPRRS_BROKEN_CHIP					= 2;
			public const int SPRRS_NEW_PLATFORM						= 3;
		}
		public struct SecurityPlatformCertListId
		{
			public const int SPCLI_TPMCSP			= 1;	// List of certificates issued by the TPM CSP
			public const int SPCLI_TPMCK_PUBLIC		= 2;	// List of certificates that are in the public part of the TPM Cryptographic Key Container
			public const int SPCLI_TPMCK_ALL	  	= 3;	// List of certificates that are in the public and protected part of the TPM Cryptographic Key Container
			public const int SPCLI_OTHER_PROVIDER		= 4;	// List of certificates issued by some other provider, like the Microsoft RSA SChannel CSP
		}

		/// <summary>
		/// This is the tray icon the form actually shows. Make_Tray replaces it with a new instance
		/// on each call, while the designer-built notifyIcon1 is not shown.
		/// </summary>
		public System.Windows.Forms.NotifyIcon My_notifyIcon;
		private System.Windows.Forms.NotifyIcon notifyIcon1;
		private System.Windows.Forms.ContextMenu Menu1;
		System.Windows.Forms.Label label1;
		System.Windows.Forms.Label label2;
		System.Windows.Forms.Timer timer1;
		/// <summary>
		/// An empty string means no user is logged in. It is filled by a USB, Bluetooth or manual
		/// login and cleared on logout or removal. The menu handlers test its length before they
		/// show the password or pass it to child programs.
		/// </summary>
		public string TPM_USER_PWD = "" ;
		public int PSD_States;
		/// <summary>
		/// Emun_USB_Device increments this once per device found. timer1_Tick and
		/// Check_USB_Device_First reset it to zero.
		/// </summary>
		public int USB_Device_Count;
		/// <summary>
		/// Check_BIOS_Support sets this from GBTPMBIOS, and Real_Backup uses it as the exact size
		/// of the block written to the BIOS.
		/// </summary>
		public int Array_Length;
		/// <summary>
		/// Restore_By_BIOS reads this array character by character to compare it with the user
		/// password.
		/// </summary>
		public char[] PWD_Str_BIOS;
		public MgmtPrvBaseClass TPM_Mgmt;
		/// <summary>
		/// This array runs parallel to USB_Lable: entry i is the serial of the device whose drive
		/// letter is USB_Lable[i]. The serial is also the registry value name looked up by
		/// check_USB_ID and the key used to decode that device's PWD.dat.
		/// </summary>
		public string[] USB_Ser_ID;
		public string[] USB_Lable;
		public bool EFS_Login_flag = false;
		/// <summary>
		/// This is set true at start and on logout or removal, and set false after a successful USB
		/// mount.
		/// </summary>
		public bool Check_Flag;
		/// <summary>
		/// WndProc ignores device-change messages while this is false, so no USB check can start
		/// before the constructor has built the tray and menus.
		/// </summary>
		public bool Ini_Flag;
		public System.Drawing.Icon UICO;
		public System.Drawing.Icon DICO;
		public int Set_Pwd_Count = 0;
		public bool Click_Flag;
		public bool BIOS_Support = true;
		/// <summary>
		/// Only slots 0 and 1 are used. A successful scan stores the matched Bluetooth device name
		/// in slot 0 and its MAC address in slot 1.
		/// </summary>
		public string[] BT_Device_Array = new string[255];
		/// <summary>
		/// A value of 1 means slots 0 and 1 hold a matched device, and 0 means none. Check_BT_Mount
		/// does nothing while it is 0.
		/// </summary>
		public int BT_Device_Array_Index = 0;
		/// <summary>
		/// This is true while the last scan counted the registered Bluetooth device as present.
		/// Check_BT_UnMount only acts once it turns false.
		/// </summary>
		public bool BT_Flag = false;
		public bool BT_Login = false;
		public bool BT_Set_Info = false;
		/// <summary>
		/// This holds the discovery timeout in seconds that is passed to GBFunc_BT. Check_BT
		/// derives it from Scan_BT_Timeout, for example 10000 ms gives 10.
		/// </summary>
		public int BT_Timeout = 5;
		/// <summary>
		/// This is in milliseconds. It is set to the registry Timeout or ReTimeout value multiplied
		/// by 1000, with 10 giving 10000. It also gives the first delay of BT_Timer.
		/// </summary>
		public int Scan_BT_Timeout = 1000;
		public int PSD_Flag = Mount_PSD_Flag.PSD_not_init;
		public bool BT_Thread_Run = false;
		/// <summary>
		/// This counts how many failed scans remain before BT_Flag and the stored device are
		/// cleared. It starts at 3 and is later reloaded from the registry value RTimes, default 2.
		/// </summary>
		public int BT_Check_Flag_Times = 3;
		/// <summary>
		/// This is a 1024-character buffer that GET_File_Exploer reuses for GetWindowText.
		/// </summary>
		public System.Text.StringBuilder sbTitle = new System.Text.StringBuilder(1024);
		/// <summary>
		/// This holds the worker thread running Check_BT. Check_BT_Timer replaces it only after it
		/// has finished, so at most one scan runs at a time.
		/// </summary>
		private System.Threading.Thread newThread1;
		public System.Threading.Timer BT_Timer;
		System.Windows.Forms.Timer timer2;
		public System.Threading.TimerCallback Time_Proc;
		public int Count = 0;
		private System.ComponentModel.IContainer components = null;
		private bool Check_BT_OK_Flag = false;
		public string sWinTitle;
		public string keys;
		/// <summary>
		/// Ini_Flag stays false until the tray and menus exist, so device messages arriving during
		/// setup are ignored. If the TPM cannot be connected or the chip is not enabled, the form
		/// closes. Otherwise the tray icon and menu are chosen in this order: owner not
		/// initialized; Smart TPM disabled in the registry; a registered USB key; a configured
		/// protected drive.
		/// </summary>
		public Form1()
		{
			Ini_Flag = false;
			InitializeComponent();
			Check_BIOS_Support();
			Click_Flag = false;
			Watch_System_File();
			TPM_Mgmt = new MgmtPrvBaseClass();
			try
			{
				System.Threading.Thread.Sleep(1000);
				// Connect must succeed before any GetState call below. A failure is reported as a
				// missing chipset and the constructor returns early.
				TPM_Mgmt.Connect("");
			}
			catch( Exception )
			{
			MessageBox.Show( "Can't find TPM Chipset!" );
			Close();
			return;
			}
			if( TPM_Mgmt.GetState( SecurityPlatformStateId.SPSI_CHIP ) != SecurityPlatformChipState.SPCS_ENABLED)
			{
			MessageBox.Show( "Please check TPM Chipset states!" );
			Close();
			}
			else
			{
			Check_Flag = true;
			// Both icons are loaded by relative file name, so they must be in the process's
			// working directory.
			UICO = new System.Drawing.Icon( "TPM_icon.ico" );
			DICO =  new System.Drawing.Icon( "DTPM_icon.ico" );

			if( TPM_Mgmt.GetState( SecurityPlatformStateId.SPSI_OWNER ) != SecurityPlatformOwnerState.SPOS_INITIALIZED )
			{
				// The TPM owner is not initialized, so the per-user settings key is deleted and
				// the tray offers only the wizard menu.
				Check_Key_And_Remove();
				// Make_Tray itself installs menu 0, so the Make_Tray_Menu call after it decides
				// which menu is actually shown.
				Make_Tray( 1 );
				Make_Tray_Menu( 0 );
			}
			else
			{
				if(Get_UTPM_Enabled() == 1)
				{
				Make_Tray( 1 );
				// UTPMOK holds the value count written by Save_USB_Key_Count, and a missing value
				// reads as -1. A result above 1 is taken as keys having been registered.
				if( check_USB_ID( "UTPMOK" ) > 1 )
				{	
				Make_Tray_Menu( 2 );
				// This is the first USB pass. It mounts from every registered key present, and
				// unmounts if none is present. PSD_Flag is not changed here, so the first timer1
				// tick still takes the PSD_not_init branch.
				Check_USB_Device_First();
				Time_Proc = new System.Threading.TimerCallback(Check_BT_Timer);
				BT_Timer = new System.Threading.Timer(Time_Proc);
				// A period of 0 makes the threading timer fire once after Scan_BT_Timeout, which
				// is 1000 ms at this point. Check_BT_Timer re-arms it each time it fires.
				BT_Timer.Change(Scan_BT_Timeout, 0);
				// The power events let a suspend stop timer2 and a resume restart it.
				Reg_Event();
				timer2.Enabled = true;
				}
				else
				{
				// With no keys registered but a configured protected drive, the tray offers setup
				// and tells the user to configure devices.
				if( TPM_Mgmt.GetState( SecurityPlatformStateId.SPSI_PSD ) == SecurityPlatformPSDState.SPPSDS_CONFIGURED_USER )
				{
					Make_Tray_Menu( 3 );
					Show_ICON_Tip( "Please Click \"Configure Smart TPM devices...\" to Set UP Smart TPM!" );
				}
				else
				{
					Make_Tray_Menu( 0 );
				}
				}
				}
				else
				{
				Make_Tray( 2 );
				Show_ICON_Tip( "Smart TPM disabled!" );
				Make_Tray_Menu( 1 );
				}
			// From here on WndProc passes device-change messages to timer1.
			Ini_Flag = true;
			this.Visible = false;
			}
			}
		}

		/// <summary>
		/// This builds the settings key if needed and then runs a full Bluetooth and USB check, but
		/// only when the TPM owner is initialized. Otherwise it falls back to the wizard menu.
		/// </summary>
		private void Set_Ini_Menu()
		{
			int TPM_State = TPM_Mgmt.GetState( SecurityPlatformStateId.SPSI_OWNER );
			if( TPM_State == SecurityPlatformOwnerState.SPOS_INITIALIZED)
			{
			RegistryKey KEY1 = Microsoft.Win32.Registry.CurrentUser.CreateSubKey("Software\\Norrano\\Utpm",RegistryKeyPermissionCheck.ReadWriteSubTree);			
			Ini_PSD_Check();
			}
			else
			{
			Make_Tray_Menu( 0 );
			}
		}

		/// <summary>
		/// The order matters. Check_BT2 refreshes BT_Flag and BT_Device_Array before
		/// Check_BT_Device and Check_USB_Device read them to decide on a mount.
		/// </summary>
		private void Ini_PSD_Check()
		{
			Check_BT2();
			Check_BT_Device();
			Check_USB_Device();
		}

		private void Check_Key_And_Remove()
		{
			// The key is closed before DeleteSubKey. DeleteSubKey removes the key only when it has
			// no subkeys and throws otherwise, and does nothing here when the key is absent.
			RegistryKey KEY1 = Microsoft.Win32.Registry.CurrentUser.OpenSubKey("Software\\Norrano\\Utpm",RegistryKeyPermissionCheck.ReadWriteSubTree );
			if( KEY1 != null)
			{
				KEY1.Close();
				Microsoft.Win32.Registry.CurrentUser.DeleteSubKey("Software\\Norrano\\Utpm");
			}
		}

		/// <summary>
		/// This asks the BIOS helper for the size of its data block by passing a null buffer with
		/// mode 2. A size of 0, or any exception, turns off the BIOS restore and backup steps in
		/// Emum_USB_And_Mount.
		/// </summary>
		unsafe public void Check_BIOS_Support()
		{
			//Check BIOS support or not
		try{
			Array_Length = 0;
			Array_Length = Program.GBTPMBIOS( null , 2 );
			if ( Array_Length == 0)
			{
			BIOS_Support = false;
			}
		}
		catch
		{
			BIOS_Support = false;
		}

		}

		/// <summary>
		/// The balloon is requested for 30000 ms under the fixed title "Smart TPM". The Up key is
		/// then sent to whatever window has focus.
		/// </summary>
		public void Show_ICON_Tip( string ICON_String  )
		{
			My_notifyIcon.BalloonTipTitle = "Smart TPM";
			My_notifyIcon.BalloonTipText = ICON_String;
			My_notifyIcon.BalloonTipIcon = ToolTipIcon.Info;
			My_notifyIcon.ShowBalloonTip( 30000 );
			System.Windows.Forms.SendKeys.SendWait("{UP}"); 
		}

		/// <summary>
		/// This is wired to the Shown event in InitializeComponent, so the form hides itself as
		/// soon as it is shown.
		/// </summary>
		private void Form1_Click(object sender, System.EventArgs e)
		{
			this.Visible = false;
		}

		/// <summary>
		/// This writes 1 or 0 to TPMEnable, which Get_UTPM_Enabled reads on the next start.
		/// </summary>
		private void Set_UTPM_Enabled( int Set_value)
		{
			RegistryKey KEY1 = Microsoft.Win32.Registry.CurrentUser.CreateSubKey("Software\\Norrano\\Utpm",RegistryKeyPermissionCheck.ReadWriteSubTree);
			KEY1.SetValue( "TPMEnable",Set_value );
			KEY1.Close();
		}

		/// <summary>
		/// On first use this writes TPMEnable = 1, so Smart TPM defaults to enabled. The int cast
		/// requires the stored value to be a DWORD, which both writers produce.
		/// </summary>
		private int Get_UTPM_Enabled()
		{
			int Get_Key;
			RegistryKey KEY1 = Microsoft.Win32.Registry.CurrentUser.CreateSubKey("Software\\Norrano\\Utpm",RegistryKeyPermissionCheck.ReadWriteSubTree);
			if( KEY1.GetValue( "TPMEnable") == null )
			{
				KEY1.SetValue( "TPMEnable", 1);
				Get_Key = 1;
			}
			else
			{
				Get_Key = (int)KEY1.GetValue( "TPMEnable" );
			}


			KEY1.Close();
			return Get_Key;
		}


		/// <summary>
		/// A Sel of 1 selects the enabled icon, and any other value selects the disabled icon. The
		/// double-click and balloon handlers are attached to each new NotifyIcon.
		/// </summary>
		private void Make_Tray( int Sel )
		{
			My_notifyIcon = new NotifyIcon();
			My_notifyIcon.ContextMenu = Menu1;
			if( Sel == 1)
			{
			My_notifyIcon.Icon = UICO;
			}
			else
			{
			My_notifyIcon.Icon = DICO;
			}
			My_notifyIcon.Text = "Smart TPM";
			My_notifyIcon.Visible = true;
			My_notifyIcon.MouseDoubleClick += new System.Windows.Forms.MouseEventHandler(notifyIcon1_MouseDoubleClick);
			My_notifyIcon.BalloonTipClicked+= new EventHandler(Balloon_Click);
			Make_Tray_Menu( 0 );
		}

		/// <summary>
		/// The items are cleared first so repeated calls do not stack entries. Case 0 is the
		/// uninitialized menu with the wizard, case 4 follows a mount, and case 5 follows a manual
		/// login and offers logout. Every other value, including 1, 2 and 3, gets the default menu
		/// with Manual Login.
		/// </summary>
		private void Make_Tray_Menu( int sel )
		{
			Menu1.MenuItems.Clear();
			switch (sel)
			{
				case 0:
					Menu1.MenuItems.Add( new MenuItem("About...", new EventHandler(AboClick)) );
					Menu1.MenuItems.Add( new MenuItem("Initialization Wizard...", new EventHandler(WizardClick)) );
					Menu1.MenuItems.Add( new MenuItem("Live Update...", new EventHandler(LUClick)) );
					Menu1.MenuItems.Add( new MenuItem("Exit", new EventHandler(ExitClick)) );
					break;

				case 4:
					Menu1.MenuItems.Add( new MenuItem("About...", new EventHandler(AboClick)) );
					Menu1.MenuItems.Add( new MenuItem("Configure Smart TPM Devices...", new EventHandler(ConfClick)) );
					Menu1.MenuItems.Add( new MenuItem("Live Update...", new EventHandler(LUClick)) );
					Menu1.MenuItems.Add( new MenuItem("View User Password", new EventHandler(View_PWD_Click)) );
					Menu1.MenuItems.Add( new MenuItem("Encript/Decript File to Cloud", new EventHandler(Open_Cloud_TPM)) );
					Menu1.MenuItems.Add( new MenuItem("Exit", new EventHandler(ExitClick)) );
					break;
				case 5:
					Menu1.MenuItems.Add( new MenuItem("About...", new EventHandler(AboClick)) );
					Menu1.MenuItems.Add( new MenuItem("Manual Logout...", new EventHandler(LogoutClick)) );
					Menu1.MenuItems.Add( new MenuItem("Configure Smart TPM Devices...", new EventHandler(ConfClick)) );
					Menu1.MenuItems.Add( new MenuItem("Live Update...", new EventHandler(LUClick)) );
					Menu1.MenuItems.Add( new MenuItem("View User Password", new EventHandler(View_PWD_Click)) );
					Menu1.MenuItems.Add( new MenuItem("Encript/Decript File to Cloud", new EventHandler(Open_Cloud_TPM)) );
					Menu1.MenuItems.Add( new MenuItem("Exit", new EventHandler(ExitClick)) );
					break;

				default:
					Menu1.MenuItems.Add( new MenuItem("About...", new EventHandler(AboClick)) );
					Menu1.MenuItems.Add( new MenuItem("Manual Login...", new EventHandler(LoginClick)) );
					Menu1.MenuItems.Add( new MenuItem("Configure Smart TPM Devices...", new EventHandler(ConfClick)) );
					Menu1.MenuItems.Add( new MenuItem("Live Update...", new EventHandler(LUClick)) );
					Menu1.MenuItems.Add( new MenuItem("View User Password", new EventHandler(View_PWD_Click)) );
					Menu1.MenuItems.Add( new MenuItem("Encript/Decript File to Cloud", new EventHandler(Open_Cloud_TPM)) );
					Menu1.MenuItems.Add( new MenuItem("Exit", new EventHandler(ExitClick)) );
					break;
			}

		}

		protected override void WndProc(ref Message m)
		{
		if( Ini_Flag == true)
		{
		// 0x219 is the Win32 WM_DEVICECHANGE message, and 0x8000 in WParam is device arrival. Both
		// arrival and removal only start timer1, so the check runs on the next tick, 1000 ms
		// later, on the UI thread. Messages arriving within that second end up in one tick,
		// because timer1_Tick disables the timer first.
		if (m.Msg == 0x219)
		{
			switch( (int)m.WParam )
			{		
				case 0x8000:
					timer1.Enabled = true;
					break;
				case 0x8004: //Remove Device
					timer1.Enabled = true;
					break;
			}
		}
		}
		base.WndProc(ref m);

		}

		/// <summary>
		/// If registered keys exist but none of the enumerated devices has the value 1 in the
		/// registry, the drive is unmounted and the personal certificates are removed.
		/// </summary>
		private void USB_Change_Off()
		{
			bool Check_USB;
			Check_USB = false;
			if( check_USB_ID( "UTPMOK" ) > 1)
			{	
				Emun_USB_Device();
				for (int i = 0; i < USB_Ser_ID.Length; i++)
				{
					if( check_USB_ID( USB_Ser_ID[i] ) == 1)
					{
						Check_USB = true;
						break;
					}
				}
				if( !Check_USB)
				{
					UnMut_PSD();
					Remove_Key();
				}
			}
		}

		/// <summary>
		/// For each enumerated device registered with value 1, this looks for the two key files at
		/// the device's drive root, restores the user and mounts with the decoded password.
		/// TPM_USER_PWD is not updated here.
		/// </summary>
		private void USB_Change_On()
		{
			string Src_File,PWD_Path;
			if( check_USB_ID( "UTPMOK" ) > 1) 
			{	
				Emun_USB_Device();
				for (int i = 0; i < USB_Ser_ID.Length; i++)
				{
					if( check_USB_ID( USB_Ser_ID[i] ) == 1)
					{
						// USB_Lable[i] is one drive letter, so with a machine HOST and user U the
						// path becomes, for example, "E:\HOST_U_Utpmbackup.xml".
						Src_File = USB_Lable[i] + ":\\" + Get_File_Name("Utpmbackup.xml" );
						PWD_Path = USB_Lable[i] + ":\\" + Get_File_Name("PWD.dat" );
						if(File.Exists( Src_File ) && File.Exists( PWD_Path ))
						{
							if (Restore_information( Src_File ) != 0)
							{
							string PSD_Pwd;
							PSD_Pwd = "/";
							PSD_Pwd += Get_PWD( PWD_Path , i );
							Mount_PSD( PSD_Pwd );
							}
						}
					}
				}
			}
		}	

		/// <summary>
		/// This does the same as USB_Change_On and also keeps the decoded password in TPM_USER_PWD.
		/// It then unmounts if no registered device was found.
		/// </summary>
		private void Check_USB_Device_First()
		{
			USB_Device_Count = 0;
			bool Check_USB;
			Check_USB = false;
			if( check_USB_ID( "UTPMOK" ) > 1)
			{	
				Emun_USB_Device();
				for (int i = 0; i < USB_Ser_ID.Length; i++)
				{
					if( check_USB_ID( USB_Ser_ID[i] ) == 1)
					{
						Check_USB = true;
						string Src_File,PWD_Path;
						Src_File = USB_Lable[i] + ":\\" + Get_File_Name("Utpmbackup.xml" );
						PWD_Path = USB_Lable[i] + ":\\" + Get_File_Name("PWD.dat" );
						if(File.Exists( Src_File ) && File.Exists( PWD_Path ))
						{
							if (Restore_information( Src_File ) != 0)
							{
							string PSD_Pwd;
							PSD_Pwd = "/";
							// The chained assignment stores the decoded password in TPM_USER_PWD
							// and appends it after the "/".
							PSD_Pwd += TPM_USER_PWD = Get_PWD( PWD_Path , i ); 
							Mount_PSD( PSD_Pwd );
							}
						}
					}
				}
				if( !Check_USB)
				{
					UnMut_PSD();
					Remove_Key();
				}
			}
		}

		/// <summary>
		/// This is called on every timer2 tick. It stores the path of run.exe in the working
		/// directory under the machine RunOnce key. It writes only when the value is missing or
		/// differs, so an unchanged value is not rewritten.
		/// </summary>
		private void Set_Run()
		{
			string Y_Str;
			try
			{
			RegistryKey KEY1 = Microsoft.Win32.Registry.LocalMachine.OpenSubKey("SOFTWARE\\Microsoft\\Windows\\CurrentVersion\\RunOnce", RegistryKeyPermissionCheck.ReadWriteSubTree );
			Y_Str = System.IO.Directory.GetCurrentDirectory();
			Y_Str += "\\run.exe";
			if( KEY1.GetValue( "UTPMOK" )!= null )
			{
			if( KEY1.GetValue( "UTPMOK" ).ToString() != Y_Str)
			{
				KEY1.SetValue( "UTPMOK", Y_Str );
			}
			}
			else
			{
				KEY1.SetValue( "UTPMOK", Y_Str );
			}
			KEY1.Close();
			}
			catch( System.Security.SecurityException )
			{
			// Writing the machine's RunOnce key needs administrator rights; without them Utray goes on.
			}
		}

		/// <summary>
		/// Every certificate in the current user's personal store is removed, not only those added
		/// by this program. Callers run this after unmounting, on logout or when the key
		/// disappears.
		/// </summary>
		private void Remove_Key()
		{
			X509Store store = new X509Store("My", StoreLocation.CurrentUser);
			store.Open(OpenFlags.ReadWrite);
			X509Certificate2 Ultrakey = new X509Certificate2();
			X509Certificate2Collection certs = store.Certificates;
			int i;
			for (i = 0 ; i < certs.Count; i++)
			{
				Ultrakey = certs[i];
				store.Remove(Ultrakey);
			}

		}

		/// <summary>
		/// Windows showing the drive are closed first. Then the drive is force-unmounted if
		/// Get_Dev_ID returned an ID. The disabled icon and menu 1 are set even when no drive ID
		/// was found. Exceptions are shown to the user instead of propagating.
		/// </summary>
		private void UnMut_PSD()
		{
			try
			{
				GET_File_Exploer();
				string Driver_ID = Get_Dev_ID();
				if( Driver_ID != "" )
				{
					TPM_Mgmt.UnmountDrive( Driver_ID, SecurityPlatformPSDUnmountFlags.SPPUF_FORCE);
				}
			My_notifyIcon.Icon = DICO;
			Make_Tray_Menu( 1 );
			}
			catch( Exception excep )
			{
				MessageBox.Show( excep.Message );
			}
		}

		/// <summary>
		/// This starts EFSAp.exe with the password as its argument. EFS_Login_flag is cleared only
		/// if that start succeeds. Sample.txt in the working directory is then recreated with the
		/// text "0" and encrypted with EFS, whether or not the start succeeded.
		/// </summary>
		private void Login_EFS( string EFS_PWD_Str)
		{
					Process myProcess = new Process();
					myProcess.StartInfo.FileName = "EFSAp.exe";
					myProcess.StartInfo.Arguments = EFS_PWD_Str;
					myProcess.StartInfo.UseShellExecute = false;
					try
					{
					myProcess.Start();
					EFS_Login_flag = false;
					}
					catch 
					{
					MessageBox.Show( "Open EFSAp.exe fail!" );
					}

				if( File.Exists("Sample.txt"))
				{
					File.Delete( "Sample.txt");
				}
				StreamWriter swr = File.CreateText( "Sample.txt");
				swr.Write(0);
				swr.Close();
				File.Encrypt( "Sample.txt");
		}

		/// <summary>
		/// This concatenates every element of every array in GetDriveList(0) into one string. With
		/// one drive reported as a one-element array, the result is that element. An empty list
		/// gives "", which UnMut_PSD treats as nothing to unmount.
		/// </summary>
		private string Get_Dev_ID()
		{
			int Sel_Driver = 0;
			object Dev;
			object Dev_List;
			object Dev_ID;
			IMPCollection ilist;
			IEnumerator ienum;
			IMPArray arr1;
			string XML_String;
			int Array_Len = 0,i=0;
			string PWD_Str="" ;

			{
			Sel_Driver = 6;
			Dev = TPM_Mgmt.GetInterface(Sel_Driver);
			Dev_List = TPM_Mgmt.GetDriveList( 0 );
			ilist = (IMPCollection)Dev_List;
			ienum = ilist.GetEnumerator();

	    		while (ienum.MoveNext())
	    		{
				Dev_ID = ienum.Current;
				arr1 = (IMPArray)Dev_ID;
				Array_Len = arr1.GetLength();
				for (i = 0; i < Array_Len; i ++)
				{
					XML_String = (string)arr1.GetElement(i);
					PWD_Str += XML_String;
	    			}
				}

			}
			return PWD_Str;
		}

		/// <summary>
		/// This shows the About dialog modally, so the tray's UI thread waits until it is closed.
		/// </summary>
		private void AboClick(object sender, System.EventArgs args)
		{
			About About_Dlg = new About();
			About_Dlg.ShowDialog();

		}

		private void Set_BT_Timeout( object sender, System.EventArgs args  )
		{
			Process myProcess = new Process();
			myProcess.StartInfo.FileName = "SetTimeout.exe";
			myProcess.StartInfo.Arguments = "";
			myProcess.StartInfo.UseShellExecute = false;
			try
			{
				myProcess.Start();
			}
			catch 
			{
				MessageBox.Show( "Open SetTimeout.exe fail!" );
			}
		}

		/// <summary>
		/// This starts UltraTPM.exe in its "/BT" mode. A launch failure is reported in a message
		/// box.
		/// </summary>
		private void Create_BT( object sender, System.EventArgs args  )
		{
			Process myProcess = new Process();
			myProcess.StartInfo.FileName = "UltraTPM.exe";
			myProcess.StartInfo.Arguments = "/BT";
			myProcess.StartInfo.UseShellExecute = false;
			try
			{
				myProcess.Start();
			}
			catch 
			{
				MessageBox.Show( "Open UltraTPM.exe fail!" );
			}
		}

		/// <summary>
		/// The known user password, if any, is passed as the command line. UseShellExecute is true
		/// here, unlike the other launchers, so the shell resolves the file name.
		/// </summary>
		private void WizardClick(object sender, System.EventArgs args)
		{
			Process myProcess = new Process();
			myProcess.StartInfo.FileName = "IniTPM.exe";
			if( TPM_USER_PWD.Length == 0)
			{
			myProcess.StartInfo.Arguments = "";
			}
			else
			{
			myProcess.StartInfo.Arguments = TPM_USER_PWD;
			}
			myProcess.StartInfo.UseShellExecute = true;
			try
			{
				myProcess.Start();
			}
			catch 
			{
				MessageBox.Show( "Open UltraTPM.exe fail!" );
			}
		}

		private void ConfClick(object sender, System.EventArgs args)
		{
			Run_Config_TPM();
		}

		/// <summary>
		/// This starts ConfigTPM.exe with the user password as its argument when one is known. It
		/// is called from the menu and from Save_BT_Device.
		/// </summary>
		private void Run_Config_TPM()
		{
			Process myProcess = new Process();
			myProcess.StartInfo.FileName = "ConfigTPM.exe";
			if( TPM_USER_PWD.Length == 0)
			{
			myProcess.StartInfo.Arguments = "";
			}
			else
			{
			myProcess.StartInfo.Arguments = TPM_USER_PWD;
			}
			myProcess.StartInfo.UseShellExecute = false;
			try
			{
				myProcess.Start();
			}
			catch 
			{
				MessageBox.Show( "Open UltraTPM.exe fail!" );
			}
		}


		/// <summary>
		/// This starts UltraTPM.exe with "/B". It runs after a key file fails to load and after a
		/// USB key fails while BIOS restore is on.
		/// </summary>
		private void BIOS_BACK()
		{
			Process myProcess = new Process();
			myProcess.StartInfo.FileName = "UltraTPM.exe";
			myProcess.StartInfo.Arguments = "/B";
			myProcess.StartInfo.UseShellExecute = false;
			try
			{
				myProcess.Start();
			}
			catch 
			{
				MessageBox.Show( "Open UltraTPM.exe fail!" );
			}
		}


		/// <summary>
		/// Enabling starts timer1 so that a USB check runs on the next tick without waiting for a
		/// device message.
		/// </summary>
		private void EnableClick(object sender, System.EventArgs args)
		{
			Set_UTPM_Enabled( 1);
			My_notifyIcon.Icon = UICO;
			Show_ICON_Tip( "Smart TPM enabled!" );
			Make_Tray_Menu( 2 );
			timer1.Enabled = true;
		}

		/// <summary>
		/// Disabling stores 0 and stops timer1, so any USB check still pending does not run.
		/// </summary>
		private void DisableClick(object sender, System.EventArgs args)
		{
			Set_UTPM_Enabled( 0);
			My_notifyIcon.Icon = DICO;
			Show_ICON_Tip( "Smart TPM disabled!" );
			Make_Tray_Menu( 1 );
			timer1.Enabled = false;
		}

		/// <summary>
		/// The drive is unmounted before the certificates are removed. Setting PSD_not_Mount_By_USB
		/// makes the next Check_USB_Device try a USB mount again.
		/// </summary>
		private void LogoutClick(object sender, System.EventArgs args)
		{
			Show_ICON_Tip( "Logout Smart TPM! Smart TPM will disable the TPM function!" );
			UnMut_PSD();
			Remove_Key();
			Check_Flag = true;
			TPM_USER_PWD = "";
			EFS_Login_flag = false;
			Set_Expoler( 2 );
			PSD_Flag = Mount_PSD_Flag.PSD_not_Mount_By_USB;
		}

		private void LoginClick(object sender, System.EventArgs args)
		{
			Menual_login_TPM();
		}

		/// <summary>
		/// Nothing happens unless the PWDlogin.xml backup exists in the working directory. The PWD
		/// dialog returns its entry through Program.TPM_User_PWD_Str, which is cleared first so an
		/// earlier entry cannot be reused. The password is verified with the TPM before the restore
		/// and mount.
		/// </summary>
		private void Menual_login_TPM()
		{
			PWD get_pwd;
			string Src_File = System.IO.Directory.GetCurrentDirectory( )+ "\\";
			string TPM_Pwd;
			Src_File += Get_File_Name("PWDlogin.xml" );
			if (File.Exists( Src_File ))
			{
				Program.TPM_User_PWD_Str = "" ;
				get_pwd = new PWD();
				get_pwd.ShowDialog();
				TPM_Pwd = Program.TPM_User_PWD_Str;
				
				if( Check_USER_Password( TPM_Pwd ) )
				{
					if ( Restore_information( Src_File ) != 0 )
					{
					Mount_PSD( "/" + TPM_Pwd );
					TPM_USER_PWD = TPM_Pwd;
					// PSD_Mount_BY_Login makes the next USB check only switch the flag to BY_USB
					// if a registered key is present, instead of mounting a second time.
					PSD_Flag = Mount_PSD_Flag.PSD_Mount_BY_Login;
					if( !timer2.Enabled)
					{
					timer2.Enabled = true;
					}
					Show_ICON_Tip( "Login Smart TPM success! Smart TPM will enable the TPM function!" );
					Make_Tray_Menu( 5 );
					}
				}
				else
				{
				if(TPM_Pwd == null || TPM_Pwd.Length == 0 )
				{
				MessageBox.Show("Please enter your user password!");
				}
				else{
				MessageBox.Show("Login fail,Please try again!");
				}
				}
			}
		}

		/// <summary>
		/// The password is required because it is passed to EncFile.exe as its argument.
		/// Check_Enc_Run ends any running EncFile first.
		/// </summary>
		private void Open_Cloud_TPM( object sender, System.EventArgs args)
		{

			if( TPM_USER_PWD.Length == 0)
			{
			MessageBox.Show( "Please insert your USB key!","Smart TPM" );
			}
			else
			{

			if( Check_Enc_Run() )
			{
			Process myProcess = new Process();
			myProcess.StartInfo.FileName = "EncFile.exe";
			myProcess.StartInfo.Arguments = TPM_USER_PWD;
			myProcess.StartInfo.UseShellExecute = false;
			myProcess.Start();
			}
			}

		}

		/// <summary>
		/// This returns true when no EncFile process exists, or after killing the first instance
		/// found. It returns false if that kill throws. The loop returns on its first instance.
		/// </summary>
		private bool Check_Enc_Run()
		{
			Process[] myProcesses;
			string szProcessName = "EncFile";
			myProcesses = System.Diagnostics.Process.GetProcessesByName(szProcessName);
			if( myProcesses.Length != 0)
			{
			foreach( Process instance in myProcesses)
			{
			try{
			instance.Kill();
			return true;
			}
			catch(Exception classex){			
			MessageBox.Show( classex.Message );
			return false;
			}
			
			}
			}
			return true;
		

		}
		
		/// <summary>
		/// The password is shown in plain text inside quotes. For example, the password abc gives:
		/// Your TPM user password is:"abc".
		/// </summary>
		private void View_PWD_Click(object sender, System.EventArgs args)
		{

			if(TPM_USER_PWD.Length == 0)
			{
			MessageBox.Show("Please insert your USB key!","Smart TPM");
			}
			else
			{
			string UserPWD_Mess;
			UserPWD_Mess = "Your TPM user password is:\"";
			UserPWD_Mess += TPM_USER_PWD;
			UserPWD_Mess += "\"";
			MessageBox.Show(UserPWD_Mess,"Smart TPM");
			}


		}

		/// <summary>
		/// This starts Updexe.exe with "/utpm". It has no try block, unlike most other launchers.
		/// </summary>
		private void LUClick(object sender, System.EventArgs args)
		{
			Process myProcess = new Process();
			myProcess.StartInfo.FileName = "Updexe.exe";
			myProcess.StartInfo.Arguments = "/utpm";
			myProcess.StartInfo.UseShellExecute = false;
			myProcess.Start();
		}

		/// <summary>
		/// This returns 1 when the user was restored and 0 otherwise, with a message shown in every
		/// failing case. A file that cannot be read or parsed also starts UltraTPM.exe /B. Callers
		/// mount only on 1.
		/// </summary>
		private int Restore_information( string File_Path ) 
		{
			XmlDocument xmlDoc = new XmlDocument();
			int Return_Type = 0;
			try
			{
			xmlDoc.Load( new StringReader( File.ReadAllText( File_Path ) ) );
			}
			catch( Exception)
			{
			MessageBox.Show( "Please select correct user key file!" );
			BIOS_BACK();
			return 0;
			}
			// Either path being present lets the code continue. If the expected elements or
			// attributes are missing, Item returns null, the dereference throws, and the catch
			// below turns that into 0.
			if( xmlDoc.SelectNodes("IFXBackupRestoreData/MachineSID/UserSID").Count != 0 || 
			xmlDoc.SelectNodes("IFXBackupRestoreData/MachineSID").Count != 0)
			{
				try 
				{
				string User_SID,Machine_SID;
				// Item(1) takes the second UserSID element under MachineSID and reads its first
				// attribute. The machine SID is the second attribute of the first MachineSID
				// element.
				User_SID = xmlDoc.SelectNodes("IFXBackupRestoreData/MachineSID/UserSID").Item(1).Attributes.Item(0).Value;
				Machine_SID = xmlDoc.SelectNodes("IFXBackupRestoreData/MachineSID").Item(0).Attributes.Item(1).Value;
				TPM_Mgmt.RestoreUser( File_Path,Machine_SID,User_SID,0 );
				Return_Type = 1;
				}
				catch( Exception)
				{
				MessageBox.Show( "Please select correct user key file!" );
				return 0;
				}

			}
			else
			{
			MessageBox.Show( "Please select correct user key file!" );
			Return_Type = 0;
			}
			return Return_Type;
		}

		/// <summary>
		/// The argument is "/" followed by the password, so the password abc gives "/abc". The
		/// process is started without waiting, so the enabled icon and menu 4 are set whatever
		/// tPSDLL.exe later does.
		/// </summary>
		private void Mount_PSD(string PWD )
		{
			Process myProcess = new Process();
			myProcess.StartInfo.FileName = "tPSDLL.exe";
			myProcess.StartInfo.Arguments = PWD;
			myProcess.StartInfo.UseShellExecute = false;
			myProcess.Start( );
			My_notifyIcon.Icon = UICO;
			Make_Tray_Menu( 4 );
		}

		private void Balloon_Click(object sender,System.EventArgs e)
		{
		}

		private void notifyIcon1_MouseDoubleClick(object sender, System.Windows.Forms.MouseEventArgs e)
		{
		}

		private void Menu1_Popup(object sender, System.EventArgs e)
		{
		
		
		}

		/// <summary>
		/// The tray icon is cleared before the application message loop ends.
		/// </summary>
		private void ExitClick(object sender, System.EventArgs args)
		{
			My_notifyIcon.Icon = null;
			System.Windows.Forms.Application.Exit();
		}

		/// <summary>
		/// The whole key file is read and decoded with the serial of device Item as the key, so
		/// USB_Ser_ID must come from the same Emun_USB_Device call that produced Item. A failed
		/// password check only shows a message; the decoded string is still returned. A read error
		/// returns "".
		/// </summary>
		private string Get_PWD( string PWD_Filename, int Item  )
		{
			Byte[] PWD_Array;
			string PWD_Return = "";
			try
			{
			using FileStream PWD_Read = new FileStream(PWD_Filename, FileMode.Open, FileAccess.Read );
			BinaryReader BR_Read = new BinaryReader( PWD_Read );
			PWD_Array = new Byte[ PWD_Read.Length ];
			for ( int i = 0; i < PWD_Read.Length; i++	)
			{
				PWD_Array[i] = BR_Read.ReadByte( );
			}
			PWD_Return = decode( USB_Ser_ID[Item] , (int)PWD_Read.Length,ref PWD_Array );
			BR_Read.Close( );
			PWD_Read.Close( );
			bool check;
			check =  Check_USER_Password(PWD_Return);
			if ( !check )
			{
			MessageBox.Show( "Please insert correct USB Key" );
			}
			}
			catch( Exception ex)
			{
			MessageBox.Show( ex.Message );
			}
			return PWD_Return;
		}

		/// <summary>
		/// Deleting UTPMOK makes check_USB_ID("UTPMOK") return -1. All the "&gt; 1" gates then skip
		/// USB and Bluetooth handling until Save_USB_Key_Count writes it again. Its -1 default
		/// means a missing value is left alone.
		/// </summary>
		private void Remove_USBTPM_Key()
		{
			object m;
			RegistryKey KEY2 = Microsoft.Win32.Registry.CurrentUser.OpenSubKey("Software\\Norrano\\Utpm",RegistryKeyPermissionCheck.ReadWriteSubTree);
			m = KEY2.GetValue( "UTPMOK",-1 );
			if ((int)m != -1)
			{
			KEY2.DeleteValue( "UTPMOK" );
			}
			KEY2.Close();

		}

		/// <summary>
		/// This tries each enumerated device whose registry value exists. A device marked 0 by
		/// Set_Bad_USB is still tried, because only -1 is skipped. It returns 1 on the first
		/// successful mount. On a failure it marks the device bad and moves on to the next one, and
		/// it returns 0 if none mounted.
		/// </summary>
		private int Emum_USB_And_Mount()
		{
			Emun_USB_Device();
			for (int i = 0; i < USB_Ser_ID.Length; i++)
			{
				if( check_USB_ID( USB_Ser_ID[i] ) == -1)
				{
					continue;
				}
				// After a manual login a present registered key only takes over ownership of the
				// mount. The drive is already mounted, so it is not mounted again.
				if( PSD_Flag == Mount_PSD_Flag.PSD_Mount_BY_Login )
				{
					PSD_Flag = Mount_PSD_Flag.PSD_Mount_BY_USB;
					return 1;
				}
				string Src_File,PWD_Path;
				Src_File = USB_Lable[i] + ":\\" + Get_File_Name("Utpmbackup.xml" );
				PWD_Path = USB_Lable[i] + ":\\" + Get_File_Name("PWD.dat" );
				if(File.Exists( Src_File ) && File.Exists( PWD_Path ))
				{
					if (Restore_information( Src_File ) != 0)
					{
					string PSD_Pwd;

					PSD_Pwd = "/";
					// The decoded password is kept even if Get_PWD's check failed; that check only
					// shows a message.
					TPM_USER_PWD = Get_PWD( PWD_Path , i );
					PSD_Pwd += TPM_USER_PWD; 
					Mount_PSD( PSD_Pwd );
					Show_ICON_Tip( "Check USB Key success! Smart TPM will enable the TPM function!" );
					Check_Flag = false;
					EFS_Login_flag = true;
					Set_Expoler( 1 );
					// With BIOS support and the R_BIOS setting at 1, the BIOS copy of the password
					// is compared with the decoded one. On a mismatch the password and backup XML
					// are written to the BIOS again.
					if( BIOS_Support && check_USB_ID("R_BIOS") == 1)
					{
						if ( Restore_By_BIOS(TPM_USER_PWD,Src_File) == -1)
						{
						Show_ICON_Tip("Check backup data fail!restore TPM information into BIOS!");
						Real_Backup(TPM_USER_PWD,Src_File);
						}
					}
					PSD_Flag = Mount_PSD_Flag.PSD_Mount_BY_USB;
					return 1;
					}
					// The restore failed. With BIOS restore on, the device is also sent to
					// UltraTPM.exe /B and the UTPMOK count is deleted, which stops further
					// automatic checks.
					if( BIOS_Support && check_USB_ID("R_BIOS") == 1)
					{
						MessageBox.Show( "USB Key Fail! Please restore your USB Key!" );
						Set_Bad_USB(USB_Ser_ID[i]);
						BIOS_BACK();
						Remove_USBTPM_Key();
						Set_Expoler( 2 );
						PSD_Flag = Mount_PSD_Flag.PSD_not_init;
					}
					else
					{
						MessageBox.Show( "USB Key Fail! Please check your USB Key!" );
						Set_Bad_USB(USB_Ser_ID[i]);
						PSD_Flag = Mount_PSD_Flag.PSD_not_init;
					}
				}
				else
				{
					if( BIOS_Support && check_USB_ID("R_BIOS") == 1)
					{
						MessageBox.Show( "USB Key Fail! Please restore your USB Key!" );
						Set_Bad_USB(USB_Ser_ID[i]);
						BIOS_BACK();
						Remove_USBTPM_Key();
						Set_Expoler( 2 );
						PSD_Flag = Mount_PSD_Flag.PSD_not_init;
					}
					else
					{
						MessageBox.Show( "USB Key Fail! Please check your USB Key!" );
						Set_Bad_USB(USB_Ser_ID[i]);
						PSD_Flag = Mount_PSD_Flag.PSD_not_init;
					}
				}
			}

			return 0;
		}

		/// <summary>
		/// This returns as soon as any enumerated device has a registry value, whatever that value
		/// is. Only when none is present does it unmount, remove the certificates, clear the
		/// password and mark the state not_Mount_By_USB.
		/// </summary>
		private void Emum_USB_And_unMount()
		{
			Emun_USB_Device();
			for (int i = 0; i < USB_Ser_ID.Length; i++)
			{
				if( check_USB_ID( USB_Ser_ID[i] ) == -1)
				{
					continue;
				}
				return;
			}
			Show_ICON_Tip( "USB Key removed! Smart TPM will disable the TPM function!" );
			UnMut_PSD();
			Remove_Key();
			Check_Flag = true;
			TPM_USER_PWD = "";
			EFS_Login_flag = false;
			Set_Expoler( 2 );
			PSD_Flag = Mount_PSD_Flag.PSD_not_Mount_By_USB;
		}

		/// <summary>
		/// This dispatches on how the drive is currently mounted. A Bluetooth mount is left to the
		/// Bluetooth path, and the other states try a mount or check for removal.
		/// </summary>
		private void Check_USB_Device()
		{
switch(PSD_Flag)
{
	case Mount_PSD_Flag.PSD_not_init:
				// If no USB key mounts, the || skips the Bluetooth attempt and goes straight to
				// the removal check. If a USB key mounted, a Bluetooth result of 0 also reaches
				// Emum_USB_And_unMount, which returns at once because a registered device is
				// present.
				if( Emum_USB_And_Mount() == 0 || Check_BT_Mount() == 0)
				{
				Emum_USB_And_unMount();
				}
				break;
	case Mount_PSD_Flag.PSD_Mount_BY_BT:
				break;
	case Mount_PSD_Flag.PSD_not_Mount_By_BT:
				Emum_USB_And_Mount();
				break;
	case Mount_PSD_Flag.PSD_Mount_BY_USB:
				Emum_USB_And_unMount();
				break;
	case Mount_PSD_Flag.PSD_not_Mount_By_USB:
				Emum_USB_And_Mount();
				break;
	case Mount_PSD_Flag.PSD_Mount_BY_Login:
				// Windows showing the drive are closed before a present USB key takes over a
				// manual-login mount.
				GET_File_Exploer();
				Emum_USB_And_Mount();
				break;
}

		}

		/// <summary>
		/// This works as a one-shot: it disables itself before the check, and WndProc or
		/// EnableClick start it again.
		/// </summary>
		private void timer1_Tick(object sender, System.EventArgs e)
		{
			timer1.Enabled = false;
			if( check_USB_ID( "UTPMOK" ) > 1 )
			{
				Check_USB_Device();
				USB_Device_Count = 0;
			}
		}

		/// <summary>
		/// Only devices that already have a value are marked 0; unknown IDs are not added. Marked
		/// devices still pass the -1 tests in the enumerate functions.
		/// </summary>
		private void Set_Bad_USB( string USB_ID )
		{
			RegistryKey KEY1 = Microsoft.Win32.Registry.CurrentUser.CreateSubKey("Software\\Norrano\\Utpm",RegistryKeyPermissionCheck.ReadWriteSubTree);
			if( KEY1.GetValue( USB_ID)!= null )
			{
				KEY1.SetValue( USB_ID, 0 );
			}
			KEY1.Close();
		}

		/// <summary>
		/// This returns -1 for a missing value and the stored integer otherwise. Registered keys
		/// read 1, bad keys 0, and UTPMOK holds a count. The key is created if it does not exist
		/// yet.
		/// </summary>
		private int check_USB_ID( string USB_ID )
		{
			int Check_Flag;
			RegistryKey KEY1 = Microsoft.Win32.Registry.CurrentUser.CreateSubKey("Software\\Norrano\\Utpm",RegistryKeyPermissionCheck.ReadWriteSubTree);
			if( KEY1.GetValue( USB_ID ) == null )
			{
				Check_Flag = -1;
			}
			else
			{
				Check_Flag = (int)KEY1.GetValue( USB_ID );
			}
			KEY1.Close();
			return Check_Flag;
		}

		unsafe private void Emun_USB_Device()
		{
			char[] buffer;
			int Get_USB_Result;
			int Device_Total;
			string Str_Buffer;
			char[] ch_buf = new char[512];
			buffer = new char[512];

			Str_Buffer = "";
			// USB_Ser_ID is reset first, so after a failure or with no devices every loop over it
			// sees zero entries. USB_Lable is only replaced when devices are found.
			USB_Ser_ID = new string[0];
			try{
				fixed( char *cBuffer = ch_buf)
				{

				Get_USB_Result = Program.GBFunc( 0,0, cBuffer,0);

				if ( Get_USB_Result != -1 )
				{
				int Len,Len1;
				Len = Program.GBFunc(32,0 , cBuffer,0);	
				// The count is read from a single character parsed as a decimal digit, so '3'
				// gives 3 devices. A non-digit throws into the catch below.
				Device_Total = int.Parse( cBuffer[0].ToString() );
				USB_Ser_ID = new string[Device_Total];
				USB_Lable = new string[Device_Total];
				for( int i = 0; i < Device_Total; i++ )
				{
					Str_Buffer = "";
					Program.GBFunc( 33,i,cBuffer,0 );
					// Only the first character is kept, which becomes the drive letter used to
					// build file paths.
					USB_Lable[i] = cBuffer[0].ToString();
					
				fixed ( char *vBuffer = ch_buf)
				{
					Program.GBFunc( 34,i,vBuffer,0 );

					System.Text.Decoder dec = System.Text.Encoding.UTF8.GetDecoder();
					byte *bb = (byte *) vBuffer;
					fixed ( char *v1Buffer = buffer)
					{
					// The first 512 bytes of the returned buffer are decoded as UTF-8 into buffer.
					// NUL characters are then dropped, so the serial is the remaining characters
					// joined together.
					dec.GetChars(bb,512,v1Buffer,512,false);

					for( Len = 0; Len < 512; Len ++)
					{ 
					if ( v1Buffer[Len].ToString() != "\0") 
					{
						Str_Buffer += v1Buffer[Len].ToString();
					}
					}
					}
				}
				USB_Ser_ID[i]	= Str_Buffer;
				USB_Device_Count++;
				
				// Both buffers are zeroed so characters from a longer serial do not carry over to
				// the next device.
				for( Len1 = 0; Len1 < 512; Len1 ++)
				{ 
					ch_buf[Len1] = '\0';
					buffer[Len1] = '\0';
				}

				}
				}
				}

			}
			catch( Exception ){
			MessageBox.Show( "Emnu USB Device Fail! Please check your USB Device!" );
			}


		}

		/// <summary>
		/// This builds names of the form machine_user_name, so on machine HOST with user U,
		/// "PWD.dat" becomes "HOST_U_PWD.dat". Key files therefore only match the computer and
		/// account that created them.
		/// </summary>
		private string Get_File_Name( string FStr)
		{
			string MName = System.Windows.Forms.SystemInformation.ComputerName;
			string UName = System.Windows.Forms.SystemInformation.UserName;
			string Fnam = MName;			
			Fnam += "_";
			Fnam += UName;
			Fnam += "_";
			Fnam += FStr;
			return Fnam;
		}

		/// <summary>
		/// The timer is stopped while the tick runs so ticks cannot overlap. Both values
		/// Check_BT_Device returns, 1 and 0, lead to re-enabling it. Without registered keys the
		/// status stays 1 and only Set_Run runs.
		/// </summary>
		private void timer2_Tick(object sender, System.EventArgs e)
		{
			timer2.Enabled = false;
			Set_Run();
			int Check_BT_Stats = 1;
			if( check_USB_ID( "UTPMOK" ) > 1 )
			{
				Check_BT_Stats = Check_BT_Device();
			}
			if( Check_BT_Stats == 1)
			{			
			timer2.Enabled = true;
			}
			else
			if ( Check_BT_Stats == 0)
			{
			timer2.Enabled = true;
			}
		}

		/// <summary>
		/// This is reached when a Bluetooth key fails to decode. With a USB mount it opens
		/// configuration directly. Otherwise it asks for a manual login first and opens
		/// configuration only if that login set PSD_Mount_BY_Login. It returns 1 when configuration
		/// was started.
		/// </summary>
		private int Save_BT_Device()
		{
			MessageBox.Show( "Please insert your USB keys!" );			
		if( PSD_Flag == Mount_PSD_Flag.PSD_Mount_BY_USB )
		{
		Run_Config_TPM();
		return 1;
		}
		else
		{
			MessageBox.Show( "Check USB keys fail , please input your TPM password!" );
			Menual_login_TPM();
			if ( PSD_Flag == Mount_PSD_Flag.PSD_Mount_BY_Login)
			{
			Run_Config_TPM();
			return 1;
			}
			else
			{
			MessageBox.Show( "Menual login fail , please try again!" );
		}
		}
		return 0;
		}

		private void Set_Expoler( int value )
		{
		}

		private void Watch_System_File()
		{
		}

		private void fileSystemWatcher1_Changed(object sender, System.IO.FileSystemEventArgs e)
		{
		}

		private int Check_Ext_Fname( string Ext_Name )
		{	
			return 0;
		}

		public void Encrpty_File_By_Thread( object Send_Obj )
		{
		}

		private bool check_File_OK( FileInfo F_Info )
		{
			return false; 
		}

		/// <summary>
		/// This returns -1 when Get_Mem_info reports -1 or when the BIOS password differs from
		/// PWD_Str, and 1 when they match. Equals is an ordinal comparison, so case matters.
		/// </summary>
		private int Restore_By_BIOS( string PWD_Str , string XML_Path)
		{
			string BIOS_PWD_S;
			bool Return_Type;
			int i;
			int SL = Get_Mem_info();
			if( SL == -1)
			{
			return -1;
			}

			BIOS_PWD_S = "";
			for( i = 0; i < PWD_Str_BIOS.Length; i++)
			{
				BIOS_PWD_S += PWD_Str_BIOS[i];
			}
			Return_Type = PWD_Str.Equals( BIOS_PWD_S );
			if( Return_Type )
			{
			return 1;
			}
			else
			{
			return -1;
			}




		}

		/// <summary>
		/// The block layout is: password length (low byte, high byte), each password char plus the
		/// password length cut to a byte, the XML length the same way, each XML char shifted the
		/// same way, then one checksum byte. For example, the password "ab" gives 02 00 63 64. The
		/// block is exactly Array_Length bytes, so 5 + password length + XML length must fit in it.
		/// </summary>
		private unsafe void Real_Backup( string PWD_Str, string XML_File_Path )
		{
			byte[] BIOS_CLASS = new byte[Array_Length];
			int i;
			int Str_Count,sum,Temp_value;
			int PWD_Lenght = PWD_Str.Length;
			StreamReader XML_File = new StreamReader( XML_File_Path );
			string XML_String = XML_File.ReadToEnd( );
			XML_File.Close( );
			sum = 0;
			i = 0;
			BIOS_CLASS[i] = GET_LoBYTE( PWD_Lenght );
			i++;
			BIOS_CLASS[i] = Get_HiBYTE( PWD_Lenght );
			i++;
			for( Str_Count = 0; Str_Count < PWD_Lenght; Str_Count++)
			{
			Temp_value = PWD_Str[Str_Count];
			Temp_value = Temp_value + PWD_Lenght;
			BIOS_CLASS[i] = (byte)Temp_value;
			i++;
			}
			// Lengths are stored in two bytes, so an XML length above 65535 keeps only its low 16
			// bits.
			BIOS_CLASS[i] = GET_LoBYTE( XML_String.Length );
			i++;
			BIOS_CLASS[i] = Get_HiBYTE( XML_String.Length );
			i++;
			for( Str_Count = 0; Str_Count < XML_String.Length; Str_Count++)
			{
			Temp_value = XML_String[Str_Count];
			Temp_value = Temp_value + PWD_Lenght;
			BIOS_CLASS[i] = (byte)Temp_value;
			i++;
			}
			for( Str_Count = 0; Str_Count < BIOS_CLASS.Length; Str_Count++)
			{
			sum +=BIOS_CLASS[Str_Count];
			}
			// The checksum is the negated low byte of the sum of all bytes, so the whole block
			// then sums to 0 modulo 256. For example, a sum of 0x1234 gives 0x34, stored as 0xCC,
			// and 0x34 + 0xCC = 0x100.
			Temp_value = GET_LoBYTE( Get_LoWord( sum ));
			Temp_value = -Temp_value;
			BIOS_CLASS[i] = (byte)Temp_value;
			sum = 0;
			Temp_value = 0;
			for( Str_Count = 0; Str_Count < BIOS_CLASS.Length; Str_Count++)
			{
			sum +=BIOS_CLASS[Str_Count];
			}
			fixed( byte *bb = BIOS_CLASS)
			{
			Program.GBTPMBIOS(bb,1);
			}
		}


		/// <summary>
		/// The cast keeps the low 8 bits, so 0x1234 gives 0x34.
		/// </summary>
		private byte GET_LoBYTE( int Value )
		{
			byte Return_Value = (byte)Value;
			return Return_Value;
		}

		/// <summary>
		/// This shifts right 8 bits and then keeps the low 8, so 0x1234 gives 0x12.
		/// </summary>
		private byte Get_HiBYTE( int Value )
		{
			Value = Value >> 8;
			byte Return_Value = (byte)Value;
			return Return_Value;
		}

		/// <summary>
		/// This masks to the low 16 bits, so 0x12345678 gives 0x5678.
		/// </summary>
		private int Get_LoWord( int Value )
		{
			int Return_Value;
			Return_Value = Value & 0x0000ffff;
			return Return_Value;
		}

		/// <summary>
		/// This is an arithmetic shift, so the top 16 bits keep their sign: 0x12345678 gives
		/// 0x1234.
		/// </summary>
		private int Get_HiWord( int Value )
		{
			int Return_Value;
			Return_Value = Value >> 16;
			return Return_Value;
		}

		/// <summary>
		/// This returns 0 when no device is stored, UTPMOK is not above 1, or BT_Flag is false. It
		/// returns 1 after a mount and -1 on any failure. The key files live in the working
		/// directory, prefixed by the device name with no separator, for example
		/// "PhoneHOST_U_PWD.dat".
		/// </summary>
		private int Check_BT_Mount()
		{
			string Src_File,PWD_Path,PSD_Pwd;
			string BT_PWD = "";
			if( BT_Device_Array_Index != 0 && check_USB_ID( "UTPMOK" ) > 1)
			{
				if(BT_Flag)
				{
				BT_PWD = BT_Device_Array[1];
				string Dir_Name = System.IO.Directory.GetCurrentDirectory();

Src_File = Dir_Name + "\\" + BT_Device_Array[0] + Get_File_Name("Utpmbackup.xml" );
PWD_Path = Dir_Name+ "\\" + BT_Device_Array[0] + Get_File_Name("PWD.dat" );

				if(File.Exists( Src_File ) && File.Exists( PWD_Path ))
				{
					if (Restore_information( Src_File ) != 0)
					{
					PSD_Pwd = "/";
					// The MAC address is the decoding key here, where USB keys use the device
					// serial. An empty result means the check failed or the user cancelled.
					TPM_USER_PWD = Get_PWD_By_MAC( PWD_Path , BT_PWD );
					if( TPM_USER_PWD.Length == 0 )
					{
						Show_ICON_Tip( "Check Bluetooth Device Fail!" );
						return -1;
					}
					PSD_Pwd += TPM_USER_PWD;
					Mount_PSD( PSD_Pwd );
					Show_ICON_Tip( "Check Bluetooth Device success! Smart TPM will enable the TPM function!" );
					PSD_Flag = Mount_PSD_Flag.PSD_Mount_BY_BT;
					Scan_BT_Timeout = Get_Reg_Seting( "Timeout" , 10 ) * 1000;
					return 1;
					}else
					{
					Show_ICON_Tip( "Check Bluetooth Device Fail!" );
					return -1;
					}
				}
				else
				{
					Show_ICON_Tip( "Check Bluetooth Device Fail!" );
					return -1;
				}
				}
			}
		
			return 0;

		}

		/// <summary>
		/// This passes the current BT_Timeout to the helper. Check_BT_UnMount treats a result of 0
		/// as the device being gone and any other value as busy.
		/// </summary>
		unsafe private int Check_BT_Busy()
		{
			return Program.GBFunc_BT( 7 , BT_Timeout, null, null);
			
		}

		/// <summary>
		/// This acts only after the scan stopped counting the device as present. It unmounts when
		/// the helper reports 0 and otherwise only shows a busy tip.
		/// </summary>
		private void Check_BT_UnMount()
		{
			if( !BT_Flag )
			{
			int BT_Check;
			BT_Check = Check_BT_Busy();
			if( BT_Check == 0)
			{
				Show_ICON_Tip( "Bluetooth Device removed! Smart TPM will disable the TPM function!");
				UnMut_PSD();
				Remove_Key();
				TPM_USER_PWD = "";
				BT_Login = false;
				PSD_Flag = Mount_PSD_Flag.PSD_not_Mount_By_BT;
				Scan_BT_Timeout = Get_Reg_Seting( "Timeout" , 10 ) * 1000;
			}
			else
			{
				Show_ICON_Tip( "Bluetooth busy!");
			}
			}
		}

		/// <summary>
		/// This returns 0 only when a Bluetooth mount was tried and failed, and 1 otherwise. The
		/// PSD_Mount_BY_Login state has no case and returns 1. Get_Time_Out returns BT_Timeout
		/// itself, so those assignments keep the current value.
		/// </summary>
		private int Check_BT_Device()
		{
		switch( PSD_Flag)
		{
		case Mount_PSD_Flag.PSD_not_init:
			BT_Timeout = Get_Time_Out();
			if( Check_BT_Mount() == -1)
			{
			Show_ICON_Tip( "Restore TPM fail , please insert USB key and Reset Bluetooth device key again!" );
			return 0;
			}
			break;
		case Mount_PSD_Flag.PSD_Mount_BY_BT:
			BT_Timeout = Get_Time_Out();
			Check_BT_UnMount();
			break;
		case Mount_PSD_Flag.PSD_not_Mount_By_BT:
			BT_Timeout = Get_Time_Out();
			if( Check_BT_Mount() == -1)
			{
			Show_ICON_Tip( "Restore TPM fail , please insert USB key and Reset Bluetooth device key again!" );
			return 0;
			}
			break;
		case Mount_PSD_Flag.PSD_Mount_BY_USB:
			BT_Timeout = Get_Time_Out();
			break;
		case Mount_PSD_Flag.PSD_not_Mount_By_USB:
			BT_Timeout = Get_Time_Out();
			if( Check_BT_Mount() == -1)
			{
			Show_ICON_Tip( "Restore TPM fail , please insert USB key and Reset Bluetooth device key again!" );
			return 0;
			}
			break;
		}

		return 1;
		}

		/// <summary>
		/// A missing value is written back as a DWORD default, so later reads can cast it to int.
		/// For example, a missing Timeout writes and returns 10.
		/// </summary>
		public int Get_Reg_Seting( string Sel_Key , int Default_Value)
		{
			int Reg_Value;
			RegistryKey KEY1 = Microsoft.Win32.Registry.CurrentUser.CreateSubKey("Software\\Norrano\\Utpm",RegistryKeyPermissionCheck.ReadWriteSubTree);
			if( KEY1.GetValue( Sel_Key ) == null )
			{
				Reg_Value = Default_Value;
				KEY1.SetValue( Sel_Key , Default_Value , RegistryValueKind.DWord);
			}
			else
			{
				Reg_Value = (int)KEY1.GetValue( Sel_Key , Default_Value );
			}
			KEY1.Close();
			return Reg_Value;
		}

		public int Get_Time_Out()
		{
			return BT_Timeout;
		}

		/// <summary>
		/// This runs on a worker thread started by Check_BT_Timer and writes fields that the
		/// UI-thread timers also read. Only devices whose MAC has a registry value are checked
		/// further. The first device the helper approves is stored and ends the scan. A device
		/// reporting -1 triggers the re-authentication prompt.
		/// </summary>
		unsafe public void Check_BT()
		{
			char[] BT_NameByte = new char[512];
			int BT_Device_Count;
			bool BT_State = false;
			int Return_Value;

			string BT_Name_Ascii;
			string Get_MAC_ADDR;
			
			if( Program.GBFunc_BT( 9, 0 , null , null ) == 1 )
			{
			// Converts milliseconds to seconds for the discovery call, so 10000 gives 10.
			BT_Timeout = Scan_BT_Timeout / 1000;

			BT_Device_Count = Program.GBFunc_BT( 0, BT_Timeout , null , null );
			if( BT_Device_Count != 0)
			{
				BT_State = false;
				for ( int BT_Dev_Index = 0; BT_Dev_Index < BT_Device_Count; BT_Dev_Index++)
				{
				fixed( char *cBT_NameByte = BT_NameByte)
				{
					Return_Value = Program.GBFunc_BT( 2, BT_Dev_Index , cBT_NameByte , null );
					if( Return_Value != -1)
					{
					BT_Name_Ascii = "";
					byte *bb = (byte *) cBT_NameByte;
					// The helper returns a byte count, and each byte becomes one char, so the name
					// is read one byte per character.
					for (int bb_lp = 0; bb_lp < Return_Value; bb_lp ++ )
					{
					BT_Name_Ascii += (char)bb[bb_lp];

					}
					
					if( BT_Name_Ascii.Length != 0)
					{
					Get_MAC_ADDR = Get_MAC_Addr( BT_Dev_Index );
					if(check_USB_ID( Get_MAC_ADDR ) != -1 )
					{
					
					switch( Program.GBFunc_BT( 6, BT_Dev_Index , cBT_NameByte , null ))
					{
					case 1:
							BT_State = true;
							BT_Device_Array[0] = BT_Name_Ascii;
							BT_Device_Array[1] = Get_MAC_ADDR;
							BT_Device_Array_Index = 1;
							BT_Flag = BT_State;
Scan_BT_Timeout = Get_Reg_Seting( "Timeout" , 10 ) * 1000;
BT_Check_Flag_Times = Get_Reg_Seting( "RTimes" , 2);
							return;
					case -1:
							Re_Auth_Device( Get_MAC_ADDR , BT_Dev_Index );
							return;
					default:
							break;
					}
					}
					}
					}
					}
				}
				// The matching cases return early, so BT_State is false here. Each miss counts
				// down; with the default RTimes of 2, the third miss in a row clears BT_Flag.
				// Misses before that are retried after the ReTimeout interval.
				if ( BT_Check_Flag_Times == 0 )
				{
				BT_Flag = BT_State;
				Scan_BT_Timeout = Get_Reg_Seting( "Timeout" , 10 ) * 1000;
				BT_Check_Flag_Times = Get_Reg_Seting( "RTimes" , 2);
				}
				else
				{
				Scan_BT_Timeout = Get_Reg_Seting( "ReTimeout" , 10) * 1000;
				BT_Check_Flag_Times --;
				}
			}
			else
			{
				if ( BT_Check_Flag_Times == 0 )
				{
				BT_Flag = false;
				BT_Device_Array_Index = 0;
				BT_Device_Array[0] = ""; 
				BT_Device_Array[1] = ""; 
				Scan_BT_Timeout = Get_Reg_Seting( "Timeout" , 10 ) * 1000;
				BT_Check_Flag_Times = Get_Reg_Seting( "RTimes" , 2);
				}else
				{
				Scan_BT_Timeout = Get_Reg_Seting( "ReTimeout" , 10) * 1000;
				BT_Check_Flag_Times --;
				}
			}
			}
		}

		/// <summary>
		/// The value is deleted without an error if it is missing, and then UTPMOK is recounted.
		/// </summary>
		public void Remove_USB_from_Reg( string USB_UID )
		{
			RegistryKey KEY1 = Microsoft.Win32.Registry.CurrentUser.CreateSubKey("Software\\Norrano\\Utpm",RegistryKeyPermissionCheck.ReadWriteSubTree);
			KEY1.DeleteValue( USB_UID , false);
			KEY1.Close();
			Save_USB_Key_Count();

		}

		/// <summary>
		/// UTPMOK is deleted first so it does not count itself. For example, TPMEnable, Timeout,
		/// RTimes and one key serial give 4, which passes the "&gt; 1" checks.
		/// </summary>
		public void Save_USB_Key_Count()
		{
			int CountS;
			RegistryKey KEY1 = Microsoft.Win32.Registry.CurrentUser.CreateSubKey("Software\\Norrano\\Utpm",RegistryKeyPermissionCheck.ReadWriteSubTree);
			KEY1.DeleteValue( "UTPMOK", false );
			CountS = KEY1.ValueCount;
			KEY1.SetValue("UTPMOK" , CountS );
			KEY1.Close();

		}

		/// <summary>
		/// This runs on a thread-pool thread. A new scan thread starts only if the previous one has
		/// finished. The timer is then re-armed as a one-shot after a fixed 1000 ms.
		/// </summary>
		public void Check_BT_Timer( object stateInfo )
		{
						if( newThread1 == null || newThread1.IsAlive == false )
						{
						newThread1 = null;
						newThread1 = new Thread(Check_BT);
						newThread1.Start();
						}
						BT_Timer.Change(1000, 0);
		}

		/// <summary>
		/// This is the synchronous scan used by Ini_PSD_Check. It uses the current BT_Timeout and
		/// leaves Scan_BT_Timeout alone in its retry branches. A match ends the loop through the
		/// !BT_State condition instead of returning, so the retry countdown below still runs.
		/// </summary>
		unsafe public void Check_BT2()
		{
			char[] BT_NameByte = new char[512];
			int BT_Device_Count;
			bool BT_State = false;
			int Return_Value;

			string BT_Name_Ascii;
			string Get_MAC_ADDR;
			
			if( Program.GBFunc_BT( 9, 0 , null , null ) == 1 )
			{
			BT_Device_Count = Program.GBFunc_BT( 0, BT_Timeout , null , null );
			if( BT_Device_Count != 0)
			{
				BT_State = false;
				for ( int BT_Dev_Index = 0; BT_Dev_Index < BT_Device_Count && !BT_State; BT_Dev_Index++)
				{
				fixed( char *cBT_NameByte = BT_NameByte)
				{
					Return_Value = Program.GBFunc_BT( 2, BT_Dev_Index , cBT_NameByte , null );
					if( Return_Value != -1)
					{
					BT_Name_Ascii = "";
					byte *bb = (byte *) cBT_NameByte;
					for (int bb_lp = 0; bb_lp < Return_Value; bb_lp ++ )
					{
					BT_Name_Ascii += (char)bb[bb_lp];

					}
					
					if( BT_Name_Ascii.Length != 0)
					{
					Get_MAC_ADDR = Get_MAC_Addr( BT_Dev_Index );
					if(check_USB_ID( Get_MAC_ADDR ) != -1 )
					{
					
					switch( Program.GBFunc_BT( 6, BT_Dev_Index , cBT_NameByte , null ))
					{
					case 1:
							BT_State = true;
							BT_Device_Array[0] = BT_Name_Ascii;
							BT_Device_Array[1] = Get_MAC_ADDR;
							BT_Device_Array_Index = 1;
							BT_Flag = BT_State;
Scan_BT_Timeout = Get_Reg_Seting( "Timeout" , 10 ) * 1000;
BT_Check_Flag_Times = Get_Reg_Seting( "RTimes" , 2);
							break;
					case -1:
							Re_Auth_Device( Get_MAC_ADDR , BT_Dev_Index );
							return;
					default:
							break;
					}
					}
					}
					}
					}
				}
				// Unlike Check_BT, a match also passes through here. BT_Flag changes only when the
				// counter is already 0, and otherwise the counter just decreases.
				if ( BT_Check_Flag_Times == 0 )
				{
				BT_Flag = BT_State;
				BT_Check_Flag_Times = Get_Reg_Seting( "RTimes" , 2);
				}
				else
				{
				BT_Check_Flag_Times --;
				}
			}
			else
			{
				if ( BT_Check_Flag_Times == 0 )
				{
				BT_Flag = false;
				BT_Device_Array_Index = 0;
				BT_Device_Array[0] = ""; 
				BT_Device_Array[1] = ""; 
				BT_Check_Flag_Times = Get_Reg_Seting( "RTimes" , 2);
				}else
				{
				BT_Check_Flag_Times --;
				}
			}
			}
		}

		/// <summary>
		/// Yes asks the helper to authenticate device i again and reports a result other than 1. No
		/// deletes the device's MAC from the registry, so later scans ignore it.
		/// </summary>
		unsafe private void Re_Auth_Device( string Mac_Str,int i)
		{
			int Return_Val;
			
			DialogResult drst = MessageBox.Show( "The bluetooth device has been removed from the authenticated devices list. Do you want it to be re-authenticated?" , "Smart TPM" , MessageBoxButtons.YesNo);
			if( drst == DialogResult.Yes)
			{
				Return_Val = Program.GBFunc_BT( 4,  i , null , null );
				if ( Return_Val != 1 )
				{
					MessageBox.Show( "Authenticate Fail!" );
				}
			}else
			{
				Remove_USB_from_Reg( Mac_Str );
			}

		}

		/// <summary>
		/// This returns "" when the helper reports -1. Otherwise it returns the given number of
		/// bytes, one char each, from a 255-character buffer.
		/// </summary>
		unsafe private string Get_MAC_Addr( int Index)
		{
			byte *cBT_NameByte;
			string Return_Str;
			int Ret_Value;
			char[] BT_NameByte = new char[255];
			Return_Str = "";
			fixed ( char *cBuffer = BT_NameByte)
			{
			Ret_Value = Program.GBFunc_BT( 1 , Index, cBuffer, null );
			if ( Ret_Value != -1)
			{
				cBT_NameByte = (byte *) cBuffer;
				for (int bb_lp = 0; bb_lp < Ret_Value; bb_lp ++ )
				{
				Return_Str += (char)cBT_NameByte[bb_lp];
				}
			}
			}
			return Return_Str;
		}

		/// <summary>
		/// This decodes the key file with the MAC address as the key. On a failed check it offers
		/// to delete that MAC and start the key setup again, and then returns "" whatever the
		/// answer.
		/// </summary>
		private string Get_PWD_By_MAC( string PWD_Filename , string Mac_Addr_Str )
		{
			Byte[] PWD_Array;
			string PWD_Return = "";
			using FileStream PWD_Read = new FileStream(PWD_Filename, FileMode.Open, FileAccess.Read );
			BinaryReader BR_Read = new BinaryReader( PWD_Read );
			PWD_Array = new Byte[ PWD_Read.Length ];
			for ( int i = 0; i < PWD_Read.Length; i++	)
			{
				PWD_Array[i] = BR_Read.ReadByte( );
			}
			PWD_Return = decode( Mac_Addr_Str , (int)PWD_Read.Length,ref PWD_Array );
			BR_Read.Close( );
			PWD_Read.Close( );
			bool check;
			check =  Check_USER_Password(PWD_Return);
			if ( !check )
			{
			if(MessageBox.Show( "Password Decode fail do you want to remove your bluetooth key and reset again ?","Decod password fail", MessageBoxButtons.YesNo)==System.Windows.Forms.DialogResult.Yes)
			{
			Remove_USB_from_Reg( Mac_Addr_Str );
			Save_BT_Device();
			}
			PWD_Return = "";
			}
			return PWD_Return;
		}

		/// <summary>
		/// SystemEvents.PowerModeChanged is a static event, so the handler stays attached for the
		/// life of the process.
		/// </summary>
		private void Reg_Event()
		{
			Microsoft.Win32.SystemEvents.PowerModeChanged += new Microsoft.Win32.PowerModeChangedEventHandler( Check_POWER );
		}

		/// <summary>
		/// This starts KillUTray.exe with "Utray.exe" as its argument. Check_POWER runs it on
		/// resume.
		/// </summary>
		private void Kill_Tray()
		{
			Process myProcess = new Process();
			myProcess.StartInfo.FileName = "KillUTray.exe";
			myProcess.StartInfo.Arguments = "Utray.exe";
			myProcess.StartInfo.UseShellExecute = false;
			try
			{
				myProcess.Start();
			}
			catch( Exception ex)
			{
				MessageBox.Show( ex.Message );
			}
		}

		/// <summary>
		/// Suspend stops timer2. Resume clears the tray icon, runs KillUTray.exe and restarts
		/// timer2. The cast works because the handler is attached as a
		/// PowerModeChangedEventHandler.
		/// </summary>
		private void Check_POWER(object sender, System.EventArgs args)
		{
			PowerModeChangedEventArgs pmce;
			pmce = (PowerModeChangedEventArgs)args;
			switch (pmce.Mode )
			{
				
				case PowerModes.Suspend:
					timer2.Enabled = false;
					break;
				case PowerModes.Resume:
					My_notifyIcon.Icon = null;
					Kill_Tray();
					timer2.Enabled = true;
					break;
				case PowerModes.StatusChange:
					MessageBox.Show( "StatusChange" );
					break;
			}
		}


		/// <summary>
		/// This walks the desktop's top-level windows and skips this form's own handle. Each
		/// visible window whose title contains "Personal Secure Drive" is brought to the front and
		/// sent Alt+F4 ("%" is Alt in SendKeys syntax). FindWindow looks the window up again by
		/// exact title, so with duplicate titles it may focus a different one.
		/// </summary>
		private void GET_File_Exploer()
		{
			int hForeWnd, hWnd, hUser;
			hForeWnd = NativeWin32.GetDesktopWindow();
			hWnd = NativeWin32.GetWindow(hForeWnd,(int)NativeWin32.GetWindow_Cmd.GW_CHILD);
			while( hWnd != 0)
			{
				if (hWnd == this.Handle.ToInt32())
				{
					hWnd = NativeWin32.GetWindow(hWnd,(int)NativeWin32.GetWindow_Cmd.GW_HWNDNEXT);
				}
				if (NativeWin32.IsWindowVisible(hWnd) != 0)
				{
					NativeWin32.GetWindowText(  hWnd  , sbTitle ,  sbTitle.Capacity);
					sWinTitle = sbTitle.ToString();
					if (sWinTitle.Length > 0 )
					{
					if ( sWinTitle.IndexOf("Personal Secure Drive") != -1 )
					{
						hUser = NativeWin32.FindWindow(null, sWinTitle);
						NativeWin32.SetForegroundWindow( hUser );
						keys = "%{F4}";
						SendKeys.SendWait(keys); 
					}
					}
				}
				hWnd = NativeWin32.GetWindow(hWnd,(int)NativeWin32.GetWindow_Cmd.GW_HWNDNEXT);
			}
		}


		/// <summary>
		/// Empty or null input returns false without calling the TPM. A verification exception also
		/// gives false, with an extra message when the chip turns out to be disabled.
		/// </summary>
		private bool Check_USER_Password( string PWD )
		{
			if( PWD == null || PWD.Length == 0 )
			{
			return false;
			}
			bool Check;
			try
			{
				Check = TPM_Mgmt.VerifyBasicUserKeyPassword(PWD);
			}
			catch(Exception)
			{
			if ( TPM_Mgmt.GetState( SecurityPlatformStateId.SPSI_CHIP ) != SecurityPlatformChipState.SPCS_ENABLED )
			{
			MessageBox.Show( "TPM Chip is disabled!" );
			}
			Check = false;
			}
			return Check;
		}

		/// <summary>
		/// The tray icon is cleared as the form closes.
		/// </summary>
		private void Form1_FormClosing(object sender, System.Windows.Forms.FormClosingEventArgs e)
		{
			My_notifyIcon.Icon = null;
		}

		/// <summary>
		/// Clean up any resources being used.
		/// </summary>
		protected override void Dispose( bool disposing )
		{
			// Only components created through the designer container are disposed here.
			// My_notifyIcon is not part of that container.
			if( disposing && components != null )
			{
				components.Dispose();
			}
			base.Dispose( disposing );
		}

		#region Windows Form Designer generated code
		/// <summary>
		/// Required method for Designer support - do not modify
		/// the contents of this method with the code editor.
		/// </summary>
		private void InitializeComponent()
		{
			this.components = new System.ComponentModel.Container();
			System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(Form1));
			this.notifyIcon1 = new System.Windows.Forms.NotifyIcon(this.components);
			this.Menu1 = new System.Windows.Forms.ContextMenu();
			this.label1 = new System.Windows.Forms.Label();
			this.label2 = new System.Windows.Forms.Label();
			this.timer1 = new System.Windows.Forms.Timer(this.components);
			this.timer2 = new System.Windows.Forms.Timer(this.components);
			this.SuspendLayout();
			// 
			// notifyIcon1
			// 
			this.notifyIcon1.Icon = ((System.Drawing.Icon)(resources.GetObject("notifyIcon1.Icon")));
			// 
			// Menu1
			// 
			this.Menu1.Popup += new System.EventHandler(this.Menu1_Popup);
			// 
			// label1
			// 
			this.label1.AutoSize = true;
			this.label1.Font = new System.Drawing.Font("Arial", 9F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
			this.label1.Location = new System.Drawing.Point(12, 8);
			this.label1.Name = "label1";
			this.label1.Size = new System.Drawing.Size(140, 15);
			this.label1.TabIndex = 0;
			this.label1.Text = "NORRANO UNITED INC.";
			// 
			// label2
			// 
			this.label2.AutoSize = true;
			this.label2.Font = new System.Drawing.Font("Arial", 9F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
			this.label2.Location = new System.Drawing.Point(12, 35);
			this.label2.Name = "label2";
			this.label2.Size = new System.Drawing.Size(137, 15);
			this.label2.TabIndex = 1;
			this.label2.Text = "Smart TPM program 1.0";
			// 
			// timer1
			// 
			this.timer1.Interval = 1000;
			this.timer1.Tick += new System.EventHandler(this.timer1_Tick);
			// 
			// timer2
			// 
			this.timer2.Interval = 1000;
			this.timer2.Tick += new System.EventHandler(this.timer2_Tick);
			// 
			// Form1
			// 
			this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 12F);
			this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
			this.BackColor = System.Drawing.Color.White;
			this.ClientSize = new System.Drawing.Size(221, 57);
			this.Controls.Add(this.label2);
			this.Controls.Add(this.label1);
			this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
			this.Icon = ((System.Drawing.Icon)(resources.GetObject("$this.Icon")));
			this.MaximizeBox = false;
			this.Name = "Form1";
			this.ShowInTaskbar = false;
			this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
			this.Text = "Utray";
			this.WindowState = System.Windows.Forms.FormWindowState.Minimized;
			this.Shown += new System.EventHandler(this.Form1_Click);
			this.FormClosing += new System.Windows.Forms.FormClosingEventHandler(this.Form1_FormClosing);
			this.ResumeLayout(false);
			this.PerformLayout();
		}
		#endregion
	}
}
