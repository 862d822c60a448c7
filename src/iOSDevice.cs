/*
 * Wraps one connected device, found by its UDID. The constructor opens a native device handle, and
 * Init then opens a lockdown session through GetLockdownClient and copies a fixed set of device
 * properties into read-only properties. The cached lockdown client is reused to start services,
 * and OpenApp turns a freshly started house_arrest service into an iOSHouseArrest for one app's
 * files. Static members list attached devices, raise DeviceAddRemove for arrivals reported by the
 * native event callback, and pass each caught failure to a single static ExceptionHandler. The
 * device, lockdown and AFC handles are released only by the finalizer.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;

namespace Velsavel.Windows.iOS
{
    public class iOSDevice
    {
        /// <summary>
        /// Passed as the client label in the lockdown handshake.
        /// </summary>
        const string applabel = "aquaflex";
        
        public string Uuid { get; private set; }
        public string DeviceName { get; private set; }
        public string DeviceClass { get; private set; }
        public string DeviceColor { get; private set; }
        public string ProductName { get; private set; }
        public string ProductType { get; private set; }
        public string ProductVersion { get; private set; }
        public string SerialNumber { get; private set; }
        public string BuildVersion { get; private set; }
        public string CPUArchitecture { get; private set; }
        public string FirmwareVersion { get; private set; }
        public string HardwareModel { get; private set; }
        public string HardwarePlatform { get; private set; }


        /// <summary>
        /// Native handles owned by this instance, where IntPtr.Zero means not yet created.
        /// GetLockdownClient and GetAFCService test for it to create a handle lazily, and the
        /// finalizer tests for it to skip freeing.
        /// </summary>
        private IntPtr device_handle = IntPtr.Zero;
        private IntPtr connection_handle = IntPtr.Zero;
        private IntPtr lockdownClient = IntPtr.Zero;
        private IntPtr afcservice = IntPtr.Zero;

        public bool IsConnected { get { return connection_handle != IntPtr.Zero; } }

        internal iOSDevice(string deviceUuid)
        {
            this.Uuid = deviceUuid;
            // The device handle must exist before Init, because the lockdown handshake runs on it.
            // A failure here throws before any lockdown work starts.
            idevice_error_t error = libiMobileDevice.idevice_new(out device_handle, deviceUuid);
            if (error != idevice_error_t.IDEVICE_E_SUCCESS)
            {
                throw new iOSException("Failed to create new iOS device: {0}", error);
            }
            // Exceptions from Init propagate out of the constructor, including iOSDialogException
            // and iOSPasswordException from the handshake. So no instance is returned for a device
            // that is passcode-locked or waiting on a pairing response.
            this.Init();
        }

        /// <summary>
        /// Frees the AFC service descriptor, lockdown and the device handle (OpenApp already
        /// releases the house_arrest descriptor); there is no Dispose, so these stay alive until
        /// collection.
        /// </summary>
        ~iOSDevice()
        {
            if (this.afcservice != IntPtr.Zero)
            {
                libiMobileDevice.lockdownd_service_descriptor_free(this.afcservice);
            }
            if (this.lockdownClient != IntPtr.Zero)
            {
                libiMobileDevice.lockdownd_client_free(this.lockdownClient);

            }
            if (this.device_handle != IntPtr.Zero)
            {
                libiMobileDevice.idevice_free(this.device_handle);

            }

        }

        private void Init()
        {
            IntPtr propertyListPtr = IntPtr.Zero;
            // A null domain and key ask lockdown for the device's whole value dictionary in one
            // call, and the twelve properties below are all read from that one list.
            lockdownd_error_t E = libiMobileDevice.lockdownd_get_value(this.GetLockdownClient(), null, null, out propertyListPtr);
            if (E != lockdownd_error_t.LOCKDOWN_E_SUCCESS)
            {
                throw new iOSException("Lockdown get value failed with {0} for {1}", E, this.Uuid);
            }

            this.DeviceName = libiMobileDevice.GetValueFromPListKey(propertyListPtr, "DeviceName");
            this.DeviceClass = libiMobileDevice.GetValueFromPListKey(propertyListPtr, "DeviceClass");
            this.DeviceColor = libiMobileDevice.GetValueFromPListKey(propertyListPtr, "DeviceColor");
            this.ProductName = libiMobileDevice.GetValueFromPListKey(propertyListPtr, "ProductName");
            this.ProductType = libiMobileDevice.GetValueFromPListKey(propertyListPtr, "ProductType");
            this.ProductVersion = libiMobileDevice.GetValueFromPListKey(propertyListPtr, "ProductVersion");
            this.SerialNumber = libiMobileDevice.GetValueFromPListKey(propertyListPtr, "SerialNumber");
            this.BuildVersion = libiMobileDevice.GetValueFromPListKey(propertyListPtr, "BuildVersion");
            this.CPUArchitecture = libiMobileDevice.GetValueFromPListKey(propertyListPtr, "CPUArchitecture");
            this.FirmwareVersion = libiMobileDevice.GetValueFromPListKey(propertyListPtr, "FirmwareVersion");
            this.HardwareModel = libiMobileDevice.GetValueFromPListKey(propertyListPtr, "HardwareModel");
            this.HardwarePlatform = libiMobileDevice.GetValueFromPListKey(propertyListPtr, "HardwarePlatform");

            // The list is freed only after the last read, since each GetValueFromPListKey call
            // above reads from it.
            libiMobileDevice.plist_free(propertyListPtr);
        }

        /// <summary>
        /// Creates the lockdown client on first use and caches it in lockdownClient, so Init,
        /// GetHouseArrestService and GetAFCService share one session. The two checked codes map to
        /// their own exception types, so callers can tell a pending pairing prompt or a
        /// passcode-locked device apart from other failures.
        /// </summary>
        private IntPtr GetLockdownClient()
        {
            if (this.lockdownClient == IntPtr.Zero)
            {
                lockdownd_error_t E = libiMobileDevice.lockdownd_client_new_with_handshake(this.device_handle, out this.lockdownClient, applabel);


                if (E != lockdownd_error_t.LOCKDOWN_E_SUCCESS)
                {
                    if (E == lockdownd_error_t.LOCKDOWN_E_PAIRING_DIALOG_RESPONSE_PENDING)
                    {
                        throw new iOSDialogException();
                    }
                    if (E == lockdownd_error_t.LOCKDOWN_E_PASSWORD_PROTECTED)
                    {
                        throw new iOSPasswordException();
                    }

                    throw new iOSException("Lockdown failed with code {0} for {1}", E, Uuid);
                }
            }
            return this.lockdownClient;
        }

        /// <summary>
        /// Starts the service anew on each call, since a started service takes only one
        /// connection; OpenApp releases the descriptor after it.
        /// </summary>
        private IntPtr GetHouseArrestService()
        {
            IntPtr lockdownClient = this.GetLockdownClient();
            IntPtr houseArrestService;
            lockdownd_error_t E = libiMobileDevice.lockdownd_start_service(lockdownClient, libiMobileDevice.HOUSE_ARREST_SERVICE_NAME, out houseArrestService);
            if (E != lockdownd_error_t.LOCKDOWN_E_SUCCESS)
            {
                throw new iOSException("Lockdown service start failed with code {0} for {1}", E, Uuid);
            }
            
            return houseArrestService;
        }

        /// <summary>
        /// Unlike the house_arrest service, the AFC descriptor is started once and cached in
        /// afcservice, and the finalizer frees it.
        /// </summary>
        private IntPtr GetAFCService()
        {
            IntPtr lockdownClient = this.GetLockdownClient();
            if (this.afcservice == IntPtr.Zero)
            {
                lockdownd_error_t E = libiMobileDevice.lockdownd_start_service(lockdownClient, libiMobileDevice.AFC_SERVICE_NAME, out this.afcservice);
                if (E != lockdownd_error_t.LOCKDOWN_E_SUCCESS)
                {
                    throw new iOSException("Lockdown service start failed with code {0} for {1}", E, Uuid);
                }
            }
            
            return this.afcservice;
        }

        public iOSHouseArrest OpenApp(string appId)
        {
            IntPtr houseArrestClient = IntPtr.Zero;
            IntPtr houseArrestService = this.GetHouseArrestService();
            house_arrest_error_t E = libiMobileDevice.house_arrest_client_new(this.device_handle, houseArrestService, out houseArrestClient);
            // The descriptor is freed before the error check, so it is released whether or not the
            // client was created.
            libiMobileDevice.lockdownd_service_descriptor_free(houseArrestService);
            if (E != house_arrest_error_t.HOUSE_ARREST_E_SUCCESS)
            {
                throw new iOSException("HouseArrest failed with code {0} for {1}", E, Uuid);
            }

            // The returned object owns the house_arrest client and frees it in its Dispose.
            return new iOSHouseArrest(houseArrestClient, appId);
        }

        /// <summary>
        /// Guards both the handler assignment and every handler call in ReportException, so a
        /// handler is never replaced while it runs. The getter reads without the lock.
        /// </summary>
        private static object iOSDeviceExceptionLock = new object();
        private static iOSDeviceExceptionHandlerFunc iOSDeviceExceptionHandler = null;
        private static bool libLoaded=false;
        public static iOSDeviceExceptionHandlerFunc ExceptionHandler
        {
            get
            {
                return iOSDeviceExceptionHandler;
            }
            set
            {
                lock (iOSDeviceExceptionLock)
                {
                    iOSDeviceExceptionHandler = value;
                }
            }
        }

        /// <summary>
        /// False when the static constructor failed to register the device event callback.
        /// </summary>
        public static bool IsServiceAvailable { get { return libLoaded; } }

        /// <summary>
        /// Registers the native event callback once. Any exception from that assignment is
        /// swallowed and leaves libLoaded false, so callers can check IsServiceAvailable instead of
        /// getting a type initialization failure.
        /// </summary>
        static iOSDevice()
        {
          
            try
            {
                libiMobileDevice.HandleDeviceEvent = new ideviceEventCallback(libiMobileDevicedeviceEventCallback);
                libLoaded = true;
                
            }
            catch
            {
                
            }



        }
        private static void libiMobileDevicedeviceEventCallback(idevice_event_t e, IntPtr args)
        {
            // Every native event, arrival or not, is first reported through the exception handler
            // with its type and UDID.
            ReportException(new iOSException("libiMobileDevicedeviceEventCallback event {0} for {1}", e.event_type, e.udid));
            // Only arrivals are forwarded, so EventType here always becomes DeviceAdded. The
            // subscribers are read once, as the last one may leave on another thread meanwhile.
            EventHandler<iOSDeviceEventArgs> deviceAddRemove = DeviceAddRemove;
            if ((deviceAddRemove != null) && (e.event_type == idevice_event_type.IDEVICE_DEVICE_ADD))
            {
                try
                {
                    // The iOSDevice is built inside the try, so a device that cannot be opened is
                    // reported instead of raising the event.
                    deviceAddRemove(null, new iOSDeviceEventArgs()
                    {
                        Device = new iOSDevice(e.udid),
                        EventType = (e.event_type == idevice_event_type.IDEVICE_DEVICE_ADD ? iOSDeviceEventType.DeviceAdded : iOSDeviceEventType.DeviceRemoved)
                    });
                }
                catch (iOSDialogException dex)
                {
                    ReportException(dex);
                }
                catch (iOSPasswordException pwex)
                {
                    ReportException(pwex);
                }
                catch (iOSException iex)
                {
                    ReportException(iex);
                }
                catch (Exception ex)
                {
                    // A subscriber's own exception goes to the handler too; none may reach native code.
                    ReportException(ex);
                }
            }
        }
        /// <summary>
        /// Does nothing when no handler is set. The handler runs under the lock, so a slow handler
        /// delays other reports and any change to ExceptionHandler.
        /// </summary>
        private static void ReportException(Exception ex)
        {
            lock (iOSDeviceExceptionLock)
            {
                if (iOSDeviceExceptionHandler != null)
                    iOSDeviceExceptionHandler(ex);
            }
        }

        /// <summary>
        /// Raised from libiMobileDevicedeviceEventCallback with a null sender, and only for a
        /// device that has already passed Init.
        /// </summary>
        public static event EventHandler<iOSDeviceEventArgs> DeviceAddRemove;

        public static IEnumerable<iOSDevice> DiscoverDevices()
        {
            var devices = new List<iOSDevice>();
            IntPtr deviceList;
            int count;
            
            // On success, deviceList points to count native UDID string pointers, which are freed
            // below after every entry has been read.
            idevice_error_t err = libiMobileDevice.idevice_get_device_list(out deviceList, out count);
            if (err == idevice_error_t.IDEVICE_E_SUCCESS)
            {
                for (int i = 0; i < count; i++)
                {
                    // Entry i sits IntPtr.Size * i bytes into the list. In a 64-bit process, the
                    // third UDID pointer (i = 2) is read at byte 16.
                    string deviceUuid = Marshal.PtrToStringAnsi((IntPtr)Marshal.PtrToStructure(deviceList + IntPtr.Size * i, typeof(IntPtr)));
                    // A device that fails to open is reported and skipped, so the result holds
                    // only devices that completed Init. Exceptions that are not iOSException types
                    // propagate.
                    try
                    {
                        devices.Add(new iOSDevice(deviceUuid));
                    }
                    catch (iOSDialogException dex)
                    {
                        ReportException(dex);
                    }
                    catch (iOSPasswordException pwex)
                    {
                        ReportException(pwex);
                    }
                    catch (iOSException iex)
                    {
                        ReportException(iex);
                    }
                }
                libiMobileDevice.idevice_device_list_free(deviceList);
                
            }
            else
            {
                // On a listing failure, an empty list is returned after the error is reported.
                ReportException(new iOSException("libiMobileDevice.idevice_get_device_list returned error {0}", err));
            }
            return devices;
        }
    }
}
