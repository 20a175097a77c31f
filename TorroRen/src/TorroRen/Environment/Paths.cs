/*
 * Resolves the player's working directories and media player executables, caching each path in a
 * static field on first access. The directory properties take their paths from Bootstrapper.Paths
 * and create the directory if it is missing. The mpv lookup prefers an installed system binary and
 * otherwise falls back to a bundled copy under the root directory, with the version taken from
 * configuration. The executable lookups read the configuration service and, on Linux, run `which`
 * through Shell, so those services must be ready first. Cached values last for the life of the
 * process.
 */
using System;
using System.IO;

using Elnero.Playback.Client.Shared;
using Elnero.Playback.Client.Shared.Logging;
using Elnero.Playback.Client.Shared.IO;

using TorroRen.ServiceStack;

namespace TorroRen.Environment {
  public static class Paths {
    static string tempDirectory;
    static string mediaDirectory;
    static string cacheDirectory;
    static string logDirectory;
    static string binDirectory;
    static string addinDirectory;
    static string etcDirectory;
    static string awaitingOverwriteDirectory;
    
    static string currentMpvExecutablePath;
    static string relativeMpvExecutablePath;
    static string relativeMpvDirectoryName = "mpv";
    static string relativeMpvDirectoryRoot;
    static string systemMpvExecutablePath;
    static string systemMPlayerExecutablePath;

    public static string RootDirectory {
      get { return Bootstrapper.Paths.RootDirectory; }
    }

    public static string TempDirectory {
      get {
        // An empty value counts as unresolved, so the lookup and directory check repeat until a
        // non-empty path is cached; every directory property below follows the same pattern.
        if (String.IsNullOrEmpty (tempDirectory)) {
          tempDirectory = Bootstrapper.Paths.TempDirectory;
          EnsureDirectory (tempDirectory);
        }
        return tempDirectory;
      }
    }

    public static string MediaDirectory {
      get {
        if (String.IsNullOrEmpty (mediaDirectory)) {
          mediaDirectory = Bootstrapper.Paths.MediaDirectory;
          EnsureDirectory (mediaDirectory);
        }
        return mediaDirectory;
      }
    }

    public static string CacheDirectory {
      get {
        if (String.IsNullOrEmpty (cacheDirectory)) {
          cacheDirectory = Bootstrapper.Paths.CacheDirectory;
          EnsureDirectory (cacheDirectory);
        }
        return cacheDirectory;
      }
    }

    public static string LogDirectory {
      get {
        if (String.IsNullOrEmpty (logDirectory)) {
          logDirectory = Bootstrapper.Paths.LogDirectory;
          EnsureDirectory (logDirectory);
        }
        return logDirectory;
      }
    }

    public static string BinaryDirectory {
      get {
        if (String.IsNullOrEmpty (binDirectory)) {
          binDirectory = Bootstrapper.Paths.BinaryDirectory;
          EnsureDirectory (binDirectory);
        }
        return binDirectory;
      }
    }

    public static string AddinDirectory {
      get {
        if (String.IsNullOrEmpty (addinDirectory)) {
          addinDirectory = Bootstrapper.Paths.AddinDirectory;
          EnsureDirectory (addinDirectory);
        }
        return addinDirectory;
      }
    }

    public static string EtcDirectory {
      get {
        if (String.IsNullOrEmpty (etcDirectory)) {
          etcDirectory = Bootstrapper.Paths.EtcDirectory;
          EnsureDirectory (etcDirectory);
        }
        return etcDirectory;
      }
    }
    
    public static string AwaitingOverwriteDirectory {
      get {
        if (String.IsNullOrEmpty (awaitingOverwriteDirectory)) {
          awaitingOverwriteDirectory = Bootstrapper.Paths.AwaitingOverwriteDirectory;
          EnsureDirectory (awaitingOverwriteDirectory);
        }
        return awaitingOverwriteDirectory;
      }
    }
    
    public static string ProgramFilesX86 {
      get {
        if (Hyena.PlatformDetection.IsWindows) {
          // A 64-bit process, or a 32-bit one under WOW64 where PROCESSOR_ARCHITEW6432 is set,
          // runs on 64-bit Windows, where 32-bit programs live under ProgramFiles(x86); otherwise
          // ProgramFiles is the right folder.
          if (8 == IntPtr.Size
              || (!String.IsNullOrEmpty (System.Environment.GetEnvironmentVariable ("PROCESSOR_ARCHITEW6432")))) {
            // System.Environment is written out in full because the enclosing TorroRen.Environment
            // namespace would otherwise be found first.
            return System.Environment.GetEnvironmentVariable ("ProgramFiles(x86)");
          }

          return System.Environment.GetEnvironmentVariable ("ProgramFiles");
        } else {
          // Off Windows the value is empty; the lookups below read it only on their Windows
          // branches.
          return String.Empty;
        }
      }
    }

    public static Uri GetTempFilePath ()
    {
      return new Uri (Hyena.Paths.GetTempFileName (TempDirectory));
    }

