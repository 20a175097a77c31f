/*
 * Decides whether a requested CEF version can run on the current operating system, and if it
 * cannot, returns a fallback version through the out parameter. On Windows, versions newer than
 * 109 need an OS major version of at least 10. On Unix, versions newer than 110 need an OS major
 * version above 16. Any other platform is accepted.
 */
using System;

namespace Player.Core.Services.Deployment
{
    public class CefCompatibilityChecker
    {
        public static bool IsCompatible( string cefVersion, out string compatibleVersion )
        {
            // Set first so that every true result reports the requested version unchanged.
            compatibleVersion = cefVersion;

            // Parsing throws on a null or malformed string, and on a single component such as
            // "110".
            var cefMajor = new Version( cefVersion ).Major;

            switch ( Environment.OSVersion.Platform )
            {
                case PlatformID.Win32Windows:
                case PlatformID.Win32NT:

                    if ( cefMajor <= 109 )
                        return true;

                    if ( new Version( OSInfo.Version ).Major >= 10 )
                        return true;

                    compatibleVersion = "109.0.5414.120";
                    return false;

                case PlatformID.Unix:

                    if ( cefMajor <= 110 )
                        return true;

                    if ( new Version( OSInfo.Version ).Major > 16 )
                        return true;

                    compatibleVersion = "110.0.5481.104";
                    return false;

                default:
                    return true;
            }
        }
    }
}
