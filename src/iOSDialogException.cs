/*
 * Signals that lockdown is waiting for the user to answer the device's pairing prompt.
 */
namespace Velsavel.Windows.iOS
{
    public class iOSDialogException : iOSException
    {
        public iOSDialogException()
            : base("Can not complete due to waiting on user response")
        {

        }
    }
}
