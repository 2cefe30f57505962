// Stands in for the backup agent's libraries (psadumpagent): the members that torvovio.Hg calls.
using System;
using System.Diagnostics;
using System.IO;
using psadumpagent.Metadata;
using psadumpschema;

namespace psadumpagent
{
    [Serializable]
    public class BUFatalException : Exception
    {
        public BUFatalException(string message)
            : base(message)
        { }

        public BUFatalException(string message, Exception innerException)
            : base(message, innerException)
        { }

        protected BUFatalException(System.Runtime.Serialization.SerializationInfo info,
                                   System.Runtime.Serialization.StreamingContext context)
            : base(info, context)
        { }
    }

    public static class CommonEnv
    {
        /// <summary>
        /// The agent's root folder: the PSADUMP_ROOT environment variable, else the temp folder.
        /// </summary>
        public static string RootDir
        {
            get { return Environment.GetEnvironmentVariable("PSADUMP_ROOT") ?? Path.GetTempPath(); }
        }

        public static string GetTempFileName()
        {
            return Path.GetTempFileName();
        }
    }

    /// <summary>
    /// What a job runs with: its parameters and its log.
    /// </summary>
    public abstract class DumpEnv
    {
        protected DumpEnv(DumpParams dumpParams)
        {
            Params = dumpParams;
        }

        public DumpParams Params { get; private set; }

        public abstract void Log(string message);

        public void ignoreException(Exception ex)
        {
            Log("Ignored exception: " + ex.Message);
        }
    }

    public static class DatabaseProviders
    {
        public static DatabaseProvider getDatabaseProvider(DbServer server)
        {
            switch (server.type.name)
            {
                case "mysql":
                    return new DatabaseProvider("mysqldump", "MYSQL_PWD", "--user=", "--result-file=");
                case "postgresql":
                    return new DatabaseProvider("pg_dump", "PGPASSWORD", "--username=", "--file=");
                default:
                    throw new BUFatalException("Unsupported database type: " + server.type.name);
            }
        }
    }

    /// <summary>
    /// Dumps a database with the server's own dump program. The password goes through the
    /// environment, never on the command line.
    /// </summary>
    public sealed class DatabaseProvider
    {
        readonly string m_program;
        readonly string m_passwordVariable;
        readonly string m_userOption;
        readonly string m_fileOption;

        internal DatabaseProvider(string program, string passwordVariable, string userOption, string fileOption)
        {
            m_program = program;
            m_passwordVariable = passwordVariable;
            m_userOption = userOption;
            m_fileOption = fileOption;
        }

        /// <summary>
        /// The options argument is not used here; the caller passes null.
        /// </summary>
        public void dumpToFile(DumpEnv env, Database db, DbServer server, object options, DumpParams dumpParams, string fileName)
        {
            var startInfo = new ProcessStartInfo(m_program) { RedirectStandardError = true };
            startInfo.ArgumentList.Add("--host=" + server.host);
            if (server.port != null)
            {
                startInfo.ArgumentList.Add("--port=" + server.port);
            }
            startInfo.ArgumentList.Add(m_userOption + server.dbAdmin.name);
            startInfo.ArgumentList.Add(m_fileOption + fileName);
            startInfo.ArgumentList.Add(db.name);
            startInfo.Environment[m_passwordVariable] = server.dbAdmin.password.value;

            using (var process = Process.Start(startInfo))
            {
                string errors = process.StandardError.ReadToEnd();
                process.WaitForExit();
                if (process.ExitCode != 0)
                {
                    throw new BUFatalException(m_program + " failed to dump " + db.name + ": " + errors.Trim());
                }
            }
            env.Log("Dumped " + server.type.name + " database " + db.name + " on " + server.host + " into " + fileName);
        }
    }
}

namespace psadumpagent.Metadata
{
    public class DumpParams
    {
        public string m_sessionPath;
        public string m_repositoryUrl;
        public string m_repositoryLogin;
        public string m_repositoryPassword;
        public string m_backupOwnerGuid;
        public int m_verboseLevel;
    }
}
