/*
 * Checks files against a set of accepted strong-name public keys. GenerateKeyList loads a key-list
 * assembly from its bytes, takes from its static properties the first List<byte[]> as the accepted
 * keys and the first List<string> as file names exempt from checking, then puts the caller's entry
 * key at the front. Validate passes exempt names at once; otherwise it loads the file as an
 * assembly and compares its public key with the list. GenerateKeyList must run first, or both
 * lists are empty and every non-exempt file fails. Deriving from MarshalByRefObject lets Validator
 * create it in another AppDomain and call it through a proxy.
 */
using Elnero.Playback.Client.Shared.Logging;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Security;

namespace Player.Core.Services.Deployment
{
    internal class KeyValidator : MarshalByRefObject
    {
        private static readonly ILogger Logger = LogManager.GetLogger(System.Reflection.MethodInfo.GetCurrentMethod().DeclaringType);

        /// <summary>
        /// Accepted public keys; after GenerateKeyList, index 0 holds the entry key.
        /// </summary>
        private List<byte[]> _keys = new List<byte[]>();

        /// <summary>
        /// File names, without directory, that pass Validate without a key check; matching ignores
        /// case.
        /// </summary>
        private List<string> _exceptions = new List<string>();

        public void GenerateKeyList(string keyListAssemblyPath, byte[] entryKey)
        {
            // Reset both lists so that a repeated call whose type lacks one of the properties
            // keeps nothing from an earlier call.
            this._keys.Clear();
            this._exceptions.Clear();
            // Loaded from a byte array, so the assembly has no file location from which its
            // dependencies could be probed; the handler below supplies them.
            Assembly loadedAssembly = AppDomain.CurrentDomain.Load(File.ReadAllBytes(keyListAssemblyPath));
            AppDomain.CurrentDomain.AssemblyResolve += delegate (object s, ResolveEventArgs args)
            {
                string result = "";
                AssemblyName[] referencedAssemblies = Assembly.GetExecutingAssembly().GetReferencedAssemblies();
                foreach (AssemblyName assemblyName in referencedAssemblies)
                {
                    if (assemblyName.FullName.Substring(0, assemblyName.FullName.IndexOf(",", StringComparison.Ordinal)) == args.Name.Substring(0, args.Name.IndexOf(",", StringComparison.Ordinal)))
                    {
                        result = Path.Combine(Path.GetDirectoryName(keyListAssemblyPath),
                            args.Name.Substring(0, args.Name.IndexOf(",", StringComparison.Ordinal)) + ".dll");
                        break;
                    }
                }
                return Assembly.LoadFrom(result);
            };
            // Looks up the type with the same full name as KeyList inside the loaded assembly;
            // GetValue is passed a null target, so only static properties yield values.
            Type type = loadedAssembly.GetType(typeof(KeyList).FullName);
            PropertyInfo[] properties = type.GetProperties();
            foreach (PropertyInfo property in properties)
            {
                if (property.GetValue(null, null) is List<byte[]> list)
                {
                    this._keys = list;
                    break;
                }
            }
            properties = type.GetProperties();
            foreach (PropertyInfo property in properties)
            {
                if (property.GetValue(null, null) is List<string> exceptions)
                {
                    this._exceptions = exceptions;
                    break;
                }
            }
            // Prepended so that files signed with the entry key always match.
            this._keys.Insert(0, entryKey);
        }

        /// <summary>
        /// Returns true for exempt names or a key found in the list; a missing key raises
        /// SecurityException and any other load failure lands in the bare catch, and both log a
        /// warning and return false.
        /// </summary>
        public bool Validate(string assemblyLocation)
        {
            if (this.IsException(assemblyLocation))
            {
                return true;
            }
            try
            {
                Assembly assembly = Assembly.LoadFrom(assemblyLocation);
                byte[] publicKey = assembly.GetName().GetPublicKey();
                if (publicKey == null || publicKey.Length == 0)
                {
                    throw new SecurityException();
                }
                return this.CompareKeys(assembly.GetName().GetPublicKey());
            }
            catch (SecurityException)
            {
                Logger.WarnFormat("Assembly [{0}] failed key check. Assembly is not strong-named and not in exceptions list.", assemblyLocation);
            }
            catch
            {
                Logger.WarnFormat("Assembly [{0}] failed key check. File is not an assembly and not in exceptions list.", assemblyLocation);
            }
            return false;
        }

        public bool IsException(string fileLocation)
        {
            if (this._exceptions == null || this._exceptions.Count == 0)
            {
                return false;
            }
            foreach (string exception in this._exceptions)
            {
                // Only the file-name part is compared, lowercased, so "C:\app\Foo.DLL" matches an
                // entry "foo.dll".
                if (Path.GetFileName(fileLocation).ToLower() == exception.ToLower())
                {
                    return true;
                }
            }
            return false;
        }

        public bool CompareKeys(byte[] assemblyKey)
        {
            return this.CompareKeys(assemblyKey, this._keys);
        }
        /// <summary>
        /// Byte-by-byte comparison with SequenceEqual; an empty validKeys gives false.
        /// </summary>
        public bool CompareKeys(byte[] assemblyKey, List<byte[]> validKeys)
        {
            foreach (byte[] validKey in validKeys)
            {
                if (validKey.SequenceEqual(assemblyKey))
                {
                    return true;
                }
            }
            return false;
        }
    }
}
