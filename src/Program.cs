/*
 * Launches a VNC viewer from a URL-encoded command argument, trying a direct connection first and
 * falling back to a repeater connection. Main either runs a one-word Firefox maintenance command
 * or parses keyword/value pairs into direct and repeater argument strings. If both are present,
 * the direct viewer runs to completion and only a nonzero exit code leads on to the repeater path.
 * The repeater path can first request a session URL using the supplied auth and session cookies.
 * Any failure on either path is logged and Main still returns 0.
 */
using NLog;
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Security;
using System.Reflection;
using System.Security.Cryptography.X509Certificates;
using System.Text.RegularExpressions;
using System.Web;

namespace VncLauncher
{
    static class Program
    {
        static Logger Log = LogManager.GetCurrentClassLogger();        
        [STAThread]
        static int Main(string[] args)
        {
            Console.WriteLine("Application started...");
            Log.Info("Application started...");
            foreach (var arg in args)
            {
                // Decodes each argument for the log and masks the token after aspxauth or
                // aspxsessionid, so "aspxauth ABC123" is logged as "aspxauth ***".
                Log.Info(Regex.Replace(HttpUtility.UrlDecode(arg) ?? "", @"(aspxauth|aspxsessionid)\s+\S+", "$1 ***", RegexOptions.IgnoreCase));
            }

            // These hold the values parsed from the single encoded argument; any not supplied stay
            // null or false and disable the matching step below.
            string repeaterVncArgs = null;
            string directVncArgs = null;
            bool onlyRepeater = false;
            string startRepeaterSessionUrl = null;
            string aspxAuth = null;
            string aspxSessionId = null;

            if (args.Length == 1)
            {
                if (args[0] == "/configure")
                {
                    ConfigureFireFox();
                    return 0;
                }                

                if (args[0] == "/findfirefox")
                {
                    return FindFireFox();
                }

                if (args[0] == "/stopfirefox")
                {
                    return StopFireFox();
                }

                // Values cannot contain spaces because the decoded string is split on spaces.
                // Inside a value, ';' stands for a space and '~' for a literal ';'. For example,
                // "direct -host;h~1" yields directVncArgs "-host h;1".
                string[] arguments = HttpUtility.UrlDecode(args[0]).TrimEnd('/').Split(' ');
                // The bound stops at the second-to-last token, so each keyword consumes the token
                // after it through ++i. A trailing keyword with no value and any unknown token are
                // skipped, and a repeated keyword overwrites the earlier value.
                for (int i = 0; i < arguments.Length - 1; i++)
                {
                    switch (arguments[i].ToLower())
                    {
                        case "repeater":
                            repeaterVncArgs = String.Join(" ", arguments[++i].Split(';')).Trim('"').Replace("~", ";");
                            break;
                        case "direct":
                            directVncArgs = String.Join(" ", arguments[++i].Split(';')).Trim('"').Replace("~", ";");
                            break;
                        case "onlyrepeater":
                            onlyRepeater = (arguments[++i].ToLower() == "true");
                            break;
                        case "aspxauth":
                            aspxAuth = arguments[++i];
                            break;
                        case "aspxsessionid":
                            aspxSessionId = arguments[++i];
                            break;
                        case "startrepeatersessionurl":
                            startRepeaterSessionUrl = arguments[++i];
                            break;
                    }
                }
            }
            else
            {
                // With zero or several raw arguments, they are joined and passed unchanged to the
                // viewer as a direct connection, and no repeater fallback is set.
                directVncArgs = String.Join(" ", args);
            }

            if (onlyRepeater)
            {
                directVncArgs = null;
            }

            try
            {
                if (!String.IsNullOrEmpty(directVncArgs))
                {
                    // When a repeater fallback exists, this adds -autocloseerrordialog to the
                    // viewer arguments.
                    var p = StartVncClient(directVncArgs, !String.IsNullOrEmpty(repeaterVncArgs));
                    if (String.IsNullOrEmpty(repeaterVncArgs))
                    {
                        return 0;
                    }

                    // Blocks until the direct viewer exits. Exit code 0 ends the launcher, and any
                    // other code falls through to the repeater attempt.
                    p.WaitForExit();
                    if (p.ExitCode == 0)
                    {
                        return 0;
                    }
                }

                if (!String.IsNullOrEmpty(repeaterVncArgs))
                {
                    Log.Info("Starting VNC using the repeater");
                    if (startRepeaterSessionUrl != null)
                    {
                        // This process-wide callback accepts a server certificate only when no SSL
                        // policy errors were reported.
                        ServicePointManager.ServerCertificateValidationCallback = 
                            (sender, certificate, chain, sslPolicyErrors) => sslPolicyErrors == SslPolicyErrors.None;

                        // No method is set, so the request goes out as a GET with only the two
                        // cookies attached.
                        var req = (HttpWebRequest)WebRequest.Create(startRepeaterSessionUrl);
                        req.ContentType = "application/x-www-form-urlencoded";
                        req.UseDefaultCredentials = false;
                        Uri uri = new Uri(startRepeaterSessionUrl);
                        Uri hostUri = new Uri(uri.Scheme + "://" + uri.Authority);
                        req.TryAddCookie(hostUri, new Cookie(".ASPXAUTH", aspxAuth) { Domain = hostUri.Host });
                        req.TryAddCookie(hostUri, new Cookie("ASP.NET_SessionId", aspxSessionId) { Domain = hostUri.Host });

                        // An error status raises a WebException, which the catch below logs, and
                        // the repeater viewer is then not started.
                        var resp = (HttpWebResponse)req.GetResponse();
                        Log.Info("Response: {0}", resp.StatusCode);
                        resp.Close();
                        
                        // Waits one second after the session request before starting the repeater
                        // viewer.
                        System.Threading.Thread.Sleep(1000);
                    }

                    StartVncClient(repeaterVncArgs, false);
                }
            }
            catch (Exception e)
            {
                Log.Warn(e, "Failed to start vnc session. Exception: {0}.", e.Message);
            }

            return 0;
        }

