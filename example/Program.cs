using System;
using System.Linq;
using Velsavel.Windows.iOS;

// Usage: Example <appId> <document> [text to write into the document]
Console.WriteLine("IsServiceAvailable: " + iOSDevice.IsServiceAvailable);
iOSDevice.ExceptionHandler = ex => Console.WriteLine("reported: " + ex.Message);
iOSDevice.DeviceAddRemove += (sender, e) => Console.WriteLine("arrived: " + e.Device.DeviceName);

foreach (var device in iOSDevice.DiscoverDevices())
{
    Console.WriteLine("device " + device.Uuid);
    foreach (var property in typeof(iOSDevice).GetProperties().Where(p => p.PropertyType == typeof(string)))
        Console.WriteLine("  " + property.Name + ": " + property.GetValue(device));

    using (var app = device.OpenApp(args[0]))
    {
        foreach (var document in app.ListDocuments())
            Console.WriteLine("  document " + document);

        string path = "/Documents/" + args[1];
        if (args.Length > 2)
        {
            using (var stream = app.OpenFile(path))
            {
                var text = System.Text.Encoding.UTF8.GetBytes(args[2]);
                stream.Write(text, 0, text.Length);
            }
        }
        using (var stream = app.OpenFile(path))
        {
            Console.WriteLine("  " + path + " (" + stream.Length + " bytes):");
            stream.CopyTo(Console.OpenStandardOutput(), 4096);
            Console.WriteLine();
        }
    }
}
