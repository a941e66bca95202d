/*
 * Shared helpers for the tests: fresh temp folders, file and script writing, polling a condition,
 * and running a program to collect its output. Run is the only process launcher, so every child
 * process gets English LANG unless told otherwise, no LD_PRELOAD or LD_LIBRARY_PATH from the test
 * run, a closed stdin and a five-minute limit.
 */
using System;
using System.Diagnostics;
using System.IO;

namespace InstallationTools.Tests
{
    static class TestSupport
    {
        public static string BinDir
        {
            get { return AppDomain.CurrentDomain.BaseDirectory; }
        }

        public static string NewFolder()
        {
            // A GUID in "N" format is 32 hex digits without dashes, so each call gets its own
            // folder.
            string dir = Path.Combine(Path.GetTempPath(), "lantera-tests", Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            return dir;
        }

        public static void WaitUntil(Func<bool> condition)
        {
            // Waits at most 600 × 50 ms = 30 s and returns silently either way, so the caller's
            // next assertion reports a timeout.
            for (int i = 0; i < 600 && !condition(); i++)
            {
                System.Threading.Thread.Sleep(50);
            }
        }

        /// <summary>Writes a shell script with its run bit.</summary>
        public static void WriteScript(string path, string text)
        {
            Write(path, "#!/bin/sh\n" + text);
            Run(Path.GetDirectoryName(path), "chmod", "+x \"" + path + "\"");
        }

        public static string Write(string path, string text)
        {
            // Missing parent folders are created first, so callers can write deep paths at once.
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllText(path, text);
            return path;
        }

        /// <summary>Runs a program and returns what it printed; LANG is English unless given.</summary>
        public static string Run(string workDir, string fileName, string arguments, params string[] environment)
        {
            ProcessStartInfo psi = new ProcessStartInfo(fileName, arguments);
            psi.UseShellExecute = false;
            psi.RedirectStandardOutput = true;
            psi.RedirectStandardError = true;
            psi.RedirectStandardInput = true;
            psi.WorkingDirectory = workDir;
            // LANG is set before the pairs loop, so a LANG pair from the caller replaces it.
            psi.EnvironmentVariables["LANG"] = "en_US.UTF-8";
            // The stand-ins that the test run itself is started with are not handed on.
            psi.EnvironmentVariables.Remove("LD_PRELOAD");
            psi.EnvironmentVariables.Remove("LD_LIBRARY_PATH");
            // Items come in name/value pairs; an odd last item is skipped by the i + 1 check.
            for (int i = 0; i + 1 < environment.Length; i += 2)
            {
                psi.EnvironmentVariables[environment[i]] = environment[i + 1];
            }
            using (Process p = Process.Start(psi))
            {
                // Closing stdin gives a child that reads input an end of file instead of a wait
                // forever.
                p.StandardInput.Close();
                // Both streams are read at the same time; reading one to the end while the other's
                // pipe fills could block the child.
                var error = p.StandardError.ReadToEndAsync();
                var output = p.StandardOutput.ReadToEndAsync();
                // 300000 ms is five minutes; the process is killed before the assertion so that it
                // is not left running.
                bool ended = p.WaitForExit(300000);
                if (!ended)
                {
                    p.Kill();
                }
                Xunit.Assert.True(ended, fileName + " did not end");
                // The result is all of stdout followed by all of stderr, not interleaved in the
                // order the lines were printed.
                return output.Result + error.Result;
            }
        }
    }
}
