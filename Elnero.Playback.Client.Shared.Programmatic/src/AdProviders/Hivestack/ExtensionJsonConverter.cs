/*
 * Parses Hivestack's candidate creative JSON, an array of objects, into CandidateCreative items.
 * Each item holds its media URL and any forward-and-store settings read from its
 * creative_properties object. The private attribute class mirrors the provider's field names, and
 * ToInternalModel copies them onto the shared ForwardAndStoreAttributes model.
 */
using System.Collections.Generic;
using Elnero.Playback.Client.Shared.Programmatic.Models;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Elnero.Playback.Client.Shared.Programmatic.AdProviders.Hivestack
{
    public class ExtensionJsonConverter
    {
        public static IEnumerable<CandidateCreative> DeserializeCandidateCreativeRequest(string jsonResponse)
        {
            var output = new List<CandidateCreative>();
            // The reply must be a JSON array at its root; JArray.Parse throws on anything else,
            // and the exception reaches the caller.
            var jsonParsed = JArray.Parse(jsonResponse);

            foreach (var jObject in jsonParsed)
            {
                // When creative_properties is absent, the null-conditional yields null and
                // ToInternalModel returns null, so that creative carries no forward-and-store
                // data.
                var forwardAndStore = ToInternalModel(jObject["creative_properties"]?.ToObject<ForwardAndStoreHivestackAttributes>());
                
                var candidateCreative =  new CandidateCreative
                {
                    MediaUrl = jObject["url"].Value<string>(),
                    ForwardAndStore = forwardAndStore
                };
                output.Add(candidateCreative);
            }

            return output;
        }

        private static ForwardAndStoreAttributes ToInternalModel(ForwardAndStoreHivestackAttributes attributes)
        {
            if (attributes == null)
            {
                return null;
            }
            
            // FtpPath becomes FtpServerUrl and PlayerLocalFolder becomes LocalFolder; the other
            // names carry over unchanged.
            return new ForwardAndStoreAttributes
            {
                LocalFolder = attributes.PlayerLocalFolder,
                FtpServerUrl = attributes.FtpPath,
                FtpFolder = attributes.FtpFolder,
                FtpPassword = attributes.FtpPassword,
                FtpUsername = attributes.FtpUsername
            };
        }

        private class ForwardAndStoreHivestackAttributes
        {
            public string FtpPath { get; set; }
            public string FtpUsername { get; set; }
            public string FtpPassword { get; set; }
            public string PlayerLocalFolder { get; set; }
            public string FtpFolder { get; set; }
        }
    }
}
