/*
 * Keeps each backup run's files in its own folder, named by the session id, under PMM\sessions in
 * CommonEnv.RootDir. Create makes that folder and refuses an id whose folder already exists, while
 * Open only resolves the path, so a missing session surfaces when a file is read or the folder
 * deleted. PutFile and PutString write into the folder, getFileContent reads a file back by its
 * short name, and Destroy removes the folder with its contents. Every path goes through
 * getSessionDir, which checks the id and creates the parent folders first.
 */
using System;
using psadumpagent;
using System.IO;

namespace torvovio.Hg
{
    sealed class BackupSession
    {
        readonly string m_sessionId;
        readonly string m_sessionDir;

        /// <summary>
        /// Private so that instances come only from Create or Open; the folder path is resolved
        /// once here and reused by every file operation.
        /// </summary>
        BackupSession(string sessionId)
        {
            m_sessionId = sessionId;
            m_sessionDir = getSessionDir(sessionId);
        }

        public static BackupSession Create(string sessionId)
        {
            // The existence check makes Create fail for a reused id instead of mixing files from
            // two runs in one folder.
            if (Directory.Exists(getSessionDir(sessionId)))
            {
                throw new BackupSessionAlreadyExistsException("Backup session with id = "+sessionId);
            }
            
            Directory.CreateDirectory(getSessionDir(sessionId));
            return new BackupSession(sessionId);
        }

        public static BackupSession Open(string sessionId)
        {
            return new BackupSession(sessionId);
        }

        public string SessionDir { get { return m_sessionDir; } }

        /// <summary>
        /// Only the file name part of the source is kept, so C:\a\x.txt lands as x.txt in the
        /// session folder; File.Copy without an overwrite flag throws if that name is already
        /// there.
        /// </summary>
        public void PutFile(string fullFileName)
        {
            File.Copy(fullFileName, Path.Combine(m_sessionDir, Path.GetFileName(fullFileName)));
        }

        public void PutString(string nameInSession, string content)
        {
            // The name goes through the session-id rule, so it must be non-empty and free of dots
            // and invalid file-name characters; volumes passes, volumes.txt throws.
            validateSessionId(nameInSession);
            File.WriteAllText(Path.Combine(m_sessionDir, nameInSession), content);
        }

        public string getFileContent(string shortFileName)
        {
            using (var reader = new StreamReader(Path.Combine(m_sessionDir, shortFileName)))
            {
                return reader.ReadToEnd();
            }
        }

        public void Destroy()
        {
            // The recursive flag removes the files put into the session along with the folder
            // itself.
            Directory.Delete(m_sessionDir,true);
        }

        /// <summary>
        /// Open also goes through here, so it creates PMM and PMM\sessions if they are missing,
        /// though not the session folder itself.
        /// </summary>
        private static string getSessionDir(string sessionId)
        {
            validateSessionId(sessionId);
            string sessionsDir = Path.Combine(CommonEnv.RootDir, @"PMM\sessions");
            if(!Directory.Exists(sessionsDir))
            {
                if(!Directory.Exists(Path.Combine(CommonEnv.RootDir,@"PMM")))
                {
                    Directory.CreateDirectory(Path.Combine(CommonEnv.RootDir, @"PMM"));
                }
                Directory.CreateDirectory(sessionsDir);
            }

            return Path.Combine(sessionsDir, sessionId);
        }

        private static void validateSessionId(string sessionId)
        {
            // Rejecting every dot and every invalid file-name character, which on Windows includes
            // both slashes, keeps the id a single path segment directly below the sessions folder,
            // so .. and a\b both throw.
            if(string.IsNullOrEmpty(sessionId) || sessionId.Contains(".") || Array.Exists(Path.GetInvalidFileNameChars(), delegate(char c) {return sessionId.Contains(new string(c, 1)); }))
            {
                throw new BackupInvalidSessionIdException("Session id contains forbidden characters. Session id is "+sessionId);
            }
        }
    }

    /// <summary>
    /// Common base for the session errors so callers can catch them together; the protected
    /// constructor lets the runtime deserialize the exception, matching the Serializable attribute.
    /// </summary>
    [Serializable]
    public class BackupSessionException : BUFatalException
    { 
        public BackupSessionException(string message)
            : base(message)
        { }

        public BackupSessionException(string message, Exception innerException)
            : base(message, innerException)
        { }

        protected BackupSessionException(System.Runtime.Serialization.SerializationInfo info,
                                          System.Runtime.Serialization.StreamingContext context)
            : base(info, context)
        { }
    }
    [Serializable]
    public class BackupInvalidSessionIdException : BackupSessionException
    {
        public BackupInvalidSessionIdException(string message)
            : base(message)
        { }

        public BackupInvalidSessionIdException(string message, Exception innerException)
            : base(message, innerException)
        { }

        protected BackupInvalidSessionIdException(System.Runtime.Serialization.SerializationInfo info,
                                          System.Runtime.Serialization.StreamingContext context)
            : base(info, context)
        { }
    }

    [Serializable]
    public class BackupSessionAlreadyExistsException : BackupSessionException
    {
        public BackupSessionAlreadyExistsException(string message)
            : base(message)
        { }

        public BackupSessionAlreadyExistsException(string message, Exception innerException)
            : base(message, innerException)
        { }

        protected BackupSessionAlreadyExistsException(System.Runtime.Serialization.SerializationInfo info,
                                          System.Runtime.Serialization.StreamingContext context)
            : base(info, context)
        { }
    }

    [Serializable]
    public class BackupSessionDoesNotExistException : BackupSessionException
    {
        public BackupSessionDoesNotExistException(string message)
            : base(message)
        { }

        public BackupSessionDoesNotExistException(string message, Exception innerException)
            : base(message, innerException)
        { }

        protected BackupSessionDoesNotExistException(System.Runtime.Serialization.SerializationInfo info,
                                          System.Runtime.Serialization.StreamingContext context)
            : base(info, context)
        { }
    }

}
