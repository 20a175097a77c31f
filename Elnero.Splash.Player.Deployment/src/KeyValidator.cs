/*
 * Decides whether an assembly file may be accepted, by checking it against a list of allowed
 * public keys and a list of exempt file names. GenerateKeyList must run first: it loads a key list
 * assembly from its bytes, reads a static byte-array list and a string list from its KeyList type,
 * and puts the caller's entry key at the front of the key list. Validate then passes exempt names
 * straight through. Any other file needs a nonempty public key, a forced strong-name signature
 * check and an exact match with one listed key.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Security;
using System.Security.Cryptography;
using System.IO;
using System.Security.Cryptography.X509Certificates;
using Elnero.Playback.Client.Shared.Logging;

namespace Elnero.Splash.Player.Deployment
{
    internal class KeyValidator:MarshalByRefObject
    {
        private static readonly Elnero.Playback.Client.Shared.Logging.ILogger logger = Elnero.Playback.Client.Shared.Logging.LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        /// <summary>
        /// Both lists are replaced by the ones read from the loaded type, so the Clear calls only
        /// matter when no matching property is found.
        /// </summary>
        List<byte[]> keys = new List<byte[]>();
        List<string> exceptions = new List<string>();

        [DllImport("mscoree.dll", CharSet = CharSet.Unicode)]
        [return: MarshalAs(UnmanagedType.U1)]
        private static extern bool StrongNameSignatureVerificationEx(string wszFilePath, [MarshalAs(UnmanagedType.U1)] bool fForceVerification, [MarshalAs(UnmanagedType.U1)] ref bool pfWasVerified);

        public void GenerateKeyList(string keyListAssemblyPath, byte[] entryKey)
        {
            keys.Clear();
            exceptions.Clear();

            byte[] keyListAssemblyBytes = File.ReadAllBytes(keyListAssemblyPath);
            Assembly keyListAssembly = AppDomain.CurrentDomain.Load(keyListAssemblyBytes);

            // Resolves dependencies of the key list assembly: when the requested simple name (text
            // before the first comma) is one this assembly references, the DLL of that name is
            // loaded from the key list's folder. Each call adds another handler.
            AppDomain.CurrentDomain.AssemblyResolve += (s, args) =>
            {
                string assemblyPath = "";
                foreach(AssemblyName assemblyName in Assembly.GetExecutingAssembly().GetReferencedAssemblies())
                {
                    if (assemblyName.FullName.Substring(0, assemblyName.FullName.IndexOf(",")) == args.Name.Substring(0, args.Name.IndexOf(",")))
                    {
                        assemblyPath = Path.Combine(Path.GetDirectoryName(keyListAssemblyPath), args.Name.Substring(0, args.Name.IndexOf(",")) + ".dll");
                        break;
                    }
                }
                return Assembly.LoadFrom(assemblyPath);
            };

            // The loaded assembly must define a type with the same full name as the local KeyList;
            // GetValue(null, null) reads static properties.
            Type keyListType = keyListAssembly.GetType(typeof(KeyList).FullName);

            // The first property whose value is a List<byte[]> becomes the key list.
            foreach (PropertyInfo propertyInfo in keyListType.GetProperties())
            {
                List<byte[]> list = propertyInfo.GetValue(null, null) as List<byte[]>;
                if (list != null)
                {
                    keys = list;
                    break;
                }
            }
            foreach (PropertyInfo propertyInfo in keyListType.GetProperties())
            {
                List<string> list = propertyInfo.GetValue(null, null) as List<string>;
                if (list != null)
                {
                    exceptions = list;
                    break;
                }
            }

            // Index 0 makes the entry key the first one compared; this changes the list instance
            // returned by the property.
            keys.Insert(0, entryKey);

        }

        public bool Validate(string assemblyLocation)
        {
            if (IsException(assemblyLocation))
                return true;

            try
            {
                Assembly assembly = Assembly.LoadFrom(assemblyLocation);
                byte[] assemblyKey = assembly.GetName().GetPublicKey();
                if (assemblyKey == null || assemblyKey.Length == 0)
                    throw new SecurityException();
                bool wasVerified = false;
                // Passing true forces the signature check even for assemblies registered to skip
                // verification.
                if (!StrongNameSignatureVerificationEx(assemblyLocation, true, ref wasVerified))
                    throw new SecurityException();
                return CompareKeys(assembly.GetName().GetPublicKey());

            }
            catch (SecurityException)
            {
                // Reached for both a missing public key and a failed signature check.
                logger.WarnFormat("Assembly [{0}] failed key check. Assembly is not strong-named and not in exceptions list.", assemblyLocation);
            }
            catch (Exception)
            {
                // Any other failure, such as a file that cannot be loaded as an assembly, ends
                // here and yields false.
                logger.WarnFormat("Assembly [{0}] failed key check. File is not an assembly and not in exceptions list.", assemblyLocation);
            }

            return false;
        }

        /// <summary>
        /// Matches by file name only, ignoring the directory and case, so "C:\x\Foo.DLL" matches
        /// "foo.dll".
        /// </summary>
        public bool IsException(string fileLocation)
        {
            if (exceptions == null || exceptions.Count == 0)
                return false;

            foreach (string item in exceptions)
                if (Path.GetFileName(fileLocation).ToLower() == item.ToLower())
                    return true;
            return false;
        }

        public bool CompareKeys(byte[] assemblyKey)
        {
            return CompareKeys(assemblyKey, keys);
        }

        /// <summary>
        /// Null entries and a null assemblyKey never match, and an empty list returns false.
        /// </summary>
        public bool CompareKeys(byte[] assemblyKey, List<byte[]> validKeys)
        {
            foreach (byte[] key in validKeys)
            {
                if (key != null && assemblyKey != null && key.SequenceEqual(assemblyKey))
                    return true;
            }

            return false;
        }


    }
}
