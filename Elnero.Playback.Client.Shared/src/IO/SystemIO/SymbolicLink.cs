/*
 * ISymbolicLink implementation that SystemIO.Provider names for IO.Provider to create. The
 * IO.SymbolicLink facade forwards its delete, exists, create and validity calls here.
 */
using System;
using Elnero.Playback.Client.Shared.IO;

namespace Elnero.Playback.Client.Shared.IO.SystemIO {
    public class SymbolicLink : ISymbolicLink {
        public void Delete(Uri uri)
        {
            throw new NotImplementedException();
        }

        public bool Exists(Uri uri)
        {
            throw new NotImplementedException();
        }

        public void Create(Uri from, Uri to)
        {
            throw new NotImplementedException();
        }

        public bool IsValid(Uri symlinkFile, Uri sourceFile)
        {
            throw new NotImplementedException();
        }
    }
}
