/*
 * Collects forward-and-store settings from the extension elements of a VAST response. An extension
 * is read only if one of its attributes is type with the value hivestack-attributes, both compared
 * without regard to case. Its child elements named ftppath, ftpfolder, playerlocalfolder,
 * ftppassword and ftpusername fill the matching properties of one shared result.
 */
using System.Collections.Generic;
using Elnero.Playback.Client.Shared.Programmatic.Models;
using Elnero.Playback.Client.Shared.Programmatic.Vast.Models;

namespace Elnero.Playback.Client.Shared.Programmatic.AdProviders.Hivestack
{
    public class VastExtensionXmlConverter
    {
        public static ForwardAndStoreAttributes Convert(IEnumerable<Extensions_typeExtension> extensions)
        {
            // A result object is returned even when no extension matches; in that case all its
            // properties keep their default values.
            var output = new ForwardAndStoreAttributes();
 
            foreach (var extension in extensions)
            {
                // Every extension writes into the same object, so a later matching extension
                // overwrites values set by an earlier one.
                Convert(extension, output);
            }

            return output;
        }

        private static void Convert(Extensions_typeExtension extension, ForwardAndStoreAttributes output)
        {
            // An extension that lacks either its attributes or its child elements is skipped.
            if (extension.AnyAttr == null || extension.Any == null)
            {
                return;
            }
            
            foreach (var typeAttribute in extension.AnyAttr)
            {
                if (typeAttribute.Name.ToLower() == "type"
                    && typeAttribute.Value.ToLower() == "hivestack-attributes")
                {
                    foreach (var hivestackAttribute in extension.Any)
                    {
                        switch (hivestackAttribute.Name.ToLower())
                        {
                            case "ftppath":
                                output.FtpServerUrl = hivestackAttribute.InnerText;
                                // continue moves on to the next child element. Names not listed
                                // fall through the switch and are ignored.
                                continue;
                            case "ftpfolder":
                                output.FtpFolder = hivestackAttribute.InnerText;
                                continue;
                            case "playerlocalfolder":
                                output.LocalFolder = hivestackAttribute.InnerText;
                                continue;
                            case "ftppassword":
                                output.FtpPassword = hivestackAttribute.InnerText;
                                continue;
                            case "ftpusername":
                                output.FtpUsername = hivestackAttribute.InnerText;
                                continue;
                        }
                    }
                }
            }
        }
    }
}
