/*
 * Runs the built VncLauncher program under mono as a child process and checks its exit code, the
 * "vncviewer" lines it prints and the text it appended to its shared log file. xUnit makes a new
 * ProgramTests instance for each test. Each instance opens a loopback TCP listener to act as a
 * reachable VNC server, and it keeps a free port where nothing listens as an unreachable one.
 * SessionServer stands in for the HTTP endpoint that opens a repeater session and records each
 * request it gets. Run points APPDATA at a per-instance temp folder, which also holds the profile
 * files and the fake firefox process. Dispose stops the listener, kills a fake firefox that is
 * still running and deletes that folder.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Xunit;

namespace VncLauncher.Tests
{
    // All tests stay in this one class, so that no two runs of the program overlap.
    public class ProgramTests : IDisposable
    {
        static readonly string Folder = AppDomain.CurrentDomain.BaseDirectory;
        /// <summary>
        /// Every run appends to this one log, so Run reads only the bytes added after the length it
        /// measured before starting.
        /// </summary>
        static readonly string LogFile = Path.Combine(Folder, "VncLauncher.log");

        // A VNC server (or repeater) that takes connections, and a port where nothing listens.
        readonly TcpListener vnc = new TcpListener(IPAddress.Loopback, 0);
        readonly string closed = "127.0.0.1::" + FreePort();
        /// <summary>
        /// A unique folder name that is only created when a test needs it, which is why Dispose
        /// checks that it exists.
        /// </summary>
        readonly string temp = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());
        Process firefox;

        /// <summary>
        /// The OS assigns the port when the listener starts in the constructor, so this must not be
        /// read before then.
        /// </summary>
        string VncServer => "127.0.0.1:" + ((IPEndPoint)vnc.LocalEndpoint).Port;
        string VncDirect => VncServer.Replace(":", "::");

        public ProgramTests()
        {
            vnc.Start();
        }

        public void Dispose()
        {
            vnc.Stop();
            // StopFirefoxEndsIt may already have ended the process, so it is killed only if it is
            // still running.
            if (firefox != null && !firefox.HasExited)
            {
                firefox.Kill();
                firefox.WaitForExit();
            }
            if (Directory.Exists(temp))
            {
                Directory.Delete(temp, true);
            }
        }

        class Result
        {
            public int ExitCode;
            public string Log;
            public string[] ViewerCalls;
        }

        // Answers every request with one status and records its method and session cookies.
        class SessionServer : IDisposable
        {
            readonly HttpListener listener = new HttpListener();
            public readonly List<string> Requests = new List<string>();
            /// <summary>
            /// HttpListener prefixes must end with a slash, and the same string is passed to the
            /// program as the session URL.
            /// </summary>
            public readonly string Url = "http://127.0.0.1:" + FreePort() + "/";

            public SessionServer(HttpStatusCode status)
            {
                listener.Prefixes.Add(Url);
                listener.Start();
                // Serves requests on a background thread until Dispose closes the listener.
                Task.Run(() =>
                {
                    while (listener.IsListening)
                    {
                        var context = listener.GetContext();
                        var cookies = context.Request.Cookies;
                        // The list is filled on the server thread while the test thread reads it.
                        // An entry such as "GET AUTH1 SID1" has an empty field where a cookie is
                        // missing.
                        lock (Requests)
                        {
                            Requests.Add(context.Request.HttpMethod + " " + cookies[".ASPXAUTH"]?.Value + " " + cookies["ASP.NET_SessionId"]?.Value);
                        }
                        context.Response.StatusCode = (int)status;
                        context.Response.Close();
                    }
                });
            }

            public void Dispose()
            {
                listener.Close();
            }
        }

        /// <summary>
        /// Binding port 0 makes the OS choose an unused port. The port is read back and released at
        /// once.
        /// </summary>
        static int FreePort()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        // Starts the built program as its users do, and returns what this run added to the log.
        Result Run(params string[] args)
        {
            // Zero when no log exists yet, so the whole new file is read.
            long logStart = File.Exists(LogFile) ? new FileInfo(LogFile).Length : 0;
            var info = new ProcessStartInfo("mono", "VncLauncher.exe " + String.Join(" ", args))
            {
                WorkingDirectory = Folder,
                UseShellExecute = false,
                RedirectStandardOutput = true,
            };
            // Makes Mono ignore case and path-separator differences when the program opens files.
            info.EnvironmentVariables["MONO_IOMAP"] = "all";
            // Redirects the program's per-user folder so that /configure finds the Mozilla
            // profiles created under temp.
            info.EnvironmentVariables["APPDATA"] = temp;
            using (var p = Process.Start(info))
            using (var log = new FileStream(LogFile, FileMode.OpenOrCreate, FileAccess.Read, FileShare.ReadWrite))
            {
                // Output is read to the end before WaitForExit so that a full stdout pipe cannot
                // block the child.
                string output = p.StandardOutput.ReadToEnd();
                p.WaitForExit();
                // FileShare.ReadWrite allowed the program to keep writing while this handle was
                // open. Seeking skips everything earlier runs wrote.
                log.Seek(logStart, SeekOrigin.Begin);
                return new Result
                {
                    ExitCode = p.ExitCode,
                    Log = new StreamReader(log).ReadToEnd(),
                    ViewerCalls = output.Split('\n').Where(l => l.StartsWith("vncviewer ")).Select(l => l.TrimEnd('\r')).ToArray(),
                };
            }
        }

        /// <summary>
        /// URL-encoding turns spaces into "+", so a whole link with its key/value pairs reaches the
        /// program as one argument.
        /// </summary>
        static string Link(string text)
        {
            return WebUtility.UrlEncode(text);
        }

        [Fact]
        public void LogsArgumentsWithSessionCookiesMasked()
        {
            var r = Run(Link("onlyrepeater false aspxauth AUTHVALUE42 aspxsessionid SESSIONVALUE42"));

            Assert.Equal(0, r.ExitCode);
            Assert.Contains("onlyrepeater false aspxauth *** aspxsessionid ***", r.Log);
            Assert.DoesNotContain("AUTHVALUE42", r.Log);
            Assert.DoesNotContain("SESSIONVALUE42", r.Log);
        }

        [Fact]
        public void PlainArgumentsStartTheViewerStraightAway()
        {
            var r = Run(VncDirect, "-password", "x");

            Assert.Equal(0, r.ExitCode);
            Assert.Equal(new[] { "vncviewer " + VncDirect + " -password x" }, r.ViewerCalls);
        }

        [Fact]
        public void LinkFallsBackToRepeaterAfterOpeningSession()
        {
            using (var server = new SessionServer(HttpStatusCode.OK))
            {
                // The direct attempt on the closed port fails, so the program sends one GET
                // carrying both cookies and then starts the repeater viewer. Its arguments are
                // split on ";", and "~" comes out as ";", so "a~b" becomes "a;b".
                var r = Run(Link("direct " + closed + " repeater -proxy;" + VncServer + ";ID:7;-password;a~b aspxauth AUTH1 aspxsessionid SID1 startrepeatersessionurl " + server.Url));

                Assert.Equal(new[] { "vncviewer -autocloseerrordialog " + closed, "vncviewer -proxy " + VncServer + " ID:7 -password a;b" }, r.ViewerCalls);
                Assert.Equal(new[] { "GET AUTH1 SID1" }, server.Requests);
            }
        }

        [Fact]
        public void LinkStopsWhenDirectConnectionSucceeds()
        {
            using (var server = new SessionServer(HttpStatusCode.OK))
            {
                // The listener accepts the direct connection, so no session request is sent and no
                // repeater viewer starts.
                var r = Run(Link("direct " + VncDirect + " repeater -proxy;" + VncServer + ";ID:7 aspxauth A aspxsessionid S startrepeatersessionurl " + server.Url));

                Assert.Equal(new[] { "vncviewer -autocloseerrordialog " + VncDirect }, r.ViewerCalls);
                Assert.Empty(server.Requests);
            }
        }

        [Fact]
        public void OnlyRepeaterSkipsDirectConnection()
        {
            // With onlyrepeater true the direct viewer is never started, even though its address
            // would connect.
            var r = Run(Link("direct " + VncDirect + " repeater -proxy;" + VncServer + ";ID:7 onlyrepeater true"));

            Assert.Equal(new[] { "vncviewer -proxy " + VncServer + " ID:7" }, r.ViewerCalls);
        }

        [Fact]
        public void FailedSessionRequestIsLoggedAndStartsNoRepeater()
        {
            using (var server = new SessionServer(HttpStatusCode.InternalServerError))
            {
                // The 500 answer makes the program log a warning and skip the repeater, but it
                // still exits with 0.
                var r = Run(Link("direct " + closed + " repeater -proxy;" + VncServer + ";ID:7 aspxauth A aspxsessionid S startrepeatersessionurl " + server.Url));

                Assert.Equal(0, r.ExitCode);
                Assert.Equal(new[] { "vncviewer -autocloseerrordialog " + closed }, r.ViewerCalls);
                Assert.Single(server.Requests);
                Assert.Contains("WARN Failed to start vnc session", r.Log);
            }
        }

        [Fact]
        public void ConfigureAddsSrvncHandlerOnceToEachProfileFile()
        {
            string profiles = Path.Combine(temp, "Mozilla", "Firefox", "Profiles");
            string file = Path.Combine(profiles, "default", "mimeTypes.rdf");
            Directory.CreateDirectory(Path.Combine(profiles, "empty"));
            Directory.CreateDirectory(Path.GetDirectoryName(file));
            // A minimal profile that has only the urn:mimetypes description. The two runs check
            // that the srvnc entries are added once and placed before it. The "empty" profile has
            // no file, and none must be created there.
            File.WriteAllText(file, "<RDF:RDF>\n  <RDF:Description RDF:about=\"urn:mimetypes\">\n  </RDF:Description>\n</RDF:RDF>\n");

            Run("/configure");
            Run("/configure");

            string content = File.ReadAllText(file);
            Assert.Single(Regex.Matches(content, "RDF:about=\"urn:scheme:handler:srvnc\""));
            Assert.Single(Regex.Matches(content, "RDF:about=\"urn:scheme:srvnc\""));
            Assert.True(content.IndexOf("urn:scheme:srvnc") < content.IndexOf("urn:mimetypes"));
            Assert.False(File.Exists(Path.Combine(profiles, "empty", "mimeTypes.rdf")));
        }

        // A process named firefox: a copy of the system's sleep program.
        void StartFirefox()
        {
            // The copy is named firefox so the process matches by name, and "60" keeps it alive
            // for longer than a test takes.
            string file = Path.Combine(temp, "firefox");
            Directory.CreateDirectory(temp);
            File.Copy("/bin/sleep", file);
            firefox = Process.Start(new ProcessStartInfo(file, "60") { UseShellExecute = false });
        }

        [Fact]
        public void FindFirefoxAnswersWhetherItRuns()
        {
            // Exit code 0 means no firefox process was found, and 1 means one is running.
            Assert.Equal(0, Run("/findfirefox").ExitCode);
            StartFirefox();
            Assert.Equal(1, Run("/findfirefox").ExitCode);
        }

        [Fact]
        public void StopFirefoxEndsIt()
        {
            StartFirefox();
            Assert.Equal(0, Run("/stopfirefox").ExitCode);
            Assert.True(firefox.HasExited);
        }
    }
}
