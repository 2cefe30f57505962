/*
 * Runs one backup-agent call named on the command line. The call name picks a lambda from a table,
 * and the lambda loads that call's settings type from the XML input file and passes it to the
 * ContentBackupHelper method of the same name. Main returns 0 on success and 1 on bad arguments or
 * any exception, and prints only the exception's message to standard error.
 */
using System;
using System.Collections.Generic;

namespace torvovio.Hg
{
    /// <summary>
    /// Runs one remote call: a call name, one of ContentBackupHelper's public methods, and the
    /// input XML file that its settings are loaded from.
    /// </summary>
    public static class Program
    {
        /// <summary>
        /// Keys use the default, case-sensitive string comparer. The two backup calls load their
        /// own settings classes, and the other calls load plain RemoteCallSettings.
        /// </summary>
        static readonly Dictionary<string, Action<string>> s_calls = new Dictionary<string, Action<string>>
        {
            { "BackupWebContent", f => ContentBackupHelper.BackupWebContent(RemoteCallSettings.Load<BackupWebContentSettings>(f)) },
            { "BackupDatabase", f => ContentBackupHelper.BackupDatabase(RemoteCallSettings.Load<BackupDbContentSettings>(f)) },
            { "GetCreatedContentInfo", f => ContentBackupHelper.GetCreatedContentInfo(RemoteCallSettings.Load<RemoteCallSettings>(f)) },
            { "GetLogs", f => ContentBackupHelper.GetLogs(RemoteCallSettings.Load<RemoteCallSettings>(f)) },
            { "CloseSession", f => ContentBackupHelper.CloseSession(RemoteCallSettings.Load<RemoteCallSettings>(f)) },
        };

        public static int Main(string[] args)
        {
            // Checking the key here keeps an unknown name away from the indexer below, where it
            // would throw KeyNotFoundException and print that message instead of the usage line.
            if (args.Length != 2 || !s_calls.ContainsKey(args[0]))
            {
                Console.Error.WriteLine("Usage: torvovio.Hg CALL INPUT.xml, where CALL is one of " + string.Join(", ", s_calls.Keys));
                return 1;
            }
            try
            {
                s_calls[args[0]](args[1]);
                return 0;
            }
            catch (Exception ex)
            {
                // No stack trace is printed; the tests match these messages word for word, for
                // example the list of absent items.
                Console.Error.WriteLine(ex.Message);
                return 1;
            }
        }
    }
}
