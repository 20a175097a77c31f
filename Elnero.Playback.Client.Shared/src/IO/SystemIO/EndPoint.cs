/*
 * Endpoint factory type that SystemIO.Provider names for IO.Provider to create; it takes a file
 * path and implements IEndPoint.
 */
using System;
using Elnero.Playback.Client.Shared.IO;
using SIO = System.IO;

namespace Elnero.Playback.Client.Shared.IO.SystemIO {
    public class EndPoint : IEndPoint {
        public System.Net.EndPoint Create(string filePath)
        {
            throw new System.NotImplementedException();
        }
    }
}
