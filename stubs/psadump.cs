// Stands in for the backup agent's libraries (psadump): the members that torvovio.Hg calls.
using System;
using System.IO;
using psadumpagent;
using psadumpagent.Metadata;

namespace psadump
{
    /// <summary>
    /// Writes the job's log, psadump.log, into the session folder.
    /// </summary>
    public class PsaDumpEnv : DumpEnv
    {
        public PsaDumpEnv(DumpParams dumpParams)
            : base(dumpParams)
        { }

        public override void Log(string message)
        {
            File.AppendAllText(Path.Combine(Params.m_sessionPath, "psadump.log"), DateTime.UtcNow.ToString("u") + " " + message + Environment.NewLine);
        }
    }
}