    public static Uri RecreateTempFilePath (Guid tempFileID)
    {
      // The same Guid always rebuilds the same path under the temp directory, so a file named by a
      // Guid can be found again from that Guid alone. FullName makes the path absolute, which the
      // Uri string constructor requires.
      return new Uri (Path.Combine (new DirectoryInfo (TempDirectory).FullName, tempFileID.ToString ()));
    }

    public static Uri GetMediaFilePath (string filename)
    {
      return new Uri (Path.Combine (MediaDirectory, filename));
    } 

    static void EnsureDirectory (string path)
    {
      if (!System.IO.Directory.Exists (path)) {
        System.IO.Directory.CreateDirectory (path);
      }
    }

    public static string CurrentMpvExecutablePath {
      get {
        if (String.IsNullOrEmpty (currentMpvExecutablePath)) {
          // The system binary wins only when a path was found and the file exists there. Otherwise
          // the bundled copy is used without checking that it exists.
          if (!String.IsNullOrEmpty (SystemMpvExecutablePath) && Elnero.Playback.Client.Shared.IO.File.Exists (new Uri (SystemMpvExecutablePath))) {
            currentMpvExecutablePath = SystemMpvExecutablePath;
          } else {
            currentMpvExecutablePath = RelativeMpvExecutablePath;
          }
        }
        
        return currentMpvExecutablePath;
      }
    }

    public static string RelativeMpvDirectoryRoot {
      get {
        if (String.IsNullOrEmpty (relativeMpvDirectoryRoot)) {
          relativeMpvDirectoryRoot = Hyena.Paths.Combine (
            RootDirectory
            ,relativeMpvDirectoryName);
        }

        return relativeMpvDirectoryRoot;
      }
    }

    static string RelativeMpvExecutablePath {
      get {
        if (String.IsNullOrEmpty (relativeMpvExecutablePath)) {
          // With no Dependencies.MpvVersion set, GetValue<string> gets null as its default.
          var relativeMpvVersionDirectory = ServiceManager
            .ConfigurationService
            .GetValue<string> ("TorroRen.Dependencies", "Dependencies.MpvVersion");

          // For a version directory v the result is RootDirectory/mpv/v/mpv, or mpv.exe on
          // Windows.
          relativeMpvExecutablePath = Hyena.Paths.Combine (
            Hyena.Paths.Combine (RelativeMpvDirectoryRoot, relativeMpvVersionDirectory)
            ,Hyena.PlatformDetection.IsWindows ? "mpv.exe" : "mpv");
        }

        return relativeMpvExecutablePath;
      }
    }

    static string SystemMpvExecutablePath {
      get {
        if (String.IsNullOrEmpty (systemMpvExecutablePath)) {
          if (Hyena.PlatformDetection.IsWindows) {
            var winMpvPath = Hyena.Paths.Combine (
              ProgramFilesX86,
              new string[] {"mpv", "mpv.exe"});

            var configMpvPath = ServiceManager
              .ConfigurationService
              .GetValue<string> ("TorroRen.GUI.Controls",
                "MpvVideoMediaElement.MpvBinaryPath",
                String.Empty);


            // A non-empty MpvBinaryPath in configuration overrides the Program Files location.
            systemMpvExecutablePath = string.IsNullOrEmpty (configMpvPath) ? winMpvPath : configMpvPath;
          } else if (Hyena.PlatformDetection.IsLinux) {
            // `which` prints the path followed by a newline, which is stripped here. When mpv is
            // not on the PATH the output is empty, so the value stays uncached and
            // CurrentMpvExecutablePath falls back to the bundled copy.
            systemMpvExecutablePath = Shell.RunShellCommand ("which", "mpv").Replace (
              System.Environment.NewLine,
              string.Empty);
          } else {
            // Any platform other than Windows or Linux throws, and the exception passes out
            // through CurrentMpvExecutablePath.
            throw new PlatformNotSupportedException ();
          }
        }

        return systemMpvExecutablePath;
      }
    }

    public static string SystemMPlayerExecutablePath {
      get {
        if (String.IsNullOrEmpty (systemMPlayerExecutablePath)) {
          if (Hyena.PlatformDetection.IsWindows) {
            var winMPlayerPath = Hyena.Paths.Combine (
            ProgramFilesX86,
            new string[] {"mplayer", "mplayer.exe"});

            var configMPlayerPath = ServiceManager
              .ConfigurationService
              .GetValue<string> ("TorroRen.GUI.Controls",
                "MpVideoMediaElement.MPlayerBinaryPath",
                winMPlayerPath);

            // This fallback covers a configured value that comes back empty.
            systemMPlayerExecutablePath = string.IsNullOrEmpty (configMPlayerPath) ? winMPlayerPath : configMPlayerPath;
          } else if (Hyena.PlatformDetection.IsLinux) {
            systemMPlayerExecutablePath = Shell.RunShellCommand ("which", "mplayer").Replace (
              System.Environment.NewLine,
              string.Empty);
          } else {
            throw new PlatformNotSupportedException ();
          }
        }

        return systemMPlayerExecutablePath;
      }
    }
  }
}
