/*
 * Test helpers that run the program in-process. Hg writes the items into a perlData/hashref XML
 * file, swaps the console writers, calls Program.Main and returns the exit code with captured
 * output and error text. FtpServer starts a pyftpdlib process on a free loopback port and waits
 * until it accepts connections. Through FtpCollection, xUnit shares one FtpServer among all tests
 * in the "ftp" collection and disposes it afterwards, which kills the process.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Xml.Linq;
using Xunit;

// Main writes to the process-wide console, so the tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace torvovio.Hg.Tests
{
    /// <summary>
    /// Runs the program's Main on an input file written from the given items; a null value is
    /// written as defined="false".
    /// </summary>
    static class Hg
    {
        public static readonly string Root = Directory.CreateTempSubdirectory("hg-tests").FullName;

        /// <summary>
        /// The static constructor runs before Hg is first used, so PSADUMP_ROOT points at Root
        /// before any call reads it.
        /// </summary>
        static Hg()
        {
            Environment.SetEnvironmentVariable("PSADUMP_ROOT", Root);
        }

        public static string SessionDir(string sessionId)
        {
            // On Unix a backslash is an ordinary name character, so this is one folder named
            // PMM\sessions directly under Root.
            return Path.Combine(Root, @"PMM\sessions", sessionId);
        }

        public static (int code, string output, string error) Run(string call, Dictionary<string, string> items)
        {
            // A new file name for each run keeps runs from overwriting each other's input.
            string input = Path.Combine(Root, Guid.NewGuid().ToString("N") + ".xml");
            // The cast to object lets ?? pick between text and an attribute. For example,
            // {"workDir", null} gives <item key="workDir" defined="false"/>, while {"destDir", ""}
            // gives an empty item without that attribute.
            new XElement("perlData", new XElement("hashref", items.Select(i =>
                new XElement("item", new XAttribute("key", i.Key), i.Value ?? (object)new XAttribute("defined", "false"))))).Save(input);
            var output = new StringWriter();
            var error = new StringWriter();
            // The console is process-wide, hence the assembly attribute that turns off parallel
            // tests; the old writers come back in finally even if Main throws.
            TextWriter oldOutput = Console.Out, oldError = Console.Error;
            Console.SetOut(output);
            Console.SetError(error);
            try
            {
                int code = Program.Main(new[] { call, input });
                return (code, output.ToString(), error.ToString());
            }
            finally
            {
                Console.SetOut(oldOutput);
                Console.SetError(oldError);
            }
        }
    }

    /// <summary>
    /// Debian's pyftpdlib on loopback, serving a temp folder to one user.
    /// </summary>
    public sealed class FtpServer : IDisposable
    {
        public const string User = "hg";
        public const string Password = "ftp p@ss";
        public readonly string Root = Directory.CreateTempSubdirectory("hg-ftp").FullName;
        public readonly int Port;
        readonly Process m_process;

        public FtpServer()
        {
            // Port 0 lets the system pick a free port, which is read back and released so
            // pyftpdlib can bind it.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            Port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            var startInfo = new ProcessStartInfo("/usr/bin/python3") { RedirectStandardError = true };
            // -w gives the one user write access, which uploads need; -d sets the served folder.
            foreach (string argument in new[] { "-m", "pyftpdlib", "-i", "127.0.0.1", "-p", Port.ToString(), "-w", "-d", Root, "-u", User, "-P", Password })
            {
                startInfo.ArgumentList.Add(argument);
            }
            m_process = Process.Start(startInfo);
            // Standard error is redirected and drained by an empty handler so the server never
            // blocks on a full pipe.
            m_process.ErrorDataReceived += delegate { };
            m_process.BeginErrorReadLine();
            // Up to 100 connection attempts 100 ms apart, about 10 seconds, before giving up.
            for (int i = 0; i < 100; i++)
            {
                try
                {
                    using (new TcpClient("127.0.0.1", Port)) return;
                }
                catch (SocketException)
                {
                    Thread.Sleep(100);
                }
            }
            throw new InvalidOperationException("The FTP server did not start");
        }

        /// <summary>
        /// The user is in the URL, but the password is passed separately in the passwd item.
        /// </summary>
        public string WorkDir { get { return $"ftp://{User}@127.0.0.1:{Port}/repo"; } }

        public void Dispose()
        {
            m_process.Kill();
        }
    }

    [CollectionDefinition("ftp")]
    public class FtpCollection : ICollectionFixture<FtpServer>
    {
    }
}
