/*
 * Maps the process's pointer size to a ProcessType: 4-byte pointers give x86, 8-byte pointers give
 * x64, and any other size throws.
 */
using System;

namespace Elnero.Splash.Player.Deployment
{
    public static class ProcessTypeHelper
    {
        public static TorroRen.Common.ProcessType GetCurrentProcessType()
        {
            if (IntPtr.Size == 4)
                return TorroRen.Common.ProcessType.x86;
            else if (IntPtr.Size == 8)
                return TorroRen.Common.ProcessType.x64;
            throw new Exception("Process type not supported.");
        }
    }
}
