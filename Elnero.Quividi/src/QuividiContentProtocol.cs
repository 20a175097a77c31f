/*
 * Builds the JSON text messages that tell a remote server when a design's clip starts and stops,
 * and checks the server's replies. Start and stop messages carry the same clip id, taken from the
 * design's "name" attribute or its DesignID and cut to 64 characters. The start message also
 * carries an "extra" object with the design id and, when present, the booking id.
 */
using Newtonsoft.Json.Linq;
using TorroRen.Playlist.Interfaces;

namespace Elnero.Quividi.Quividi
{
    public class QuividiContentProtocol
    {
        public string Name
        {
            get { return "quividicontent"; }
        }

        public string EncodeDesignStart(IExecution execution)
        {
            JObject extra = execution.BookingID == null
                ? new JObject {{"designid", execution.Design.DesignID}}
                : new JObject {{"bookingid", execution.BookingID.ToString()}, {"designid", execution.Design.DesignID}};
            
            var data = new JObject
                {{"type", "start"}, {"clipid", GetClipIDFromExecution(execution)}, {"extra", extra}};

            return data.ToString();
        }

        private static string GetClipIDFromExecution(IExecution execution)
        {
            string name;
            if (!execution.Design.Attributes.TryGetValue("name", out name))
                name = execution.Design.DesignID.ToString();
            // For example, a 70-character name keeps only its first 64 characters, so two names
            // sharing that prefix produce the same clip id.
            if (name.Length > 64) name = name.Substring(0, 64);

            return name;
        }

        public string EncodeDesignEnd(IExecution execution)
        {
            var data = new JObject
            {
                {"type", "stop"},
                {"clipid", GetClipIDFromExecution(execution)}
            };
            return data.ToString();
        }

        public string HandleResponse(string response)
        {
            // A reply with no "status" field casts to null, which is not "ok", so it is returned
            // whole. Only an "ok" status yields an empty string.
            if ((string)JToken.Parse(response)["status"] == "ok")
                return "";
            else
                return response;
        }
    }
}
