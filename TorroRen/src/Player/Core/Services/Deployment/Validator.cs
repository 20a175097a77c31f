/*
 * Verifies that every file under a base directory is accepted by a KeyValidator. Initialise
 * unloads any earlier AppDomain, creates a fresh one, builds a KeyValidator inside it, checks that
 * the key-list assembly carries exactly the entry executable's public key, and then has the
 * KeyValidator build its key list. Validate walks the directory tree and throws SecurityException
 * at the first file that fails. Initialise must run before Validate, because it sets keyValidator;
 * Close unloads the domain, and with it every assembly loaded during the checks.
 */
using Elnero.Playback.Client.Shared.Logging;
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Security;

namespace Player.Core.Services.Deployment
{
    internal class Validator
    {
        private static readonly ILogger logger = LogManager.GetLogger(System.Reflection.MethodInfo.GetCurrentMethod().DeclaringType);

        private AppDomain appDomain;
        private KeyValidator keyValidator;
        private string baseDirectory;

        public Validator(string baseDirectory)
        {
            if (baseDirectory == null)
            {
                throw new ArgumentNullException("baseDirectory");
            }
            if (baseDirectory == string.Empty)
            {
                throw new ArgumentException("baseDirectory cannot be empty");
            }
            this.baseDirectory = baseDirectory;
        }
        public Version Initialise()
        {
            this.Close();
            string name = Assembly.GetExecutingAssembly().GetName().Name;
            string path = Path.Combine(this.baseDirectory, name);
            // "dir/Name" becomes "dir/Name.dll"; the suffix check looks for "dll" without a dot.
            if (!path.EndsWith("dll"))
            {
                path += ".dll";
            }
            this.appDomain = AppDomain.CreateDomain(Guid.NewGuid().ToString());
            BindingFlags bindingAttr = BindingFlags.CreateInstance | BindingFlags.Instance | BindingFlags.Public;
            // KeyValidator is a MarshalByRefObject, so Unwrap yields a proxy and its calls,
            // including every assembly load, run in the new domain.
            System.Runtime.Remoting.ObjectHandle objectHandle = this.appDomain.CreateInstance(name, typeof(KeyValidator).FullName, false,
                bindingAttr, null, null, null, null);
            this.keyValidator = (KeyValidator)objectHandle.Unwrap();
            try
            {
                // Reads the key-list assembly's name and key from the file without loading it into
                // this domain.
                AssemblyName assemblyName = AssemblyName.GetAssemblyName(path);
                byte[] publicKey = Assembly.GetEntryAssembly().GetName().GetPublicKey();
                if (publicKey == null || publicKey.Length == 0)
                {
                    throw new SecurityException("The executable is not strong-named");
                }
                byte[] publicKey2 = assemblyName.GetPublicKey();
                if (publicKey2 == null || publicKey2.Length == 0)
                {
                    throw new SecurityException(string.Format("The key assembly [{0}] is not strong-named", name));
                }
                // The key-list assembly is trusted only when its key equals the executable's;
                // otherwise SecurityException is thrown and no key list is built.
                if (this.keyValidator.CompareKeys(publicKey2, new List<byte[]>
				{
					publicKey
				}))
                {
                    this.keyValidator.GenerateKeyList(path, publicKey);
                }
                else
                {
                    throw new SecurityException(string.Format("Public key mismatch on assembly [{0}]", name));
                }
                // The key-list assembly's version is returned to the caller.
                return assemblyName.Version;
            }
            catch (Exception ex)
            {
                logger.Error("Unexpected error generating key list", ex);
                // Logged and rethrown, so callers receive the original exception.
                throw;
            }
        }
        public void Close()
        {
            if (this.appDomain != null)
            {
                AppDomain.Unload(this.appDomain);
                // Cleared so a second Close, or the Close at the start of Initialise, does
                // nothing.
                this.appDomain = null;
            }
        }
        public void Validate()
        {
            this.Validate(this.baseDirectory);
        }
        private void Validate(string sourceDirectory)
        {
            // Files are checked before subdirectories, depth first; the first failing file throws
            // and stops the walk.
            DirectoryInfo directoryInfo = new DirectoryInfo(sourceDirectory);
            FileInfo[] files = directoryInfo.GetFiles();
            for (int i = 0; i < files.Length; i++)
            {
                FileInfo fileInfo = files[i];
                logger.DebugFormat("Validating file [{0}]", fileInfo.Name);
                if (!this.ValidateAssembly(fileInfo.FullName))
                {
                    throw new SecurityException(string.Format("Assembly [{0}] failed key check", fileInfo.Name));
                }
                logger.DebugFormat("File [{0}] passed verification", fileInfo.Name);
            }
            DirectoryInfo[] directories = directoryInfo.GetDirectories();
            for (int i = 0; i < directories.Length; i++)
            {
                DirectoryInfo directoryInfo2 = directories[i];
                this.Validate(directoryInfo2.FullName);
            }
        }
        internal bool ValidateAssembly(string assemblyLocation)
        {
            return this.keyValidator.Validate(assemblyLocation);
        }
    }
}
