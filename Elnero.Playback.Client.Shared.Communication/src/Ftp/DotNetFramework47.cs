using System;

namespace Elnero.Playback.Client.Shared.Communication.Ftp
{
    public static class DotNetFramework47
    {
        /// <summary>
        /// True on a runtime of .NET Framework 4.7 or later (or a Mono matching it): System.ValueTuple
        /// moved into mscorlib with 4.7.
        /// </summary>
        public static bool IsInstalled
        {
            get { return Type.GetType("System.ValueTuple, mscorlib", false) != null; }
        }
    }
}
