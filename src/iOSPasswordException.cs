/*
 * Signals that lockdown refused the session because the device is protected by a passcode.
 */
namespace Velsavel.Windows.iOS
{
    public class iOSPasswordException : iOSException
    {
        public iOSPasswordException()
            : base("Can not complete due to the device being password protected")
        {

        }
    }
}
