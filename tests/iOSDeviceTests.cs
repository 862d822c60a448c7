using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using Velsavel.Windows.iOS;
using Xunit;

// The library's state is static and every test uses the one device folder.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Velsavel.Windows.iOS.Tests
{
    /// <summary>
    /// Runs the library as a program does, against the stand-in in stubs/ on device folders made
    /// here, under IDEVICE_STUB_DIR (set by test.runsettings).
    /// </summary>
    public class iOSDeviceTests : IDisposable
    {
        const string AppId = "com.example.notes";
        static readonly string Root = Path.GetFullPath(Environment.GetEnvironmentVariable("IDEVICE_STUB_DIR"));
        readonly List<Exception> reported = new List<Exception>();

        public iOSDeviceTests()
        {
            if (Directory.Exists(Root))
                Directory.Delete(Root, true);
            Directory.CreateDirectory(Root);
            iOSDevice.ExceptionHandler = ex => { lock (reported) reported.Add(ex); };
        }

        public void Dispose()
        {
            iOSDevice.ExceptionHandler = null;
        }

        static string Udid(char c) => new string(c, 40);

        List<Exception> Reported()
        {
            lock (reported) return reported.ToList();
        }

        /// <summary>Made beside the folder and moved in, so a device appears whole.</summary>
        static void MakeDevice(char id, string name, string state = null)
        {
            string staging = Root + ".new";
            string documents = Path.Combine(staging, "apps", AppId, "Documents");
            Directory.CreateDirectory(documents);
            File.WriteAllText(Path.Combine(staging, "lockdown"),
                "DeviceName=" + name + "\nProductType=iPhone14,2\nProductVersion=17.5\nHardwarePlatform=t8110\n");
            File.WriteAllText(Path.Combine(documents, "a.txt"), "0123456789");
            File.WriteAllText(Path.Combine(documents, "b.txt"), "hello");
            if (state != null)
                File.WriteAllText(Path.Combine(staging, state), "");
            Directory.Move(staging, Path.Combine(Root, Udid(id)));
        }

        static iOSHouseArrest OpenApp()
        {
            MakeDevice('a', "Ann's iPhone");
            return iOSDevice.DiscoverDevices().Single().OpenApp(AppId);
        }

        async Task WaitForReport(string ending)
        {
            for (int i = 0; i < 100 && !Reported().Any(ex => ex.Message.EndsWith(ending)); i++)
                await Task.Delay(100);
        }

        static string ReadString(Stream stream, int count)
        {
            var buffer = new byte[count];
            return Encoding.ASCII.GetString(buffer, 0, stream.Read(buffer, 0, count));
        }

        [Fact]
        public void IsServiceAvailable_WhenTheNativeLibraryLoads()
        {
            Assert.True(iOSDevice.IsServiceAvailable);
        }

        [Fact]
        public void DiscoverDevices_ReadsPropertiesAndLeavesOutPairingAndLockedDevices()
        {
            MakeDevice('a', "Ann's iPhone");
            MakeDevice('b', "Waiting", "pairing");
            MakeDevice('c', "Locked", "passcode");

            var device = Assert.Single(iOSDevice.DiscoverDevices());

            Assert.Equal(Udid('a'), device.Uuid);
            Assert.Equal("Ann's iPhone", device.DeviceName);
            Assert.Equal("iPhone14,2", device.ProductType);
            Assert.Equal("17.5", device.ProductVersion);
            Assert.Equal("t8110", device.HardwarePlatform);
            Assert.Equal("", device.SerialNumber);
            Assert.Single(Reported().OfType<iOSDialogException>());
            Assert.Single(Reported().OfType<iOSPasswordException>());
        }

        [Fact]
        public async Task DeviceAddRemove_RaisedWithTheDeviceWhenItsFolderAppears()
        {
            var arrived = new TaskCompletionSource<iOSDeviceEventArgs>();
            EventHandler<iOSDeviceEventArgs> handler = (s, e) => arrived.TrySetResult(e);
            EventHandler<iOSDeviceEventArgs> failing = (s, e) => throw new InvalidOperationException("subscriber failed");
            iOSDevice.DeviceAddRemove += handler;
            iOSDevice.DeviceAddRemove += failing;
            try
            {
                MakeDevice('d', "New iPhone");
                var added = await arrived.Task.WaitAsync(TimeSpan.FromSeconds(10));
                Assert.Equal(iOSDeviceEventType.DeviceAdded, added.EventType);
                Assert.Equal(Udid('d'), added.Device.Uuid);
                Assert.Equal("New iPhone", added.Device.DeviceName);

                Directory.Delete(Path.Combine(Root, Udid('d')), true);
                await WaitForReport("IDEVICE_DEVICE_REMOVE for " + Udid('d'));
                Assert.Contains(Reported(), ex => ex.Message == "libiMobileDevicedeviceEventCallback event IDEVICE_DEVICE_ADD for " + Udid('d'));
                Assert.Contains(Reported(), ex => ex.Message == "libiMobileDevicedeviceEventCallback event IDEVICE_DEVICE_REMOVE for " + Udid('d'));
                // A subscriber that throws is reported and kept out of native code.
                Assert.Contains(Reported(), ex => ex.Message == "subscriber failed");

                // A handler that throws on the event thread leaves the process and later events alone.
                iOSDevice.ExceptionHandler = ex => { lock (reported) reported.Add(ex); throw new InvalidOperationException(); };
                MakeDevice('e', "Other iPhone");
                await WaitForReport("IDEVICE_DEVICE_ADD for " + Udid('e'));
                Directory.Delete(Path.Combine(Root, Udid('e')), true);
                await WaitForReport("IDEVICE_DEVICE_REMOVE for " + Udid('e'));
                Assert.Contains(Reported(), ex => ex.Message.EndsWith("IDEVICE_DEVICE_REMOVE for " + Udid('e')));
            }
            finally
            {
                iOSDevice.DeviceAddRemove -= handler;
                iOSDevice.DeviceAddRemove -= failing;
            }
        }

        [Fact]
        public void OpenApp_ListsDocumentsAndRefusesAnUnknownApp()
        {
            MakeDevice('a', "Ann's iPhone");
            var device = iOSDevice.DiscoverDevices().Single();

            using (var app = device.OpenApp(AppId))
            {
                Assert.Equal(new[] { "/Documents/a.txt", "/Documents/b.txt" }, app.ListDocuments().OrderBy(p => p));
                app.Dispose(); // and again by using
            }

            var refused = Assert.Throws<iOSException>(() => device.OpenApp("com.example.missing"));
            Assert.Contains("ApplicationLookupFailed", refused.Message);
        }

        [Fact]
        public void OpenFile_ReadsAndCopiesTheDocumentAndRefusesAMissingOne()
        {
            using (var app = OpenApp())
            {
                using (var stream = app.OpenFile("/Documents/a.txt"))
                {
                    Assert.Equal(10, stream.Length);
                    var copy = new MemoryStream();
                    stream.CopyTo(copy, 4);
                    Assert.Equal("0123456789", Encoding.ASCII.GetString(copy.ToArray()));
                }
                using (var stream = app.OpenFile("/Documents/a.txt"))
                {
                    var buffer = new byte[6];
                    Assert.Equal(4, stream.Read(buffer, 2, 4));
                    Assert.Equal("\0\00123", Encoding.ASCII.GetString(buffer));
                }
                using (var stream = app.OpenFile("/Documents/a.txt"))
                {
                    // The document shrinks on the device after it was opened.
                    File.WriteAllText(Path.Combine(Root, Udid('a'), "apps", AppId, "Documents", "a.txt"), "012");
                    var copy = new MemoryStream();
                    Assert.True(Task.Run(() => stream.CopyTo(copy, 4)).Wait(TimeSpan.FromSeconds(10)));
                    Assert.Equal("012", Encoding.ASCII.GetString(copy.ToArray()));
                }
                var refused = Assert.Throws<iOSException>(() => app.OpenFile("/Documents/missing.txt"));
                Assert.Contains("AFC_E_OBJECT_NOT_FOUND", refused.Message);
            }
        }

        [Fact]
        public void Write_IsReadBackWhenTheDocumentIsOpenedAgain()
        {
            using (var app = OpenApp())
            {
                using (var stream = app.OpenFile("/Documents/b.txt"))
                    stream.Write(Encoding.ASCII.GetBytes("xxNEW"), 2, 3);
                using (var stream = app.OpenFile("/Documents/b.txt"))
                    Assert.Equal("NEWlo", ReadString(stream, 10));
            }
        }

        [Fact]
        public void Seek_FromEachOriginLandsWhereAStreamWould()
        {
            using (var app = OpenApp())
            using (var stream = app.OpenFile("/Documents/a.txt"))
            {
                Assert.Equal(7, stream.Seek(-3, SeekOrigin.End));
                Assert.Equal("789", ReadString(stream, 3));
                Assert.Equal(6, stream.Seek(-4, SeekOrigin.Current));
                Assert.Equal("6", ReadString(stream, 1));
                stream.Position = 2;
                Assert.Equal("2", ReadString(stream, 1));
                Assert.Equal(3, stream.Position);
            }
        }

        [Fact]
        public void Write_ThatFailsOnTheDeviceIsReported()
        {
            using (var app = OpenApp())
            {
                File.CreateSymbolicLink(Path.Combine(Root, Udid('a'), "apps", AppId, "Documents", "full"), "/dev/full");
                using (var stream = app.OpenFile("/Documents/full"))
                {
                    var failed = Assert.Throws<iOSException>(() => stream.Write(new byte[] { 1 }, 0, 1));
                    Assert.Contains("AFC_E_IO_ERROR", failed.Message);
                }
            }
        }
    }
}
