/*
 * Pairs a source id with a name; both are set once in the constructor.
 */
using System;

namespace Elnero.Playback.Client.Shared.EventLog.Models
{
    public class EventSource
    {
        public Guid SourceID { get; }
        public string Name { get;}

        public EventSource(Guid sourceID, string name)
        {
            SourceID = sourceID;
            Name = name;
        }
    }
}
