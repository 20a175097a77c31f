/*
 * JSON request body that lists the slave zone IDs to request ads for.
 */
using System.Collections.Generic;

namespace Elnero.Playback.Client.Shared.Programmatic.AdProviders.GenericVast.Models
{
    public class AdRequestContent
    {
        public List<System.Guid> Unit_uuids { get; set; }
    }
}
