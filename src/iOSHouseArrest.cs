/*
 * Gives access to one app's Documents folder on a device. The constructor takes a house_arrest
 * client from iOSDevice.OpenApp, and Init sends the VendDocuments command for the app id, checks
 * the reply for an Error entry, then opens an AFC client on the same connection. ListDocuments and
 * OpenFile both use that AFC client, and streams returned by OpenFile share it. Those streams need
 * closing before Dispose frees the AFC and house_arrest clients.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;


namespace Velsavel.Windows.iOS
{
    public class iOSHouseArrest : IDisposable
    {
        private IntPtr houseArrestClient = IntPtr.Zero;
        public string AppId { get; private set; }
        private IntPtr afcClient = IntPtr.Zero;


        internal iOSHouseArrest(IntPtr client, string appId)
        {
            this.AppId = appId;
            this.houseArrestClient = client;
            this.Init();
        }

        /// <summary>
        /// The order is fixed: the command must be answered and its result read before the AFC
        /// client can be opened on the same connection.
        /// </summary>
        private void Init()
        {
            IntPtr result = IntPtr.Zero;

            house_arrest_error_t error = libiMobileDevice.house_arrest_send_command(this.houseArrestClient, "VendDocuments", this.AppId);
            if (error != house_arrest_error_t.HOUSE_ARREST_E_SUCCESS)
            {
                throw new iOSException("HouseArrest send command failed with code {0} for appid {1}", error, this.AppId);
            }
            error = libiMobileDevice.house_arrest_get_result(this.houseArrestClient, out result);
            if (error != house_arrest_error_t.HOUSE_ARREST_E_SUCCESS)
            {
                throw new iOSException("HouseArrest send command failed with code {0} for appid {1}", error, this.AppId);
            }
            // The reply is a dictionary. An Error key means the device refused to vend the app's
            // documents, and its string is carried into the exception message.
            IntPtr errorResult = libiMobileDevice.plist_dict_get_item(result, "Error");
            if (errorResult != IntPtr.Zero)
            {
                IntPtr errorMessagePtr;
                libiMobileDevice.plist_get_string_val(errorResult, out errorMessagePtr);
                string msg = Marshal.PtrToStringAnsi(errorMessagePtr);
                libiMobileDevice.plist_free(errorResult);
                libiMobileDevice.plist_free(result);
                throw new iOSException("HouseArrest VendDocuments command failed with an error for appid {0}, message: {1}",this.AppId, msg);
            }

            afc_error_t afcError = libiMobileDevice.afc_client_new_from_house_arrest_client(this.houseArrestClient, out this.afcClient);
            if (afcError != afc_error_t.AFC_E_SUCCESS)
            {
                libiMobileDevice.plist_free(result);
                throw new iOSException("AFC start failed with code {0} for appid {1}",afcError, this.AppId);                

            }
            // result is freed on every path that continues after reading it, here on success.
            libiMobileDevice.plist_free(result);

        }

        public IEnumerable<string> ListDocuments()
        {
            const string rootDir = "/Documents";
            List<string> files = new List<string>();
            IntPtr directoryList;
            // directoryList comes back as a null-terminated array of native strings, which is
            // walked below until the zero pointer.
            afc_error_t afcError = libiMobileDevice.afc_read_directory(this.afcClient, rootDir, out directoryList);

            if (afcError != afc_error_t.AFC_E_SUCCESS)
            {
                throw new iOSException("AFC read dir failed with code {0} for appid {1}", afcError, this.AppId);
            }
            IntPtr FilenamePtr;
            int i = 0;
            while ((FilenamePtr = (IntPtr)Marshal.PtrToStructure(directoryList + IntPtr.Size * i, typeof(IntPtr))) != IntPtr.Zero)
            {
                
                string fileName = Marshal.PtrToStringAnsi(FilenamePtr);
                // Names are kept as returned and prefixed with the folder, so an entry a.txt
                // becomes /Documents/a.txt.
                string filePath = rootDir + "/" + fileName;
                files.Add(filePath);
                i++;
            }
            
            afcError = libiMobileDevice.afc_dictionary_free(directoryList);
            if (afcError != afc_error_t.AFC_E_SUCCESS)
            {
                throw new iOSException("AFC failed to free dirinfo with code {0} for appid {1}", afcError, this.AppId);
            }
            return files;
        }

        public iOSFileStream OpenFile(string path)
        {
            var mode = afc_file_mode_t.AFC_FOPEN_RW;
            IntPtr fileInfoPtr;
            long handle = 0; 
            long size = 0;
            long time = 0;
            long mtime = 0;
            // The file info is a flat, null-terminated string array of alternating keys and
            // values.
            afc_error_t afcError = libiMobileDevice.afc_get_file_info(this.afcClient, path, out fileInfoPtr);

            if (afcError != afc_error_t.AFC_E_SUCCESS)
            {
                throw new iOSException("AFC get file info failed with code {0} for file {1}", afcError, path);
            }
            List<string> info = new List<string>();
            IntPtr InfoPtr;
            int i = 0;
            while ((InfoPtr = (IntPtr)Marshal.PtrToStructure(fileInfoPtr + IntPtr.Size * i, typeof(IntPtr))) != IntPtr.Zero)
            {
                info.Add(Marshal.PtrToStringAnsi(InfoPtr));
                i++;
            }
           
            if (!info.Contains("st_size"))
            {
                throw new iOSException("AFC failed to get file size code for file {0}", path);
            }
            // A value sits right after its key. For entries st_size, 1024, st_blocks, 8, index 0
            // is st_size, so entry 1 parses to a size of 1024.
            if (!long.TryParse(info[info.IndexOf("st_size") + 1], out size))
            {
                throw new iOSException("AFC failed to parse file size code for file {0}", path);
            }

            // Unlike st_size, a missing or unparsable time field is tolerated and leaves 0.
            if (info.Contains("st_birthtime"))
            {
                long.TryParse(info[info.IndexOf("st_birthtime") + 1], out time);
            }
            if (info.Contains("st_mtime"))
            {
                long.TryParse(info[info.IndexOf("st_mtime") + 1], out mtime);
            }
            
            afcError = libiMobileDevice.afc_dictionary_free(fileInfoPtr);
            if (afcError != afc_error_t.AFC_E_SUCCESS)
            {
                throw new iOSException("AFC failed to free fileinfo with code {0} for file {1}", afcError, path);
            }

            // The info array is freed before opening, so a failed open leaves nothing allocated
            // from the lookup.
            afcError = libiMobileDevice.afc_file_open(this.afcClient, path, mode, out handle);
            if (afcError != afc_error_t.AFC_E_SUCCESS)
            {
                throw new iOSException("AFC failed open file with code {0} for file {1}", afcError, path);
            }

            // size becomes the stream's fixed Length, which bounds CopyTo.
            return iOSFileStream.Create(this.afcClient,  handle, size);

        }

        /// <summary>
        /// Frees the AFC client first, then the house_arrest client it runs on. Zeroing each handle
        /// makes a second call do nothing.
        /// </summary>
        public void Dispose()
        {
            if (this.afcClient != IntPtr.Zero)
            {
                libiMobileDevice.afc_client_free(this.afcClient);
                this.afcClient = IntPtr.Zero;
            }
            if (this.houseArrestClient != IntPtr.Zero)
            {
                libiMobileDevice.house_arrest_client_free(this.houseArrestClient);
                this.houseArrestClient = IntPtr.Zero;
            }
        }
    }
}
