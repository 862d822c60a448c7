/*
 * Exposes one open AFC file as a Stream, with every Read, Write and position call going straight
 * to the device through the shared AFC client and the file handle. The mode flags chosen at
 * creation decide CanRead and CanWrite and gate Read and Write. Length is the size captured when
 * the file was opened. Dispose closes the file handle but leaves the AFC client, which belongs to
 * the iOSHouseArrest that created the stream.
 */
using System;
using System.IO;

namespace Velsavel.Windows.iOS
{
    public class iOSFileStream : Stream
    {
        public const int READFLAG = 1;
        public const int WRITEFLAG = 2;

        /// <summary>
        /// Borrowed from iOSHouseArrest, and it must outlive this stream, since Dispose still calls
        /// afc_file_close on it.
        /// </summary>
        private IntPtr _afcClient;
        
        /// <summary>
        /// Native file handle, where 0 marks it closed, so a second Dispose skips afc_file_close.
        /// </summary>
        private long _handle;
        private long _length;
        private int _fileModeFlags;

        private iOSFileStream(IntPtr afcClient, long handle, long length, int modeFlags)
        {
            this._afcClient = afcClient;
            this._handle = handle;
            this._length = length;
            this._fileModeFlags = modeFlags;
        }


        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                if (this._handle != 0)
                {
                    libiMobileDevice.afc_file_close(this._afcClient, this._handle);
                    this._handle = 0;
                }
            }

            base.Dispose(disposing);
        }

        public override void Flush()
        {
            
        }

        public override int Read(byte[] buffer, int offset, int count)
        {
            if ((this._fileModeFlags & READFLAG) == 0)
                throw new iOSException("Steam not open for reading");

            byte[] tmpBuffer;
            // With offset 0, the device writes straight into the caller's buffer. Otherwise it
            // writes into a temporary array of count bytes, which is copied to the offset
            // afterwards.
            if (offset == 0)
            {
                tmpBuffer = buffer;
            }
            else
            {
                tmpBuffer = new byte[count];
            }

            uint requestbytes = (uint)count;
            uint receivedbytes;

            afc_error_t E = libiMobileDevice.afc_file_read(this._afcClient, this._handle, tmpBuffer, requestbytes, out receivedbytes);
            if (E != afc_error_t.AFC_E_SUCCESS)
            {
                throw new iOSException("AFC read failed with code {0}", E);
            }

            if (tmpBuffer != buffer)
            {
                // Only the bytes actually received are copied. For offset 10 and count 100 with 60
                // bytes received, buffer[10..69] is filled and 60 is returned.
                Buffer.BlockCopy(tmpBuffer, 0, buffer, offset, (int)receivedbytes);
            }

            return (int)receivedbytes;
        }

        public override long Seek(long offset, SeekOrigin origin)
        {
            // SeekOrigin's members have the native whence codes' numbers: SEEK_SET 0, SEEK_CUR 1,
            // SEEK_END 2.
            libiMobileDevice.afc_file_seek(this._afcClient, this._handle, offset, (int)origin);

            // The new position, as the device reports it.
            return this.Position;
        }

        public override void SetLength(long value)
        {
            
        }

        public override void Write(byte[] buffer, int offset, int count)
        {
            if ((this._fileModeFlags & WRITEFLAG) == 0)
                throw new iOSException("Steam not open for reading");

            byte[] tmpBuffer;
            if (offset == 0)
            {
                tmpBuffer = buffer;
            }
            else
            {
                tmpBuffer = new byte[count];
                // A nonzero offset is copied to a fresh array, because the native call takes the
                // array from its start.
                Buffer.BlockCopy(buffer, offset, tmpBuffer, 0, count);
            }

            uint byteswritten;
            uint requestbytes = (uint)count;

            afc_error_t E = libiMobileDevice.afc_file_write(this._afcClient, this._handle, tmpBuffer, requestbytes, out byteswritten);
            if (E != afc_error_t.AFC_E_SUCCESS)
            {
                throw new iOSException("AFC write failed with code {0}", E);
            }
        }

        public override bool CanRead
        {
            get { return (this._fileModeFlags & READFLAG) != 0; }
        }
        public override bool CanSeek
        {
            get { return false; }
        }

        public override bool CanTimeout
        {
            get { return false; }
        }

        public override bool CanWrite
        {
            get { return (this._fileModeFlags & WRITEFLAG) != 0; }
        }

        public override long Length
        {
            get { return this._length; }
        }

        public override long Position
        {
            get
            {
                long position = 0;
                // Asks the device for the handle's current offset, so every read of Position is a
                // native round trip.
                libiMobileDevice.afc_file_tell(this._afcClient, this._handle, out position);
                return position;
            }
            set
            {
                this.Seek(value, SeekOrigin.Begin);
                
            }
        }


        /// <summary>
        /// Copies exactly the length recorded at open time and clamps the last chunk. With length
        /// 10000 and bufferSize 4096, it reads 4096, 4096, then 1808 bytes.
        /// </summary>
        public void CopyTo(Stream destination, int bufferSize)
        {
            byte[] buffer = new byte[bufferSize];
            int bytesCopied = 0;
            int numBytesRead = 0;

            while (bytesCopied < this._length)
            {
                int bytesToRead;
                if ((this._length - bytesCopied) < bufferSize)
                {
                    bytesToRead = (int)(this._length - bytesCopied);
                }
                else
                {
                    bytesToRead = bufferSize;
                }
                numBytesRead = this.Read(buffer, 0, bytesToRead);
                if (numBytesRead == 0)
                {
                    // The file ended before the length at open time, e.g. it shrank on the device.
                    break;
                }
                bytesCopied += numBytesRead;

                destination.Write(buffer, 0, numBytesRead);
            }

        }

        /// <summary>
        /// Defaults to read and write, which matches OpenFile opening files in read-write mode.
        /// </summary>
        internal static iOSFileStream Create(IntPtr afcClient, long handle, long length, int flags = READFLAG | WRITEFLAG)
        {
            return new iOSFileStream(afcClient, handle, length, flags);
        }
    }
}
