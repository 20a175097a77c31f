/*
 * Resolves the player's folder layout from the executing assembly's location and the Bootstrapper
 * environment variable. Every directory property computes its path on first read and caches it in
 * a static field. All of them except AssemblyDirectory sit under RootDirectory, which is the
 * assembly's folder when not bootstrapped and otherwise the parent of the nearest ancestor folder
 * named bin. The properties only compose paths; nothing is created on disk.
 */
using System;
using System.IO;
using System.Reflection;

namespace TorroRen.Bootstrapper {
  public static class Paths {

    #region Public variables

    public static bool Bootstrapped {
      get {
        // True only when the variable is set and names a file other than this assembly; a variable
        // pointing at this very assembly counts as not bootstrapped.
        return !string.IsNullOrEmpty(Bootstrapper) && Bootstrapper != Assembly.GetExecutingAssembly().Location;
      }
    }

    public static string AssemblyDirectory {
      get {
        // Cached after the first read; two threads that race here both compute the same value.
        if (string.IsNullOrEmpty(assemblyDirectory))
          assemblyDirectory = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);

        return assemblyDirectory;
      }
    }

    public static string RootDirectory {
      get {
        if (string.IsNullOrEmpty(rootDirectory)) {
          var procDir = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);

          // Bootstrapped is checked only once, when the root is first resolved, so a later change
          // to the variable does not move the root.
          if (!Bootstrapped) {
            rootDirectory = procDir;
          }
          else {
            var procDirInfo = new DirectoryInfo(procDir);

            // Climbs from the assembly's folder until it reaches a folder named exactly bin; e.g.
            // root/bin/app/TorroRen.dll climbs from app to bin and yields root.
            while (procDirInfo.Name != binDirectoryName) {
              procDir = Directory.GetParent(procDir).FullName;
              procDirInfo = new DirectoryInfo(procDir);
            }

            // The root is the folder that contains bin, so BinaryDirectory points back to that
            // same bin folder.
            rootDirectory = Directory.GetParent(procDir).FullName;
          }
        }

        return rootDirectory;
      }
    }

    public static string TempDirectory {
      get {
        // Like every directory property below, this one joins RootDirectory with a fixed folder
        // name, so reading it first also resolves and caches the root.
        if (string.IsNullOrEmpty(tempDirectory))
          tempDirectory = Path.Combine(RootDirectory, tempDirectoryName);

        return tempDirectory;
      }
    }

    public static string UpdateDirectory {
      get {
        if (string.IsNullOrEmpty(updateDirectory))
          updateDirectory = Path.Combine(RootDirectory, updateDirectoryName);

        return updateDirectory;
      }
    }

    public static string MediaDirectory {
      get {
        if (string.IsNullOrEmpty(mediaDirectory))
          mediaDirectory = Path.Combine(RootDirectory, mediaDirectoryName);

        return mediaDirectory;
      }
    }

    public static string CacheDirectory {
      get {
        if (string.IsNullOrEmpty(cacheDirectory))
          cacheDirectory = Path.Combine(RootDirectory, cacheDirectoryName);

        return cacheDirectory;
      }
    }

    public static string LogDirectory {
      get {
        if (string.IsNullOrEmpty(logDirectory))
          logDirectory = Path.Combine(RootDirectory, logDirectoryName);

        return logDirectory;
      }
    }

    public static string BinaryDirectory {
      get {
        if (string.IsNullOrEmpty(binDirectory))
          binDirectory = Path.Combine(RootDirectory, binDirectoryName);

        return binDirectory;
      }
    }

    public static string AddinDirectory {
      get {
        if (string.IsNullOrEmpty(addinDirectory))
          addinDirectory = Path.Combine(RootDirectory, addinDirectoryName);

        return addinDirectory;
      }
    }

    public static string EtcDirectory {
      get {
        if (string.IsNullOrEmpty(etcDirectory))
          etcDirectory = Path.Combine(RootDirectory, etcDirectoryName);

        return etcDirectory;
      }
    }

    public static string CefDirectory {
      get {
        if (string.IsNullOrEmpty(cefDirectory))
          cefDirectory = Path.Combine(RootDirectory, cefDirectoryName);

        return cefDirectory;
      }
    }

    public static string MediaInfoDirectory {
      get {
        if (string.IsNullOrEmpty(mediaInfoDirectory))
          mediaInfoDirectory = Path.Combine(RootDirectory, mediaInfoDirectoryName);

        return mediaInfoDirectory;
      }
    }

    public static string AwaitingOverwriteDirectory {
      get {
        if (string.IsNullOrEmpty(awaitingOverwriteDirectory))
          awaitingOverwriteDirectory = Path.Combine(RootDirectory, awaitingOverwriteDirectoryName);

        return awaitingOverwriteDirectory;
      }
    }

    #endregion

    #region Private variables

    // the bootstrapper itself uses an environment variable named "Bootstrapper" to keep track of which executable is being used
    // this may be confusing
    internal readonly static string BootstrapVariableName = "Bootstrapper";
    /// <summary>
    /// Read from the environment on every access, unlike the cached directories.
    /// </summary>
    private static string Bootstrapper {
      get {
        return System.Environment.GetEnvironmentVariable(BootstrapVariableName);
      }
    }

    /// <summary>
    /// The only const among the folder names; the others are plain static fields.
    /// </summary>
    private const string awaitingOverwriteDirectoryName = "awaitingoverwrite";

    private static string assemblyDirectory;
    private static string rootDirectory;
    private static string tempDirectory;
    private static string updateDirectory;
    private static string mediaDirectory;
    private static string cacheDirectory;
    private static string logDirectory;
    private static string binDirectory;
    private static string addinDirectory;
    private static string etcDirectory;
    private static string cefDirectory;
    private static string mediaInfoDirectory;
    private static string awaitingOverwriteDirectory;

    private static string tempDirectoryName = "tmp";
    private static string mediaDirectoryName = "local";
    private static string updateDirectoryName = "update";
    private static string cacheDirectoryName = "cache";
    private static string logDirectoryName = "log";
    /// <summary>
    /// This is also the folder name RootDirectory searches for when bootstrapped, so changing it
    /// changes where the root is found.
    /// </summary>
    private static string binDirectoryName = "bin";
    private static string addinDirectoryName = "opt";
    private static string etcDirectoryName = "etc";
    private static string cefDirectoryName = "cef";
    private static string mediaInfoDirectoryName = "mediaInfo";

    #endregion
  }
}
