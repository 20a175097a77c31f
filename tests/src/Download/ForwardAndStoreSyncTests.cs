/*
 * Checks how ForwardAndStoreManager turns designs that point at an FTP folder into stored
 * forward-and-store records, using the local FTP server and a throwaway SQLite database for each
 * test. Each test puts files with chosen modification times into the server folder "fs" and builds
 * a repository over the database. It may seed that repository with records, then runs one sync and
 * reads the records back by URN. The assertions show a URN as the local folder and the file name
 * joined by a slash.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Elnero.Playback.Client.Shared.Communication;
using Elnero.Playback.Client.Shared.Communication.Ftp;
using Elnero.Playback.Client.Shared.DataAccess;
using Elnero.Playback.Client.Shared.ForwardAndStore;
using Elnero.Playback.Client.Shared.ForwardAndStore.Models;
using Elnero.Playback.Client.Shared.Logging;
using Xunit;

namespace Tests.Download
{
    /// <summary>
    /// xUnit runs the classes of one named collection one after another, so this class and the FTP
    /// download tests never run two servers on port 21 at once.
    /// </summary>
    [Collection("ftp-port-21")]
    public class ForwardAndStoreSyncTests
    {
        [Fact]
        public void SyncKeepsNewestMatchingFilePerLocalFolder()
        {
            var database = Database();
            try
            {
                using (var ftp = new FtpServer())
                {
                    var now = DateTime.UtcNow;
                    // The modification times make a.jpg the oldest, b.jpg newer and c.txt the
                    // newest, and that order decides which file each local folder keeps.
                    ftp.Put("fs/a.jpg", new byte[1], now.AddDays(-2));
                    ftp.Put("fs/b.jpg", new byte[1], now.AddDays(-1));
                    ftp.Put("fs/c.txt", new byte[1], now.AddHours(-1));
                    var logger = LogManager.GetLogger(GetType());
                    var repository = new ForwardAndStoreRepository(database, logger);
                    var manager = new ForwardAndStoreManager(repository, new FtpHelperFactory(logger, new FtpHelperConfiguration()), logger, null);

                    // An empty pattern means every file ("*").
                    manager.SyncForwardAndStoreFiles(new List<Design> { Design("*.jpg", "jpg"), Design("", "all") }, new List<ProgrammaticDesign>(),
                        TimeSpan.FromMinutes(2));

                    var kept = repository.GetForwardAndStoreFiles().OrderBy(x => x.LocalFolder).ToList();
                    // "*.jpg" matches a.jpg and b.jpg, and only the newer b.jpg is kept under
                    // "jpg". The empty pattern matches all three files, so "all" keeps c.txt
                    // alone. Ordering by LocalFolder puts "all" first.
                    Assert.Equal(new[] { "all/c.txt", "jpg/b.jpg" }, kept.Select(x => x.Urn));
                    // Each record the sync creates has GetFileInfo set, the FTP protocol and
                    // IsDownloaded clear.
                    Assert.All(kept, x => Assert.True(x.GetFileInfo && x.Protocol == Protocol.Ftp && !x.IsDownloaded));
                }
            }
            finally
            {
                File.Delete(database);
            }
        }

        [Fact]
        public void WholeFolderSyncKeepsTheLongestDurationOfTheFilesItLeftAlone()
        {
            var stored = new DateTime(2026, 1, 5, 10, 0, 0, DateTimeKind.Utc);
            // Both records share one stored time. On the server a.jpg keeps that time while b.jpg
            // is three days newer, so only b.jpg has changed since its record.
            var longest = WholeFolderSync("all", new[] { Stored("a.jpg", "all", stored, 5000), Stored("b.jpg", "all", stored, 2000) },
                ftp => { ftp.Put("fs/a.jpg", new byte[1], stored); ftp.Put("fs/b.jpg", new byte[1], stored.AddDays(3)); }, out var kept);

            Assert.Equal(new[] { "all/a.jpg", "all/b.jpg" }, kept);
            // 5000 is the duration of a.jpg, the unchanged file. Both records stay, and the
            // manager still reports 5000 as its longest design duration.
            Assert.Equal(5000, longest);
        }

        [Fact]
        public void WholeFolderSyncStoresTheFilesOfADesignWhoseLocalFolderChanged()
        {
            var stored = new DateTime(2026, 1, 5, 10, 0, 0, DateTimeKind.Utc);
            // The only stored record names the folder "old" while the design now targets "new",
            // and the file on the server is unchanged.
            WholeFolderSync("new", new[] { Stored("a.jpg", "old", stored, 0) }, ftp => ftp.Put("fs/a.jpg", new byte[1], stored), out var kept);

            // The old record stays, and a second record for the same file is added under "new".
            Assert.Equal(new[] { "new/a.jpg", "old/a.jpg" }, kept);
        }

        /// <summary>Syncs one design taking the whole FTP folder into localFolder over the stored records; gives the
        /// manager's longest duration and the stored records' URNs.</summary>
        private int WholeFolderSync(string localFolder, ForwardAndStoreFile[] records, Action<FtpServer> put, out string[] kept)
        {
            var database = Database();
            try
            {
                using (var ftp = new FtpServer())
                {
                    // Files go onto the server before the manager exists, and the seeded records
                    // are saved before the sync runs.
                    put(ftp);
                    var logger = LogManager.GetLogger(GetType());
                    var repository = new ForwardAndStoreRepository(database, logger);
                    repository.SaveForwardAndStoreFiles(records.ToList(), true);
                    var manager = new ForwardAndStoreManager(repository, new FtpHelperFactory(logger, new FtpHelperConfiguration()), logger, null);
                    var design = Design("", localFolder);
                    design.EnableExternalAdditionalFiles = true;

                    manager.SyncForwardAndStoreFiles(new List<Design> { design }, new List<ProgrammaticDesign>(), TimeSpan.FromMinutes(2));

                    kept = repository.GetForwardAndStoreFiles().Select(x => x.Urn).OrderBy(x => x).ToArray();
                    return manager.LongestDesignDurationMs;
                }
            }
            finally
            {
                File.Delete(database);
            }
        }

        /// <summary>
        /// Server, credentials, directory and protocol equal those of Design(), so the seeded
        /// records point at the same FTP source as the design under test.
        /// </summary>
        private static ForwardAndStoreFile Stored(string name, string localFolder, DateTime modifiedUtc, int durationMs) => new ForwardAndStoreFile
        {
            FileID = Guid.NewGuid(), FtpServer = "127.0.0.1", FtpUsername = "player", FtpPassword = "secret", FtpDirectory = "fs",
            Protocol = Protocol.Ftp, FileName = name, LocalFolder = localFolder, Checksum = "", LastModifiedOnUtc = modifiedUtc,
            DurationInMs = durationMs, IsDownloaded = true
        };

        private static string Database()
        {
            var database = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".db");
            using (var dalc = new SqliteDalc(database))
            {
                // Creates CoreForwardAndStoreFiles and CoreMetadata in the new file; every column
                // except Protocol is not null.
                dalc.Execute(@"create table CoreForwardAndStoreFiles (FileID guid not null, FTPServer varchar not null, FTPUsername varchar not null,
                    FTPPassword varchar not null, FTPDirectory varchar not null, FileName varchar not null, LocalFolder varchar not null,
                    Checksum varchar not null, LastModifiedOnUtc datetime not null, DurationInMs int not null, Width int not null, Height int not null,
                    GetFileInfo bit not null, IsDownloaded bit not null, Protocol varchar null, primary key (FileID))");
                dalc.Execute("create table CoreMetadata (Property varchar not null, Value varchar not null, primary key (Property))");
            }
            return database;
        }

        private static Design Design(string pattern, string localFolder)
        {
            // Each design gets a new ID, and only the pattern and the local folder vary between
            // calls.
            return new Design
            {
                DesignID = Guid.NewGuid(), FtpServer = "127.0.0.1", FtpUsername = "player", FtpPassword = "secret", FtpDirectory = "fs",
                FilesNamePattern = pattern, LocalFolderName = localFolder, PlayExternalFileAsDesign = true, Protocol = Protocol.Ftp
            };
        }
    }
}
