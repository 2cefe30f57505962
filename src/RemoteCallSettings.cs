/*
 * Reads the agent's input from an XML file of item elements into a key-value map and exposes typed
 * properties over it. Load creates the requested settings type, parses the file, then runs
 * validate, which each subclass overrides by calling the base first and then naming its own
 * required items, so web content settings check sessionId, then the shared repository items, then
 * directory and passwd. Properties index the map directly and rely on that validation for required
 * keys; optional ones such as splitSize, port, doGzip and exclude are checked for before use.
 */
using System;
using System.Collections.Generic;
using psadumpagent;
using System.Xml.XPath;

namespace torvovio.Hg
{
    class RemoteCallSettings
    {
        protected Dictionary<string, string> m_items;
        public static T Load<T>(string fileName) where T : RemoteCallSettings,new()
        {
            T result = new T();
            result.parse(fileName);
            result.validate();
            
            return result;
        }

        public string SessionId
        {
            get { return m_items["sessionId"]; }
        }

        private void parse(string fileName)
        {
            var document = new XPathDocument(fileName);
            var navigator = document.CreateNavigator();
            string ns = navigator.GetNamespace(string.Empty);
            m_items = new Dictionary<string, string>();

            // Every item element at any depth counts, keyed by its key attribute; when a key
            // repeats, the last item wins because the map is assigned by indexer.
            foreach (XPathNavigator xn in navigator.Select("//item"))
            {

                string value = null;
                // An item marked defined="false" (any case) stores null, which checkRequiredItems
                // treats as absent. An item without the defined attribute counts as defined.
                if (!xn.GetAttribute("defined", ns).Equals(bool.FalseString, StringComparison.OrdinalIgnoreCase)) 
                {
                    value = xn.Value;
                }
                m_items[xn.GetAttribute("key", ns)] = value;
            }

        }
        protected virtual void validate()
        {
            checkRequiredItems("sessionId");
        }

        protected void checkRequiredItems(params string[] items)
        {
            List<string> absentItems = new List<string>();
            // All missing names are collected before throwing, so one error lists every absent or
            // empty item, for example workDir, destFile.
            Array.ForEach(items, delegate(string i) { if (!m_items.ContainsKey(i) || string.IsNullOrEmpty(m_items[i])) { absentItems.Add(i); } });
            if (absentItems.Count > 0)
            {
                throw new BackupContentInvalidInputException("Input data is invalid. Folowing requred items are absent or has empty value: " + string.Join(", ",absentItems.ToArray()));
            }

        }
    }

    abstract class BackupContentSettings : RemoteCallSettings
    {

        protected abstract string repositoryPassword { get; }

        public string OwnerGuid { get { return Guid.Empty.ToString("D"); } }

        public Uri RepositoryUrl
        {
            get
            {
                // The password is URL-encoded so reserved characters in it survive inside the URI.
                // createDumpParams later reads it back out of this Uri and decodes it.
                return new UriBuilder(m_items["workDir"]) { Password = System.Web.HttpUtility.UrlEncode(repositoryPassword) }.Uri;
            }

        }
        /// <summary>
        /// Any value other than exactly 0 selects passive mode, including 1 or no.
        /// </summary>
        public bool FtpPassiveMode { get { return m_items["passiveMode"] != "0"; } }
        public string DestinationFile { get { return System.IO.Path.Combine(m_items["destDir"], m_items["destFile"]); } }
        public long? SplitSize
        {
            get
            {
                if (!m_items.ContainsKey("splitSize") || string.IsNullOrEmpty(m_items["splitSize"]))
                {
                    return null;
                }
                else
                {
                    // validate has already confirmed that this value converts, so only the missing
                    // or empty case needs handling here.
                    return Convert.ToInt64(m_items["splitSize"]);
                }
            }
        }
        /// <summary>
        /// Compression stays on only when doGzip is exactly 1; a missing item or any other value
        /// such as true turns it off.
        /// </summary>
        public bool DoNotCompress { get { return (!m_items.ContainsKey("doGzip") || m_items["doGzip"] != "1"); } }

        protected override void validate()
        {
            base.validate();
            checkRequiredItems("workDir", "destDir", "destFile", "passiveMode");
            if (m_items.ContainsKey("splitSize") && !string.IsNullOrEmpty(m_items["splitSize"]))
            {
                try
                {
                    // The converted value is discarded; this only rejects text such as 10MB before
                    // any backup starts.
                    Convert.ToInt64(m_items["splitSize"]);
                }
                catch (Exception ex)
                {
                    throw new BackupContentInvalidInputException("Input data is invalid. 'splitSize' item cannot be converted to Int64. The value is  " + m_items["splitSize"], ex);
                }
            }
        }

    }

    sealed class BackupWebContentSettings : BackupContentSettings
    {
        /// <summary>
        /// The repository password comes from passwd, which validate below makes required.
        /// </summary>
        protected override string repositoryPassword { get { return m_items["passwd"]; } }
        public string SourcePath { get { return m_items["directory"]; } }
        public List<string> Excludes
        {
            get
            {
                var result = new List<string>();
                if (m_items.ContainsKey("exclude"))
                {
                    // The text is split on commas without trimming, so "a, b" yields a and " b";
                    // without an exclude item the list is empty.
                    result.AddRange(m_items["exclude"].Split(','));
                }
                return result;
            }
        }

        protected override void validate()
        {
            base.validate();
            checkRequiredItems("directory", "passwd");
        }

    }

    sealed class BackupDbContentSettings : BackupContentSettings
    {
        /// <summary>
        /// passwd is the repository password here, while DbServerPassword reads the separate
        /// password item for the database login.
        /// </summary>
        protected override string repositoryPassword { get { return m_items["passwd"]; } }

        public string DbName { get { return m_items["name"]; } }
        public string DbServerLogin { get { return m_items["user"]; } }
        public string DbServerType { get { return m_items["type"]; } }
        public string DbServerPassword { get { return m_items["password"]; } }
        public string DbServerHost { get { return m_items["host"]; } }
        public ushort? DbServerPort
        {
            get
            {
                if (!m_items.ContainsKey("port") || string.IsNullOrEmpty(m_items["port"]))
                {
                    return null;
                }
                else
                {
                    // validate already converted this value to UInt16, so the cast cannot drop
                    // bits; 3306 stays 3306.
                    return (ushort)Convert.ToInt64(m_items["port"]);
                }
            }
        }

        protected override void validate()
        {
            base.validate();
            checkRequiredItems("name", "type", "user", "password", "host", "passwd");
            // The port is optional, but when present it must fit 0 to 65535 or loading fails with
            // the input exception.
            if (m_items.ContainsKey("port") && !string.IsNullOrEmpty(m_items["port"]))
                try
                {
                    Convert.ToUInt16(m_items["port"]);
                }
                catch (Exception ex)
                {
                    throw new BackupContentInvalidInputException("Input data is invalid. 'port' item cannot be converted to UInt16. The value is  " + m_items["port"], ex);
                }
        }
    }

    [Serializable]
    public class BackupContentInvalidInputException : BUFatalException
    {
        public BackupContentInvalidInputException(string message)
            : base(message)
        { }

        public BackupContentInvalidInputException(string message, Exception innerException)
            : base(message, innerException)
        { }

        protected BackupContentInvalidInputException(System.Runtime.Serialization.SerializationInfo info,
                                          System.Runtime.Serialization.StreamingContext context)
            : base(info, context)
        { }
    }



}
