/*
 * Backs up a small site end to end over the shared FTP fixture and checks what lands on the
 * server. One test follows a session from backup through GetCreatedContentInfo and GetLogs to a
 * refused second backup and CloseSession. The other turns off gzip, sets 1024-byte volumes and
 * active mode, and checks that the volumes joined in their listed order read back as one whole tar
 * archive.
 */
using System;
using System.Collections.Generic;
using System.Formats.Tar;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Xml.Linq;
using Xunit;

namespace torvovio.Hg.Tests
{
    [Collection("ftp")]
    public class WebContentTests
    {
        readonly FtpServer m_ftp;
        readonly string m_site = Directory.CreateTempSubdirectory("hg-site").FullName;

        /// <summary>
        /// xUnit builds a new instance for each test, so each test packs its own site folder.
        /// </summary>
        public WebContentTests(FtpServer ftp)
        {
            m_ftp = ftp;
            Directory.CreateDirectory(Path.Combine(m_site, "sub"));
            Directory.CreateDirectory(Path.Combine(m_site, "cache"));
            File.WriteAllText(Path.Combine(m_site, "index.html"), "<html/>");
            File.WriteAllText(Path.Combine(m_site, "sub", "a.txt"), new string('a', 3000));
            File.WriteAllText(Path.Combine(m_site, "cache", "c.tmp"), "junk");
        }

        Dictionary<string, string> input(string sessionId)
        {
            // The exclude item is relative to directory. destDir includes the session id, so runs
            // never share a path on the server.
            return new Dictionary<string, string>
            {
                { "sessionId", sessionId }, { "directory", m_site }, { "exclude", "cache" },
                { "workDir", m_ftp.WorkDir }, { "passwd", FtpServer.Password }, { "passiveMode", "1" },
                { "destDir", "backups/" + sessionId }, { "destFile", "site.tar.gz" }, { "doGzip", "1" },
            };
        }

        /// <summary>
        /// Each hashref in the output gives one volume; Single throws if its filename or filesize
        /// item is missing or repeated.
        /// </summary>
        static List<(string filename, long filesize)> volumes(string perlData)
        {
            return XDocument.Parse(perlData).Descendants("hashref")
                .Select(h => (h.Elements().Single(i => (string)i.Attribute("key") == "filename").Value,
                              long.Parse(h.Elements().Single(i => (string)i.Attribute("key") == "filesize").Value)))
                .ToList();
        }

        [Fact]
        public void BackupThenInfoLogsAndClose()
        {
            string id = Guid.NewGuid().ToString("N");
            var result = Hg.Run("BackupWebContent", input(id));
            Assert.Equal("", result.error);
            Assert.Equal(0, result.code);

            // The /repo path in WorkDir maps to Root/repo on disk, so destDir and destFile land
            // below it.
            string volume = Path.Combine(m_ftp.Root, "repo", "backups", id, "site.tar.gz");
            string unpacked = Directory.CreateTempSubdirectory("hg-unpacked").FullName;
            using (var gzip = new GZipStream(File.OpenRead(volume), CompressionMode.Decompress))
            {
                TarFile.ExtractToDirectory(gzip, unpacked, false);
            }
            Assert.Equal("<html/>", File.ReadAllText(Path.Combine(unpacked, "index.html")));
            Assert.Equal(3000, new FileInfo(Path.Combine(unpacked, "sub", "a.txt")).Length);
            // The excluded cache folder is absent from the archive.
            Assert.False(Directory.Exists(Path.Combine(unpacked, "cache")));

            result = Hg.Run("GetCreatedContentInfo", input(id));
            Assert.Equal(0, result.code);
            // Without splitSize there is exactly one volume; its name is relative to the
            // repository, and its size equals the file on the server.
            Assert.Equal(new[] { ("backups/" + id + "/site.tar.gz", new FileInfo(volume).Length) }, volumes(result.output));

            result = Hg.Run("GetLogs", input(id));
            Assert.Equal(0, result.code);
            Assert.Contains("Connected to ftp://127.0.0.1:" + m_ftp.Port + "/repo as hg in passive mode", result.output);
            Assert.Contains("Uploaded volume /repo/backups/" + id + "/site.tar.gz", result.output);

            // A second backup in the same session is refused, with the session id in the error.
            result = Hg.Run("BackupWebContent", input(id));
            Assert.Equal(1, result.code);
            Assert.Contains("Backup session with id = " + id, result.error);

            Assert.Equal(0, Hg.Run("CloseSession", input(id)).code);
            // CloseSession removes the session folder, including the log that GetLogs read.
            Assert.False(Directory.Exists(Hg.SessionDir(id)));
        }

        [Fact]
        public void SplitVolumesConcatenateToTheArchive()
        {
            string id = Guid.NewGuid().ToString("N");
            var items = input(id);
            items["doGzip"] = "0";
            // The 3000-byte a.txt alone takes 512 header bytes plus 3072 padded data bytes in the
            // tar, so 1024-byte volumes must give several.
            items["splitSize"] = "1024";
            items["passiveMode"] = "0";
            // An empty exclude leaves out nothing, so cache is expected among the entries below.
            items["exclude"] = "";
            Assert.Equal(0, Hg.Run("BackupWebContent", items).code);

            var created = volumes(Hg.Run("GetCreatedContentInfo", items).output);
            Assert.True(created.Count > 1);
            Assert.All(created, v => Assert.True(v.filesize <= 1024));
            var archive = new MemoryStream();
            // The volumes are joined in the order GetCreatedContentInfo lists them, and each
            // file's length must match its reported size.
            foreach (var v in created)
            {
                byte[] content = File.ReadAllBytes(Path.Combine(m_ftp.Root, "repo", v.filename));
                Assert.Equal(v.filesize, content.Length);
                archive.Write(content);
            }
            archive.Position = 0;
            var names = new List<string>();
            using (var reader = new TarReader(archive))
            {
                for (TarEntry entry; (entry = reader.GetNextEntry()) != null; )
                {
                    names.Add(entry.Name);
                }
            }
            // Sorted ordinally because folder enumeration order is not fixed; folders appear as
            // entries of their own, ahead of their contents.
            Assert.Equal(new[] { "cache", "cache/c.tmp", "index.html", "sub", "sub/a.txt" }, names.OrderBy(n => n, StringComparer.Ordinal));
        }
    }
}
