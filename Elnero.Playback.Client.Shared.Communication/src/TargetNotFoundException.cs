/*
 * Wraps another exception, keeping its message and holding it as the inner exception.
 */
using System;

namespace Elnero.Playback.Client.Shared.Communication
{
    public class TargetNotFoundException : Exception
    {
        public TargetNotFoundException(Exception e) : base(e.Message, e)
        {
        }
    }
}
