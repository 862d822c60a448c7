/*
 * Carries the device from an arrival event to DeviceAddRemove subscribers.
 */
using System;

namespace Velsavel.Windows.iOS
{
    public class iOSDeviceEventArgs : EventArgs
    {
        public iOSDevice Device { get; set; }
        public iOSDeviceEventType EventType { get; set; }

    }
}