        /// <summary>
        /// Returns the process exit code: 1 if any process named firefox is running, 0 otherwise.
        /// </summary>
        static int FindFireFox()
        {
            var proc = Process.GetProcessesByName("firefox");
            if (proc.Length == 0)
            {
                return 0;
            }

            return 1;
        }

        /// <summary>
        /// Asks each Firefox process to close and waits up to 10 seconds before killing it. A
        /// failure on one process is logged and the loop moves on to the next.
        /// </summary>
        static int StopFireFox()
        {
            var proc = Process.GetProcessesByName("firefox");
            foreach (var p in proc)
            {
                try
                {
                    Log.Info("Closing process " + p.ProcessName);
                    p.CloseMainWindow();
                    if (!p.WaitForExit(10000))
                    {
                        Log.Info("Terminating process " + p.ProcessName);
                        p.Kill();
                    }
                }
                catch (Exception e)
                {
                    Log.Info(e, "Closing process failed. Exception: {0} ", e.Message);
                }
            }
            
            return 0;
        }

        /// <summary>
        /// Registers the srvnc scheme in every Firefox profile's mimeTypes.rdf that does not
        /// already mention handler:srvnc.
        /// </summary>
        static void ConfigureFireFox()
        {
            Console.WriteLine("Configuring Firefox.");
            Log.Info("Configuring Firefox.");
            var template = "\r\n" +
                "  <RDF:Description RDF:about=\"urn:scheme:handler:srvnc\"\r\n" +
                "                   NC:useSystemDefault=\"true\"\r\n" +
                "                   NC:alwaysAsk=\"false\">\r\n" +
                "  </RDF:Description>\r\n" +
                "  <RDF:Description RDF:about=\"urn:scheme:srvnc\"\n" +
                "                   NC:value=\"srvnc\">\n" +
                "    <NC:handlerProp RDF:resource=\"urn:scheme:handler:srvnc\"/>\n" +
                "  </RDF:Description>\r\n";

            try
            {
                var di = new DirectoryInfo(Environment.ExpandEnvironmentVariables(@"%APPDATA%\Mozilla\Firefox\Profiles\"));
                if (!di.Exists)
                {
                    return;
                }

                foreach (var d in di.GetDirectories())
                {
                    Log.Info("Find profile " + d.FullName);
                    var file = Path.Combine(d.FullName, "mimeTypes.rdf");
                    if (File.Exists(file))
                    {
                        var content = File.ReadAllText(file);
                        if (!content.Contains("handler:srvnc"))
                        {
                            int i = content.IndexOf("<RDF:Description");
                            // The template goes just before the first RDF:Description. If none is
                            // found, or one sits at index 0, the file is left as is.
                            if (i > 0)
                            {
                                Log.Info("Adding mime type in Firefox.");
                                File.WriteAllText(file, content.Substring(0, i) + template + content.Substring(i));
                            }
                        }
                    }
                }
            }
            catch (Exception)
            {                
            }
        }

        /// <summary>
        /// Runs vncviewer.exe from the launcher's own directory and returns the process handle for
        /// callers that wait on it.
        /// </summary>
        static Process StartVncClient(string vncArgs, bool autoClose)
        {
            string args = (autoClose ? "-autocloseerrordialog " : "") + vncArgs;
            string vncViewerPath = Path.Combine(Path.GetDirectoryName(Assembly.GetEntryAssembly().Location), "vncviewer.exe");
            Log.Info("Starting " + vncViewerPath + " " + args);
            return Process.Start(new ProcessStartInfo(vncViewerPath, args));
        }

        /// <summary>
        /// Extension method that creates a cookie container on first use, so the two cookie calls
        /// above share one container. It returns false without changes for a request that is not an
        /// HttpWebRequest.
        /// </summary>
        public static bool TryAddCookie(this WebRequest webRequest, Uri target, Cookie cookie)
        {
            var request = webRequest as HttpWebRequest;
            if (request != null)
            {
                if (request.CookieContainer == null)
                {
                    request.CookieContainer = new CookieContainer();
                }
                request.CookieContainer.Add(target, cookie);
                return true;
            }
            return false;
        }
    }
}
