/*
 * Places a System.Windows.Forms.dll next to the running assembly on Ubuntu 20.04 when none is
 * there yet. Resolve first checks for an existing dll and then checks the OS. Only after both
 * checks pass does it copy an embedded zip resource into the assembly's directory, extract that
 * zip's file entries beside it and delete the zip. IsOsUbuntu20 decides the OS question by reading
 * /etc/os-release through bash.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using ICSharpCode.SharpZipLib.Core;
using ICSharpCode.SharpZipLib.Zip;
using Elnero.Playback.Client.Shared.IO;
using Hyena;
using File = Elnero.Playback.Client.Shared.IO.File;

namespace Elnero.Playback.Client.Shared.Helpers.Mono.System.Windows.Forms.Resolver
{
    /// <summary>
    /// Resolves the JPEG resource issue of Mono's System.Windows.Forms
    /// by replacing the System.Windows.Forms.dll with an embedded precompiled version.
    ///
    /// Only applied on Ubuntu 20.04.
    /// </summary>
    public class MonoJpegIssueResolver
    {
        /// <summary>
        /// Turns the CodeBase URI into a local directory. Clearing Fragment and Query keeps '#' or
        /// '?' text out of the path, and unescaping turns "/opt/my%20app/x.dll" into "/opt/my
        /// app/x.dll", giving "/opt/my app".
        /// </summary>
        private static string AssemblyDirectory
        {
            get
            {
                var uriBuilder = new UriBuilder(Assembly.GetExecutingAssembly().CodeBase) { Fragment = null, Query = null };
                string directoryFullName = Uri.UnescapeDataString(uriBuilder.Path);
                return Path.GetDirectoryName(directoryFullName);
            }
        }

        /// <summary>
        /// Returns false when the dll already exists or the OS is not Ubuntu 20.04. Returns true
        /// after writing and extracting, and throws IOException when the resource or the os-release
        /// content is missing. The cheap file check runs before the OS check so that no process is
        /// started once the dll is in place.
        /// </summary>
        public static bool Resolve()
        {
            string ns = typeof(MonoJpegIssueResolver).Namespace;      // IMPORTANT: Path/Namespace needs to match!
            string currentDirectory = AssemblyDirectory;
            string zipFilePath = Path.Combine(currentDirectory, "System.Windows.Forms.zip");

            #region Misc - Check if conditions are met

            // Only if 'System.Windows.Forms.dll' is not in the current directory
            bool sysWinFormDllFileExists = File.Exists(new Uri(Path.Combine(currentDirectory, "System.Windows.Forms.dll")));
            if (sysWinFormDllFileExists)
                return false;

            // Ubuntu 20.04
            if (!IsOsUbuntu20())
                return false;
            
            #endregion
            
            #region Save Zip file including *.dll into the respective plugin-folder

            // The resource name is the class namespace plus the file name, for example
            // "Elnero.Playback.Client.Shared.Helpers.Mono.System.Windows.Forms.Resolver.System.Windows.Forms.zip".
            using (Stream stream = Assembly.GetExecutingAssembly().GetManifestResourceStream($"{ns}.System.Windows.Forms.zip"))
            {
                if (stream == null || stream == Stream.Null)
                    throw new IOException($"Could not find embedded resource {ns}.System.Windows.Forms.zip");

                // Create overwrites any zip left in that directory.
                using (var outputStream = global::System.IO.File.Create(zipFilePath))
                {
                    byte[] buffer = new byte[4096];
                    // Copies in 4096-byte chunks until Read returns 0, so a partial read is
                    // written with its real length.
                    int read = stream.Read(buffer, 0, buffer.Length);
                    while (read > 0)
                    {
                        outputStream.Write(buffer, 0, read);
                        read = stream.Read(buffer, 0, buffer.Length);
                    }

                    outputStream.Flush();
                }
            }
            #endregion
            
            #region Unzip *.zip file
            ExtractZipContent(zipFilePath);
            #endregion
            
            #region Delete Zip-File after extracted *.dll file
            // Reached only if extraction did not throw, so a failed extraction leaves the zip on
            // disk.
            File.Delete(new Uri(zipFilePath));
            #endregion

            

            return true;
        }

        private static bool IsOsUbuntu20()
        {
            // If not Linux stop
            if (!PlatformDetection.IsLinux)
                return false;

            // If Linux
            ProcessStartInfo psi = new ProcessStartInfo
            {
                RedirectStandardOutput = true,
                FileName = "bash",
                Arguments = "-c \"cat /etc/os-release\"",
                UseShellExecute = false
            };

            Process process = new Process { StartInfo = psi };
            process.Start();
            // Waits at most 300000 ms, which is five minutes.
            process.WaitForExit(300000);

            // Read content of /etc/os-release and check if known Ubuntu version
            string content = process.StandardOutput.ReadToEnd();
            if (string.IsNullOrEmpty(content))
                throw new IOException($"Could not determine Ubuntu version by reading /etc/os-release file");


            // Only '\n' separates lines, so each ID= or VERSION_ID= line is matched by its prefix.
            var lines = content.Split('\n').ToList();
            var isUbuntu = lines.Where(x => x.StartsWith("ID=")).ToList();
            var versionId = lines.Where(x => x.StartsWith("VERSION_ID=")).ToList();

            // Exactly one ID= line and one VERSION_ID= line are required. Zero or duplicates throw
            // instead of guessing.
            if (isUbuntu.Count != 1 || versionId.Count != 1)
                throw new IOException($"The '/etc/os-release' file is not in the expected format. There are either multiple or no 'ID=' and/or 'VERSION_ID=' entries.");

            // Any Linux that is not Ubuntu needs no fix.
            if (!isUbuntu.First().Contains("ubuntu"))
                return false;

            // A substring test, so both VERSION_ID="20.04" and VERSION_ID=20.04 match.
            return versionId.First().Contains("20.04");
        }
        
        /// <summary>
        /// Writes every file entry into the zip's own directory and skips directory entries.
        /// Existing files with the same name are overwritten.
        /// </summary>
        private static void ExtractZipContent(string zipFilePath)
        {
            ZipFile zipFile = null;
            try
            {
                zipFile = new ZipFile(File.OpenRead(new Uri(zipFilePath)));

                foreach (ZipEntry entry in zipFile)
                {
                    if (!entry.IsFile)
                        continue;

                    string entryFileName = entry.Name;
                    byte[] buffer = new byte[4096];
                    Stream zipStream = zipFile.GetInputStream(entry);

                    // GetDirectoryName returns null for a root path, in which case the process
                    // working directory is used.
                    using (var fileStream = global::System.IO.File.Create(Path.Combine(Path.GetDirectoryName(zipFilePath) ?? global::System.IO.Directory.GetCurrentDirectory(), entryFileName)))
                    {
                        StreamUtils.Copy(zipStream, fileStream, buffer);
                    }
                }
            }
            finally
            {
                if (zipFile != null)
                {
                    // Setting IsStreamOwner makes Close also dispose the stream opened by
                    // File.OpenRead.
                    zipFile.IsStreamOwner = true; // Makes close also shut the underlying stream
                    zipFile.Close();
                }
            }
        }
    }
}
