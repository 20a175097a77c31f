/*
 * Class-only, non-inherited attribute that parses its string argument into a Guid key when
 * constructed, so a malformed or null string throws once the attribute is read.
 */
using System;

namespace Elnero.Playback.Shared.Attributes
{
    [AttributeUsage(validOn: AttributeTargets.Class, Inherited = false)]
    public class RequestResponseProviderKeyAttribute : Attribute
    {
        public Guid RequestResponseProviderKey { get; }
        
        public RequestResponseProviderKeyAttribute(string providerKey)
        {
            RequestResponseProviderKey = new Guid(providerKey);
        }
    }
}
