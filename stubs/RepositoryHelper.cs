// Stands in for the backup agent's libraries (psadumpagent): the members that torvovio.Hg calls.
using System;
using System.Collections.Generic;
using System.Formats.Tar;
using System.IO;
using System.IO.Compression;
using System.Linq;
using FluentFTP;

namespace psadumpagent
{
    /// <summary>
    /// Packs a folder or a file into a tar archive and uploads it, in volumes, to an FTP repository.
    /// </summary>
    public class RepositoryHelper
    {
        readonly DumpEnv m_env;
        FtpClient m_client;
        string m_repositoryPath;

        public RepositoryHelper(DumpEnv env)
        {
            m_env = env;
            Excludes = new List<string>();
        }

        public bool DoNotCompress { get; set; }

        /// <summary>
        /// The largest volume in bytes. Zero, the default, uploads the archive as one volume.
        /// </summary>
        public long SplitSize { get; set; }

        /// <summary>
        /// Paths relative to the packed folder that Pack leaves out. An empty entry leaves out nothing.
        /// </summary>
        public ICollection<string> Excludes { get; set; }

        public void Connect(string url, string login, string password, bool passiveMode)
        {
            var uri = new Uri(url);
            m_repositoryPath = Uri.UnescapeDataString(uri.AbsolutePath).TrimEnd('/');
            m_client = new FtpClient(uri.Host, login, password, uri.Port);
            m_client.Config.DataConnectionType = passiveMode ? FtpDataConnectionType.PASV : FtpDataConnectionType.PORT;
            m_client.Connect();
            m_env.Log("Connected to " + url + " as " + login + (passiveMode ? " in passive mode" : " in active mode"));
        }

        /// <summary>
        /// Returns each volume's name below the repository and its size in bytes. With SplitSize set
        /// the volumes are named destinationFile.001, .002 and so on.
        /// </summary>
        public Dictionary<string, long> Pack(string sourcePath, string destinationFile)
        {
            string archiveFile = CommonEnv.GetTempFileName();
            try
            {
                using (Stream file = File.Create(archiveFile))
                using (Stream output = DoNotCompress ? file : new GZipStream(file, CompressionLevel.Optimal))
                using (var tar = new TarWriter(output))
                {
                    if (File.Exists(sourcePath))
                    {
                        tar.WriteEntry(sourcePath, Path.GetFileName(sourcePath));
                    }
                    else
                    {
                        string root = Path.GetFullPath(sourcePath);
                        var excluded = new HashSet<string>(Excludes.Where(e => e.Length > 0).Select(e => Path.GetRelativePath(root, Path.GetFullPath(e, root))));
                        addFolder(tar, root, root, excluded);
                    }
                }
                m_env.Log("Packed " + sourcePath + (DoNotCompress ? " into a tar archive" : " into a gzipped tar archive"));
                return upload(archiveFile, destinationFile);
            }
            finally
            {
                File.Delete(archiveFile);
            }
        }

        static void addFolder(TarWriter tar, string folder, string root, HashSet<string> excluded)
        {
            foreach (string path in Directory.EnumerateFileSystemEntries(folder))
            {
                string name = Path.GetRelativePath(root, path);
                if (excluded.Contains(name))
                {
                    continue;
                }
                tar.WriteEntry(path, name);
                // A link to a folder is stored as the link alone.
                if ((File.GetAttributes(path) & (FileAttributes.Directory | FileAttributes.ReparsePoint)) == FileAttributes.Directory)
                {
                    addFolder(tar, path, root, excluded);
                }
            }
        }

        Dictionary<string, long> upload(string archiveFile, string destinationFile)
        {
            var volumes = new Dictionary<string, long>();
            string remoteFile = m_repositoryPath + "/" + destinationFile.TrimStart('/');
            string remoteFolder = remoteFile.Substring(0, remoteFile.LastIndexOf('/'));
            if (remoteFolder.Length > 0)
            {
                m_client.CreateDirectory(remoteFolder);
            }

            using (var archive = File.OpenRead(archiveFile))
            {
                var buffer = new byte[81920];
                for (int number = 1; archive.Position < archive.Length; number++)
                {
                    string suffix = SplitSize > 0 ? "." + number.ToString("D3") : "";
                    long size = SplitSize > 0 ? Math.Min(SplitSize, archive.Length - archive.Position) : archive.Length;
                    using (Stream volume = m_client.OpenWrite(remoteFile + suffix))
                    {
                        for (long left = size; left > 0; )
                        {
                            int read = archive.Read(buffer, 0, (int)Math.Min(buffer.Length, left));
                            volume.Write(buffer, 0, read);
                            left -= read;
                        }
                    }
                    var reply = m_client.GetReply();
                    if (!reply.Success)
                    {
                        throw new BUFatalException("Upload of " + remoteFile + suffix + " failed: " + reply.ErrorMessage);
                    }
                    volumes[destinationFile + suffix] = size;
                    m_env.Log("Uploaded volume " + remoteFile + suffix + " of " + size + " bytes");
                }
            }
            return volumes;
        }
    }
}
