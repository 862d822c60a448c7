/*
 * Declares the managed forms of the native types used by the imports in libiMobileDevice, namely
 * the event callback signature, the event struct and the status and mode enums, plus public enums
 * and a delegate for callers. Enum members cross the native boundary as plain ints, so each
 * numeric value has to match the native numbering.
 */
using System;
using System.Runtime.InteropServices;

namespace Velsavel.Windows.iOS {
	internal delegate void ideviceEventCallback (idevice_event_t ev, IntPtr args);
	
	//Delegate definition
	internal delegate void ideviceEventDelegate (idevice_event_t ev, IntPtr args);

	internal enum idevice_event_type : int
	{
		IDEVICE_DEVICE_ADD = 1,
		IDEVICE_DEVICE_REMOVE,
	}

	/// <summary>
	/// Numbered from 0, so DeviceAdded is 0 while IDEVICE_DEVICE_ADD is 1; converting between them
	/// needs an explicit mapping, not a cast.
	/// </summary>
	public enum iOSDeviceEventType
	{
		DeviceAdded,
		DeviceRemoved
	}

	/// <summary>
	/// Default sequential layout: an int, a char* read as an ANSI string, then an int.
	/// </summary>
	internal struct idevice_event_t
	{
		public idevice_event_type event_type;
		[MarshalAs(UnmanagedType.LPStr)] public String udid;
		public int conn_type;
	}

	internal enum afc_file_mode_t : int
	{
		AFC_FOPEN_RDONLY = 1,	//r   O_RDONLY
		AFC_FOPEN_RW = 2,	//r+  O_RDWR   | O_CREAT
		AFC_FOPEN_WRONLY = 3,	//w   O_WRONLY | O_CREAT  | O_TRUNC
		AFC_FOPEN_WR = 4,	//w+  O_RDWR   | O_CREAT  | O_TRUNC
		AFC_FOPEN_APPEND = 5,	//a   O_WRONLY | O_APPEND | O_CREAT
		AFC_FOPEN_RDAPPEND = 6	//a+  O_RDWR   | O_APPEND | O_CREAT
	}

	/// <summary>
	/// Each value ORs in 4: shared is 5, exclusive 6, unlock 12.
	/// </summary>
	internal enum afc_lock_op_t : int
	{
		AFC_LOCK_SH = 1 | 4,  /* shared lock */
		AFC_LOCK_EX = 2 | 4,  /* exclusive lock */
		AFC_LOCK_UN = 8 | 4   /* unlock */
	}

	internal enum afc_link_type_t : int
	{
		AFC_HARDLINK = 1,
		AFC_SYMLINK = 2
	}
		
	internal enum house_arrest_error_t : int
	{
		HOUSE_ARREST_E_SUCCESS = 0,
		HOUSE_ARREST_E_INVALID_ARG = -1,
		HOUSE_ARREST_E_PLIST_ERROR = -2,
		HOUSE_ARREST_E_CONN_FAILED = -3,
		HOUSE_ARREST_E_INVALID_MODE = -4,
		HOUSE_ARREST_E_UNKNOWN_ERROR = -256
	}

	internal enum idevice_error_t : int
	{
		IDEVICE_E_SUCCESS = 0,
		IDEVICE_E_INVALID_ARG = -1,
		IDEVICE_E_UNKNOWN_ERROR = -2,
		IDEVICE_E_NO_DEVICE = -3
	}

	internal enum lockdownd_error_t : int
	{
		LOCKDOWN_E_SUCCESS = 0,
		LOCKDOWN_E_INVALID_ARG = -1,
		LOCKDOWN_E_PASSWORD_PROTECTED = -17,
		LOCKDOWN_E_PAIRING_DIALOG_RESPONSE_PENDING = -19,
		LOCKDOWN_E_INVALID_SERVICE = -27,
		LOCKDOWN_E_UNKNOWN_ERROR = -256
	}

	/// <summary>
	/// Failures here are positive numbers, unlike the other error enums, so test for AFC_E_SUCCESS
	/// rather than for a negative value.
	/// </summary>
	internal enum afc_error_t : int
	{
		AFC_E_SUCCESS = 0,
		AFC_E_UNKNOWN_ERROR = 1,
		AFC_E_INVALID_ARG = 7,
		AFC_E_OBJECT_NOT_FOUND = 8,
		AFC_E_OBJECT_IS_DIR = 9,
		AFC_E_IO_ERROR = 20
	}

	/// <summary>
	/// Implicit numbering from 0: PLIST_STRING is 3, PLIST_DICT 5, PLIST_NONE 10.
	/// </summary>
	internal enum plist_type : int
	{
		PLIST_BOOLEAN = 0,
		PLIST_UINT,
		PLIST_REAL,
		PLIST_STRING,
		PLIST_ARRAY,
		PLIST_DICT,
		PLIST_DATE,
		PLIST_DATA,
		PLIST_KEY,
		PLIST_UID,
		PLIST_NONE
	}
	
	public enum iOSExceptionErrorSource {
		Lockdown,
		iDevice,
		AFC,
		Other
	}
	
	public delegate void iOSDeviceExceptionHandlerFunc(Exception ex);
}
