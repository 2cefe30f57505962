/*
 * Checks input validation through Program.Main. Missing items are named together in one error,
 * session ids containing a dot or slash are refused, and an unknown call or a missing input
 * argument prints the usage line; each case exits with code 1.
 */
using System.Collections.Generic;
using Xunit;

namespace torvovio.Hg.Tests
{
    public class InputTests
    {
        [Fact]
        public void EveryAbsentItemIsNamed()
        {
            var result = Hg.Run("CloseSession", new Dictionary<string, string>());
            Assert.Equal(1, result.code);
            Assert.Contains("absent or has empty value: sessionId", result.error);

            // A null value, written as defined="false", an empty string and a missing key all
            // count as absent. The error lists them in one line, in the order that line expects.
            result = Hg.Run("BackupWebContent", new Dictionary<string, string> { { "sessionId", "s" }, { "workDir", null }, { "destDir", "" } });
            Assert.Equal(1, result.code);
            Assert.Contains("absent or has empty value: workDir, destDir, destFile, passiveMode", result.error);

            var database = new Dictionary<string, string> { { "sessionId", "s" }, { "workDir", "ftp://u@h/" }, { "destDir", "d" }, { "destFile", "f" }, { "passiveMode", "1" } };
            // All the shared items are present here, so only the database items and passwd are
            // reported.
            result = Hg.Run("BackupDatabase", database);
            Assert.Equal(1, result.code);
            Assert.Contains("absent or has empty value: name, type, user, password, host, passwd", result.error);
        }

        [Theory]
        [InlineData("a.b")]
        [InlineData("a/b")]
        public void SessionIdWithDotOrSlashIsRefused(string sessionId)
        {
            var result = Hg.Run("GetLogs", new Dictionary<string, string> { { "sessionId", sessionId } });
            Assert.Equal(1, result.code);
            Assert.Contains("Session id contains forbidden characters. Session id is " + sessionId, result.error);
        }

        [Fact]
        public void UnknownCallOrMissingInputPrintsUsage()
        {
            var result = Hg.Run("Backup", new Dictionary<string, string> { { "sessionId", "s" } });
            Assert.Equal(1, result.code);
            Assert.StartsWith("Usage:", result.error);
            // With one argument Main stops at the count check and reads no file.
            Assert.Equal(1, Program.Main(new[] { "GetLogs" }));
        }
    }
}
