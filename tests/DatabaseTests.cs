/*
 * Runs BackupDatabase twice against a local MySQL-type server and the shared FTP fixture, first
 * with the right password and then with a wrong one. Around both runs TMPDIR points at a fresh
 * empty folder, and the folder is checked to be empty afterwards, so temp files must be removed on
 * success and on failure alike. Last, the test opens the uploaded gzipped tar straight from the
 * FTP server's folder and looks for the table's rows in the dump.
 */
using System;
using System.Collections.Generic;
using System.Formats.Tar;
using System.IO;
using System.IO.Compression;
using Xunit;

namespace torvovio.Hg.Tests
{
    /// <summary>
    /// Needs the MariaDB database that .ci/run makes: hgtest on 127.0.0.1:3307, user hgtest,
    /// password db-secret, table fruit.
    /// </summary>
    [Collection("ftp")]
    public class DatabaseTests
    {
        readonly FtpServer m_ftp;

        public DatabaseTests(FtpServer ftp)
        {
            m_ftp = ftp;
        }

        [Fact]
        public void BackupDatabaseDumpsTheRows()
        {
            // A fresh id gives this run its own session folder and upload name.
            string id = Guid.NewGuid().ToString("N");
            var items = new Dictionary<string, string>
            {
                { "sessionId", id }, { "type", "mysql" }, { "host", "127.0.0.1" }, { "port", "3307" },
                { "user", "hgtest" }, { "password", "db-secret" }, { "name", "hgtest" },
                { "workDir", m_ftp.WorkDir }, { "passwd", FtpServer.Password }, { "passiveMode", "1" },
                { "destDir", "db" }, { "destFile", id + ".tar.gz" }, { "doGzip", "1" },
            };
            // On Unix, Path.GetTempPath reads TMPDIR, so the dump and the archive are made in this
            // folder, and the log line checked below must name it.
            string temp = Directory.CreateTempSubdirectory("hg-temp").FullName;
            string oldTemp = Environment.GetEnvironmentVariable("TMPDIR");
            Environment.SetEnvironmentVariable("TMPDIR", temp);
            try
            {
                var result = Hg.Run("BackupDatabase", items);
                Assert.Equal("", result.error);
                Assert.Equal(0, result.code);
                // Nothing is left in the temp folder once the call returns.
                Assert.Empty(Directory.GetFileSystemEntries(temp));
                Assert.Contains("Dumped mysql database hgtest on 127.0.0.1 into " + temp, File.ReadAllText(Path.Combine(Hg.SessionDir(id), "psadump.log")));

                // A new session id keeps this run out of the first run's session; the wrong
                // password makes the dump program fail, and its error text reaches standard error.
                items["sessionId"] = id + "wrong";
                items["password"] = "wrong";
                result = Hg.Run("BackupDatabase", items);
                Assert.Equal(1, result.code);
                Assert.Contains("Access denied for user 'hgtest'", result.error);
                Assert.Empty(Directory.GetFileSystemEntries(temp));
            }
            finally
            {
                // Restored in finally, so later tests do not inherit the deleted-or-foreign temp
                // folder.
                Environment.SetEnvironmentVariable("TMPDIR", oldTemp);
            }

            using (var gzip = new GZipStream(File.OpenRead(Path.Combine(m_ftp.Root, "repo", "db", id + ".tar.gz")), CompressionMode.Decompress))
            using (var reader = new TarReader(gzip))
            {
                // The dump is the first entry of the archive.
                string dump = new StreamReader(reader.GetNextEntry().DataStream).ReadToEnd();
                Assert.Contains("INSERT INTO `fruit` VALUES\n(1,'apple'),\n(2,'banana'),\n(3,'cherry')", dump);
            }
        }
    }
}
