/*
 * Base exception for device errors, whose message is built by string.Format from the given
 * arguments.
 */
using System;

namespace Velsavel.Windows.iOS
{
    public class iOSException : Exception
    {
        public iOSException(string message, params object[] args)
            : base(string.Format(message, args))
        {

        }
    }
}
