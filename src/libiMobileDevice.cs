/*
 * Declares the native entry points of the libimobiledevice library (device listing and
 * connections, lockdownd sessions and services, plist nodes, screenshots, AFC file access and
 * house arrest) and a few helpers that turn native results into .NET strings. The first use of any
 * static member runs the static constructor, which registers one process-wide device event
 * callback and removes it again at process exit. Native events arrive in ideviceEventCallback,
 * which rearranges the event in 32-bit processes and forwards it to whatever HandleDeviceEvent
 * holds. Strings come back as raw pointers that PtrToStringUtf8 decodes, and GetValueFromPListKey
 * pairs a dictionary lookup with that decoding.
 */
using System;
using System.Text;
using System.Runtime.InteropServices;

namespace Velsavel.Windows.iOS {
	internal class libiMobileDevice
	{
		/// <summary>
		/// Service identifier strings, of the kind lockdownd_start_service takes as its identifier
		/// argument.
		/// </summary>
		public const string AFC_SERVICE_NAME = "com.apple.afc";
		public const string HOUSE_ARREST_SERVICE_NAME = "com.apple.mobile.house_arrest";

		[DllImport("kernel32.dll")]
		private static extern uint GetLastError();
		[DllImport("Kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
		private static extern IntPtr LoadLibrary(String path);
		[DllImport("Kernel32.dll", SetLastError = true)]
		private static extern bool FreeLibrary(IntPtr hModule);
		
		/// <summary>
		/// A bare file name, so the Windows loader looks for it in its usual search directories;
		/// every import below binds to it with the Cdecl calling convention.
		/// </summary>
		private const string DLLPath = "imobiledevice.dll";

		#region iDevice Functions
		[DllImport(DLLPath, CallingConvention = CallingConvention.Cdecl)]
		public static extern idevice_error_t idevice_event_subscribe(ideviceEventCallback callback, IntPtr user_data);

		[DllImport(DLLPath, CallingConvention = CallingConvention.Cdecl)]
		public static extern idevice_error_t idevice_event_unsubscribe();
	
		[DllImport(DLLPath, CallingConvention = CallingConvention.Cdecl)]
		public static extern void idevice_set_debug_level(int level);

		/// <summary>
		/// Hands back the device list as a native pointer plus its count through the out
		/// parameters; it is not a managed array, and it is released through
		/// idevice_device_list_free.
		/// </summary>
		[DllImport(DLLPath, CallingConvention = CallingConvention.Cdecl)]
		public static extern idevice_error_t idevice_get_device_list(out IntPtr devices, out int number_of_devices);

		[DllImport(DLLPath, CallingConvention = CallingConvention.Cdecl)]
		public static extern idevice_error_t idevice_device_list_free(IntPtr devices);
		
		[DllImport(DLLPath, CallingConvention = CallingConvention.Cdecl)]
		public static extern idevice_error_t idevice_new(out IntPtr device, [MarshalAs (UnmanagedType.LPStr)] string uuid);

		[DllImport(DLLPath, CallingConvention = CallingConvention.Cdecl)]
		public static extern idevice_error_t idevice_free(IntPtr device);

		[DllImport(DLLPath, CallingConvention = CallingConvention.Cdecl)]
		public static extern idevice_error_t idevice_get_uuid(IntPtr device, out IntPtr uuid);

		/// <summary>
		/// The port is an unsigned 16-bit value, 0 to 65535; the connection handle comes back
		/// through the out parameter.
		/// </summary>
		[DllImport(DLLPath, CallingConvention = CallingConvention.Cdecl)]
		public static extern idevice_error_t idevice_connect(IntPtr device, UInt16 port, out IntPtr connection);

		[DllImport(DLLPath, CallingConvention = CallingConvention.Cdecl)]
		public static extern idevice_error_t idevice_disconnect(IntPtr connection);
		#endregion

		#region Lockdownd Functions
		[DllImport(DLLPath, CallingConvention = CallingConvention.Cdecl)]
		public static extern lockdownd_error_t lockdownd_client_new_with_handshake(IntPtr device, out IntPtr client, [MarshalAs (UnmanagedType.LPStr)] string label);

        [DllImport(DLLPath, CallingConvention = CallingConvention.Cdecl)]
		public static extern lockdownd_error_t lockdownd_client_free(IntPtr client);

		[DllImport(DLLPath, CallingConvention = CallingConvention.Cdecl)]
		public static extern lockdownd_error_t lockdownd_get_device_name(IntPtr client, [MarshalAs (UnmanagedType.LPStr)] out string device_name);

		[DllImport(DLLPath, CallingConvention = CallingConvention.Cdecl)]
		public static extern lockdownd_error_t lockdownd_start_service(IntPtr client, [MarshalAs (UnmanagedType.LPStr)] string identifier, out IntPtr service);

		[DllImport(DLLPath, CallingConvention = CallingConvention.Cdecl)]
		public static extern lockdownd_error_t lockdownd_service_descriptor_free(IntPtr service);

		/// <summary>
		/// host_id has no MarshalAs, but with the default CharSet of DllImport it still goes out as
		/// an ANSI char*, like the LPStr arguments around it; session_id and ssl_enabled are
		/// outputs only.
		/// </summary>
		[DllImport(DLLPath, CallingConvention = CallingConvention.Cdecl)]
		public static extern lockdownd_error_t lockdownd_start_session(IntPtr client, string host_id, [MarshalAs (UnmanagedType.LPStr)] out string session_id, out int ssl_enabled);

		[DllImport(DLLPath, CallingConvention = CallingConvention.Cdecl)]
		public static extern lockdownd_error_t lockdownd_stop_session(IntPtr client, string session_id);

		[DllImport(DLLPath, CallingConvention = CallingConvention.Cdecl)]
		public static extern lockdownd_error_t lockdownd_activate(IntPtr client, IntPtr activation_record);

		[DllImport(DLLPath, CallingConvention = CallingConvention.Cdecl)]
		public static extern lockdownd_error_t lockdownd_deactivate(IntPtr client);

		[DllImport(DLLPath, CallingConvention = CallingConvention.Cdecl)]
		public static extern lockdownd_error_t lockdownd_get_value(IntPtr lockdownd_client, [MarshalAs (UnmanagedType.LPStr)] string domain, [MarshalAs (UnmanagedType.LPStr)] string key, out IntPtr value);
		#endregion

		#region Plist Functions
		[DllImport(DLLPath, CallingConvention = CallingConvention.Cdecl)]
		public static extern plist_type plist_get_node_type(IntPtr node);

		[DllImport(DLLPath, CallingConvention = CallingConvention.Cdecl)]
		public static extern void plist_get_string_val(IntPtr node, out IntPtr val);

		[DllImport(DLLPath, CallingConvention = CallingConvention.Cdecl)]
		public static extern void plist_free(IntPtr plist);

		[DllImport(DLLPath, CallingConvention = CallingConvention.Cdecl)]
		public static extern void plist_to_xml(IntPtr plist, out IntPtr plist_xml, out uint length);

		[DllImport(DLLPath, CallingConvention = CallingConvention.Cdecl)]
		public static extern void plist_from_xml([MarshalAs (UnmanagedType.LPStr)] string plist_xml, int length, out IntPtr plist);
		
		[DllImport(DLLPath, CallingConvention = CallingConvention.Cdecl)]
		public static extern IntPtr plist_dict_get_item(IntPtr node, [MarshalAs (UnmanagedType.LPStr)] string key);
		#endregion

		#region ScreenshotR Functions
		/// <summary>
		/// These two return a raw short status rather than one of the typed error enums, so callers
		/// compare the number themselves.
		/// </summary>
		[DllImport(DLLPath, CallingConvention = CallingConvention.Cdecl)]
		public static extern short screenshotr_client_new(IntPtr device, UInt16 port, out IntPtr client);

		[DllImport(DLLPath, CallingConvention = CallingConvention.Cdecl)]
		public static extern short screenshotr_take_screenshot(IntPtr screenshotr_client, out IntPtr imgdata, out ulong imgsize);
		#endregion

		#region AFC Functions
		[DllImport(DLLPath, CallingConvention = CallingConvention.Cdecl)]
		public static extern afc_error_t afc_client_new(IntPtr idevice, IntPtr service, out IntPtr afc_client);

		[DllImport(DLLPath, CallingConvention = CallingConvention.Cdecl)]
		public static extern afc_error_t afc_client_free(IntPtr afc_client);

		[DllImport(DLLPath, CallingConvention = CallingConvention.Cdecl)]
		public static extern afc_error_t afc_get_device_info(IntPtr client, out IntPtr device_information);

		[DllImport(DLLPath, CallingConvention = CallingConvention.Cdecl)]
		public static extern afc_error_t afc_read_directory(IntPtr afcclient, [MarshalAs (UnmanagedType.LPStr)] string path, out IntPtr directory_information);

		[DllImport(DLLPath, CallingConvention = CallingConvention.Cdecl)]
		public static extern afc_error_t afc_dictionary_free(IntPtr dictionary);

		[DllImport(DLLPath, CallingConvention = CallingConvention.Cdecl)]
		public static extern afc_error_t afc_get_file_info(IntPtr afc_client, [MarshalAs (UnmanagedType.LPStr)] string filename, out IntPtr file_information);

		/// <summary>
		/// The handle is a 64-bit value carried as long and is passed back unchanged to the read,
		/// write, seek, lock, tell and close calls below.
		/// </summary>
		[DllImport(DLLPath, CallingConvention = CallingConvention.Cdecl)]
		public static extern afc_error_t afc_file_open(IntPtr client, [MarshalAs (UnmanagedType.LPStr)] string filename, afc_file_mode_t file_mode, out long handle);

		[DllImport(DLLPath, CallingConvention = CallingConvention.Cdecl)]
		public static extern afc_error_t afc_file_close(IntPtr client, long handle);

		/// <summary>
		/// SizeParamIndex 3 names length, the fourth parameter counting from zero (client, handle,
		/// data, length), as the size of data; bytes_read reports how many bytes were filled.
		/// </summary>
		[DllImport(DLLPath, CallingConvention = CallingConvention.Cdecl)]
		public static extern afc_error_t afc_file_read(IntPtr client, long handle, [MarshalAs (UnmanagedType.LPArray, SizeParamIndex = 3)] byte[] data, uint length, out uint bytes_read);

		[DllImport(DLLPath, CallingConvention = CallingConvention.Cdecl)]
		public static extern afc_error_t afc_file_write(IntPtr client, long handle, byte[] data, uint length, out uint bytes_written);

		[DllImport(DLLPath, CallingConvention = CallingConvention.Cdecl)]
		public static extern afc_error_t afc_file_seek(IntPtr client, long handle, long offset, int whence);

		[DllImport(DLLPath, CallingConvention = CallingConvention.Cdecl)]
		public static extern afc_error_t afc_file_lock(IntPtr client, long handle, afc_lock_op_t operation);

		[DllImport(DLLPath, CallingConvention = CallingConvention.Cdecl)]
		public static extern afc_error_t afc_file_tell(IntPtr client, long handle, out long position);
		#endregion

		#region HouseArrest Functions
		[DllImport(DLLPath, CallingConvention = CallingConvention.Cdecl)]
		public static extern house_arrest_error_t house_arrest_client_new(IntPtr device, IntPtr service, out IntPtr client);

		[DllImport(DLLPath, CallingConvention=CallingConvention.Cdecl)]
		public static extern house_arrest_error_t house_arrest_client_start_service(IntPtr device, out IntPtr client, string label);

		[DllImport(DLLPath, CallingConvention = CallingConvention.Cdecl)]
		public static extern house_arrest_error_t house_arrest_client_free(IntPtr client);

		[DllImport(DLLPath, CallingConvention = CallingConvention.Cdecl)]
		public static extern house_arrest_error_t house_arrest_send_request(IntPtr client, IntPtr dict);

		[DllImport(DLLPath, CallingConvention = CallingConvention.Cdecl)]
		public static extern house_arrest_error_t house_arrest_send_command(IntPtr client, [MarshalAs (UnmanagedType.LPStr)] string command, [MarshalAs (UnmanagedType.LPStr)] string appid);

		[DllImport(DLLPath, CallingConvention = CallingConvention.Cdecl)]
		public static extern house_arrest_error_t house_arrest_get_result(IntPtr client, out IntPtr dict);

		[DllImport(DLLPath, CallingConvention = CallingConvention.Cdecl)]
		public static extern afc_error_t afc_client_new_from_house_arrest_client(IntPtr client, out IntPtr afc_client);
		#endregion

		public static bool IsLoaded {
			get {return _loadedOk;}
		}

		/// <summary>
		/// Kept in a static field so the delegate handed to native code stays reachable for the
		/// life of the process; a collected delegate would leave the native side holding a dead
		/// function pointer.
		/// </summary>
		private static ideviceEventCallback eventCallback = new ideviceEventCallback(ideviceEventCallback);
		/// <summary>
		/// Null means events are received and dropped; assigning replaces any earlier handler.
		/// </summary>
		public static ideviceEventCallback HandleDeviceEvent;
		private static bool _loadedOk = false;

		/// <summary>
		/// Runs once, before the first use of any static member of this class, the native imports
		/// included. _loadedOk becomes true once idevice_event_subscribe returns without throwing,
		/// whatever status code it reports; if the library cannot be loaded, the exception leaves
		/// this constructor and _loadedOk is never set.
		/// </summary>
		static libiMobileDevice ()
		{
			idevice_event_subscribe(eventCallback, IntPtr.Zero);
			// Pairs with the subscribe call above, so the callback stays registered until the
			// process exits.
			AppDomain.CurrentDomain.ProcessExit += (s, e) => {
				idevice_event_unsubscribe();
			};
			_loadedOk = true;
		}

		/// <summary>
		/// Called from native code on the thread the library uses for events, so HandleDeviceEvent
		/// runs on that thread as well.
		/// </summary>
		private static void ideviceEventCallback(idevice_event_t ev, IntPtr args) {
			// Only in a 32-bit process: event_type is taken from the int read as conn_type, and
			// udid is rebuilt from the args pointer, but only when that decodes to exactly 40
			// characters; any other length leaves udid as the marshaller filled it.
			if (IntPtr.Size == 4) {
				//Fix marshalling in 32 bit mode for struct with string
				ev.event_type = (idevice_event_type)ev.conn_type;
				string s = libiMobileDevice.PtrToStringUtf8(args);
				if (s != null && s.Length == 40) {
					ev.udid = s;
				}
			}
			if (HandleDeviceEvent != null) {
				try {
					HandleDeviceEvent(ev, args);
				} catch {
					// An exception thrown back into native code ends the process; one that the
					// exception handler itself threw has nowhere else to go.
				}
			}
		}
		
		/// <summary>
		/// Walks the native buffer byte by byte up to the first zero byte, copies that many bytes
		/// and decodes them as UTF-8. Example: bytes 104, 105, 0 give offset 2 and the string "hi".
		/// A zero pointer and an immediately terminated buffer both give an empty string, never
		/// null. This method never frees the pointer.
		/// </summary>
		public static string PtrToStringUtf8(IntPtr aPtr)
		{
			if (aPtr == IntPtr.Zero) {
				return "";
			}
			int offset=0;
			// No length bound: the loop relies on the native string being zero-terminated.
			while (Marshal.ReadByte(aPtr, offset)!=0) {
				offset++;
			}
			if (offset == 0) {
				return "";
			}
			byte[] buffer=new byte[offset];
			Marshal.Copy(aPtr, buffer, 0, offset);
			return Encoding.UTF8.GetString(buffer);
		}

		/// <summary>
		/// Returns the string stored under key in a plist dictionary node, decoded through
		/// PtrToStringUtf8, or string.Empty when the key is missing, any step throws, or the value
		/// decodes to nothing.
		/// </summary>
		public static string GetValueFromPListKey(IntPtr plistPtr, string key)
		{
			string returnValue = string.Empty;

			try
			{
				// Retrieve the appropriate pointer based on the key specified.
				IntPtr valueAsPtr = libiMobileDevice.plist_dict_get_item(plistPtr , key);

				// A zero pointer from the lookup is treated as an absent key and skips decoding,
				// leaving string.Empty.
				if (valueAsPtr  != IntPtr.Zero)
				{
					IntPtr tempPtr;
					libiMobileDevice.plist_get_string_val (valueAsPtr, out tempPtr);
					returnValue = libiMobileDevice.PtrToStringUtf8(tempPtr);
				}
			}
			catch
			{
				/*
				* Deliberately ignore any exceptions.
				* If we miss a key it means it doesn't exist.
				* We're doing a lot of possibly invalid key
				* checks to be as thorough as possible. We don't 
				* want to crash 
				*/
			}

			return returnValue;
		}
	}
}
