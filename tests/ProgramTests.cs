using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using Xunit;

namespace VncLauncher.Tests
{
    // All tests stay in this one class, so that no two runs of the program overlap.
    public class ProgramTests
    {
        static readonly string Folder = AppDomain.CurrentDomain.BaseDirectory;
        static readonly string LogFile = Path.Combine(Folder, "VncLauncher.log");

        class Result
        {
            public int ExitCode;
            public string Output;
            public string Log;
        }

        // Starts the built program as its users do, and returns what this run added to the log.
        static Result Run(params string[] args)
        {
            long logStart = File.Exists(LogFile) ? new FileInfo(LogFile).Length : 0;
            var info = new ProcessStartInfo("mono", "VncLauncher.exe " + String.Join(" ", args))
            {
                WorkingDirectory = Folder,
                UseShellExecute = false,
                RedirectStandardOutput = true,
            };
            info.EnvironmentVariables["MONO_IOMAP"] = "all";
            using (var p = Process.Start(info))
            {
                string output = p.StandardOutput.ReadToEnd();
                p.WaitForExit();
                using (var log = new FileStream(LogFile, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                {
                    log.Seek(logStart, SeekOrigin.Begin);
                    return new Result { ExitCode = p.ExitCode, Output = output, Log = new StreamReader(log).ReadToEnd() };
                }
            }
        }

        [Fact]
        public void LogsArgumentsWithSessionCookiesMasked()
        {
            var r = Run(WebUtility.UrlEncode("onlyrepeater false aspxauth AUTHVALUE42 aspxsessionid SESSIONVALUE42"));

            Assert.Equal(0, r.ExitCode);
            Assert.Contains("onlyrepeater false aspxauth *** aspxsessionid ***", r.Log);
            Assert.DoesNotContain("AUTHVALUE42", r.Log);
            Assert.DoesNotContain("SESSIONVALUE42", r.Log);
        }
    }
}
