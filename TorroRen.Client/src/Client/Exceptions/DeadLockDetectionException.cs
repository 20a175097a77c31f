/*
 * An Exception subclass that only passes its message to the base Exception constructor.
 */
using System;

namespace TorroRen.Client.Exceptions
{
    public class DeadLockDetectionException : Exception
    {
        public DeadLockDetectionException(string message) : base(message)
        {
        }
    }
}
