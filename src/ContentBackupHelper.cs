/*
 * Runs the agent's backup operations, each keyed by a session id from its settings. The two backup
 * calls create a new session, build dump parameters pointing at its folder, upload the content
 * through a repository helper, and record the uploaded volumes in the session as a file named
 * volumes. The remaining calls open an existing session to print its psadump.log or volumes file
 * to the console, or to delete it, so they are meant to follow a backup with the same id.
 */
using System;
using System.Collections.Generic;
using psadumpagent;
using psadumpschema;
using psadumpschema.Types;
using psadump;
using psadumpagent.Metadata;
using System.IO;

namespace torvovio.Hg
{
    sealed class ContentBackupHelper
    {

        public static void BackupWebContent(BackupWebContentSettings settings)
        {
            var session = BackupSession.Create(settings.SessionId);
            var dumpParams = createDumpParams(settings, session);
            var dumpEnv = new PsaDumpEnv(dumpParams);
            putContentToRepository(settings.SourcePath, settings, session, dumpEnv);
        }
        private static void putContentToRepository(string sourcePath, BackupContentSettings settings, BackupSession session, PsaDumpEnv dumpEnv)
        {

            // Pack's result is read as a map from volume name to size; each entry becomes a hash
            // with filename and filesize keys, and the list is written as a perlData arrayref of
            // hashrefs.
            var packedContent = createRepositoryHelper(settings, dumpEnv).Pack(sourcePath, settings.DestinationFile);
            List<Dictionary<string, string>> volumes = new List<Dictionary<string, string>>();
            foreach (var item in packedContent.Keys)
            {
                var volume = new Dictionary<string, string>(2);
                volume["filename"] = item;
                volume["filesize"] = packedContent[item].ToString();
                volumes.Add(volume);
            }
            var perl = new PerlFormatter();
            perl.AddArrayRef(volumes, delegate(Dictionary<string, string> d) { perl.AddHashRef(d); });

            // PutString applies the session-id rule to this name, so it cannot carry an extension;
            // GetCreatedContentInfo reads it back under the same name.
            session.PutString("volumes", perl.GetResult());
        }

        public static void BackupDatabase(BackupDbContentSettings settings)
        {
            var session = BackupSession.Create(settings.SessionId);

            var dbServer = new DbServer
            {
                type = new DatabaseTypeEntity(settings.DbServerType),
                host = settings.DbServerHost,
                port = settings.DbServerPort,
                dbAdmin = new DbAdmin { name = settings.DbServerLogin, password = new Password(settings.DbServerPassword) }
            };
            var db = new Database(settings.DbName);
            var dumpParams = createDumpParams(settings, session);
            var dumpEnv = new PsaDumpEnv(dumpParams);
            // The dump goes to a temporary file first, which is then packed and uploaded through
            // the same path as a web content folder.
            string tmpFileName = CommonEnv.GetTempFileName();

            try
            {
                var provider = DatabaseProviders.getDatabaseProvider(dbServer);
                provider.dumpToFile(dumpEnv, db, dbServer, null, dumpEnv.Params, tmpFileName);
                putContentToRepository(tmpFileName, settings, session, dumpEnv);
            }
            finally
            {
                // A failed delete is caught and handed to ignoreException rather than thrown from
                // the finally block, where it would replace any exception raised by the dump or
                // upload.
                try
                {
                    File.Delete(tmpFileName);
                }
                catch (Exception ex)
                {
                    dumpEnv.ignoreException(ex);
                }
            }
        }

        public static void GetLogs(RemoteCallSettings settings)
        {
            var session = BackupSession.Open(settings.SessionId);
            Console.Write(session.getFileContent("psadump.log"));
        }

        public static void GetCreatedContentInfo(RemoteCallSettings settings)
        {
            BackupSession session = BackupSession.Open(settings.SessionId);
            Console.Write(session.getFileContent("volumes"));
        }

        public static void CloseSession(RemoteCallSettings settings)
        {
            BackupSession.Open(settings.SessionId).Destroy();
        }


        private static DumpParams createDumpParams(BackupContentSettings settings, BackupSession session)
        {
            var result = new DumpParams();
            result.m_sessionPath = session.SessionDir;

            // RepositoryUrl carries the login and the URL-encoded password in its user info; they
            // are split out here, the password decoded back, and both cleared so m_repositoryUrl
            // holds no credentials.
            UriBuilder repositoryUrlBuilder = new UriBuilder(settings.RepositoryUrl);
            result.m_repositoryLogin = repositoryUrlBuilder.UserName;
            result.m_repositoryPassword = System.Web.HttpUtility.UrlDecode(repositoryUrlBuilder.Password);

            repositoryUrlBuilder.Password = null;
            repositoryUrlBuilder.UserName = null;
            result.m_repositoryUrl = repositoryUrlBuilder.ToString();

            result.m_backupOwnerGuid = settings.OwnerGuid;
            result.m_verboseLevel = 5;
            return result;
        }

        private static RepositoryHelper createRepositoryHelper(BackupContentSettings settings, DumpEnv dumpEnv)
        {
            var result = new RepositoryHelper(dumpEnv);
            result.Connect(dumpEnv.Params.m_repositoryUrl, dumpEnv.Params.m_repositoryLogin, dumpEnv.Params.m_repositoryPassword, settings.FtpPassiveMode);
            result.DoNotCompress = settings.DoNotCompress;
            // Exclusion patterns exist only for web content; database dumps are packed from a
            // single temporary file.
            if (settings is BackupWebContentSettings)
            {
                result.Excludes = ((BackupWebContentSettings)settings).Excludes;
            }
            // Without a splitSize item the helper's own split setting is left unchanged.
            if (settings.SplitSize != null)
            {
                result.SplitSize = (long)settings.SplitSize;
            }

            return result;
        }
    }
}
