/*
 * Finishes an installation by compiling the application's assemblies into native images with the
 * runtime's ngen.exe. Main first requires an Administrator account, then locates ngen.exe in the
 * running runtime's directory and stores its path in m_NgenFileLocation, which both CreateImages
 * overloads read, so FindOutNgenExe must succeed before either is called. With no command-line
 * arguments, it checks that it runs from an InstallationFinalizer folder under Tools in the
 * installation directory, gathers assemblies there by file patterns and runs ngen install on each.
 * With arguments, it passes them on as one ngen command line.
 */
using System;
using System.Collections;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Security.Principal;
using System.Text;

namespace InstallationFinalizer
{
    /// <summary>
    /// Generates native images for the installed application assemblies by calling ngen.exe.
    /// </summary>
    class Program
    {
        /// <summary>
        /// Registered in Main just before the work starts, so pressing Ctrl+C during the ngen runs
        /// does not end this program; Ctrl+Break is not cancelled and keeps its default handling.
        /// </summary>
        private static void Console_CancelKeyPress(object sender, ConsoleCancelEventArgs e)
        {
            if (e != null)
            {
                if (ConsoleSpecialKey.ControlC == e.SpecialKey)
                {
                    e.Cancel = true;
                }
            }
        }

        /// <summary>
        /// Runs "ngen install" for each of the given assemblies.
        /// </summary>
        /// <param name="alAssemblies"></param>
        private static void CreateImages(ArrayList alAssemblies)
        {
            // Declared outside the try so that, if an exception interrupts an assembly, the code
            // after the catch can still close the process left open.
            Process p = null;

            // An exception for any assembly ends the loop, so the assemblies after it in the list
            // are not processed.
            try
            {
                // An empty list prints nothing and starts no process.
                if (0 < alAssemblies.Count)
                {
                    Console.WriteLine("***");

                    foreach (string sAssembly in alAssemblies)
                    {
                        p = new Process();
                        p.StartInfo.FileName = m_NgenFileLocation;

                        // Each path is quoted so that a path with spaces reaches ngen as one
                        // argument, e.g. install "C:\App Dir\A.dll".
                        p.StartInfo.Arguments = "install \"" + sAssembly + "\"";

                        // StandardError can only be read when it is redirected and shell execution
                        // is turned off.
                        p.StartInfo.RedirectStandardError = true;
                        p.StartInfo.UseShellExecute = false;
                        p.Start();
                        // ngen's error output is read to its end and printed before the wait, so
                        // that ngen never blocks on a full pipe.
                        Console.Write(p.StandardError.ReadToEnd());
                        p.WaitForExit();
                        p.Close();
                        p.Dispose();
                    }
                }
            }
            catch (Exception x)
            {
                Console.WriteLine("ERROR: " + x.Message);
            }

            // After an exception this closes the process the loop left open; after a normal run p
            // is the last process, already closed.
            if (p != null)
            {
                p.Close();
                p.Dispose();
            }
        }

        /// <summary>
        /// Runs ngen once with the program's own arguments as its whole command line, so the caller
        /// chooses the ngen command, and prints ngen's exit code. Quoting changes the elements of
        /// cmdLineArgs in place.
        /// </summary>
        private static void CreateImages(string[] cmdLineArgs)
        {
            Console.WriteLine("***");
            Process p = new Process();
            p.StartInfo.FileName = m_NgenFileLocation;
            // The arguments are joined with single spaces. An argument containing spaces is quoted
            // again, since the command-line parser removed its quotes, so it reaches ngen whole.
            for (int i = 0; i < cmdLineArgs.Length; i++)
            {
                // E.g. the argument C:\My App\a.dll becomes "C:\My App\a.dll", and with a first
                // argument install the joined line is install "C:\My App\a.dll".
                if (cmdLineArgs[i].Contains(" "))
                {
                    cmdLineArgs[i] = "\"" + cmdLineArgs[i] + "\"";
                }
            }
            p.StartInfo.Arguments = string.Join(" ", cmdLineArgs);

            p.StartInfo.RedirectStandardError = true;
            p.StartInfo.UseShellExecute = false;

            try
            {
                // A start failure, such as a missing ngen.exe, goes to the catch below and is
                // printed; the exit code is then not shown.
                p.Start();

                // ngen's error output is read to its end before the wait, so that ngen never
                // blocks on a full pipe, then printed with the exit code.
                Console.WriteLine(p.StandardError.ReadToEnd());
                p.WaitForExit();
                Console.WriteLine("INFO: NGen exit code: " + p.ExitCode);

                p.Close();
                p.Dispose();
            }
            catch (Exception x)
            {
                Console.WriteLine("ERROR: " + x.Message);
            }

            if (p != null)
            {
                p.Close();
                p.Dispose();
            }
        }

        [System.Runtime.InteropServices.DllImport("mscoree.dll", EntryPoint = "GetCORSystemDirectory")]
        private static extern int GetCORSystemDirectory([System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.LPWStr)]
                                                         StringBuilder pbuffer, int cchBuffer, ref int dwlength);

        /// <summary>
        /// Asks mscoree.dll for the directory of the running runtime and expects ngen.exe in it.
        /// The path is stored in m_NgenFileLocation even when the file is missing; false then means
        /// it can't be used. Any exception, such as mscoree.dll failing to load, also gives false.
        /// </summary>
        public static bool FindOutNgenExe()
        {
            try
            {
                // Buffer capacity in characters, 260, the usual Windows path limit; the same
                // variable is passed by reference for the length the call reports.
                int i_MaxPathSize = 260;
                StringBuilder sbPath = new StringBuilder(i_MaxPathSize);
                GetCORSystemDirectory(sbPath, i_MaxPathSize, ref i_MaxPathSize);

                string strNetPath = sbPath.ToString();
                m_NgenFileLocation = Path.Combine(strNetPath, "ngen.exe");

                if (!File.Exists(m_NgenFileLocation))
                {
                    return false;
                }
            }
            catch
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// Set by FindOutNgenExe and null until then; both CreateImages overloads start this file.
        /// </summary>
        private static string m_NgenFileLocation = null;

        /// <summary>
        /// Printed for each failed check of the install location in Main.
        /// </summary>
        private static string m_ErrorMsgWrongPath = "Could not find the specified path. Please verify your LanteRa 6.0 installation.";

        /// <summary>
        /// True only when the current Windows account is in the built-in Administrators role; a
        /// null identity or any exception from the role check gives false. Without elevation under
        /// User Account Control the role is not reported, and Main's message then asks for Run as
        /// Administrator.
        /// </summary>
        private static bool IsAdminUser()
        {
            WindowsIdentity identity = WindowsIdentity.GetCurrent();
            WindowsPrincipal principal;
            bool ret = false;

            if (identity != null)
            {
                try
                {
                    //Create a windows principal from the current windows identity.
                    principal = new WindowsPrincipal(identity);

                    //Check whether the current windows principal has the "Administrator" role.
                    ret = principal.IsInRole(WindowsBuiltInRole.Administrator);
                }
                catch
                {
                    ret = false;
                }
            }
            else
            {
                return false;
            }

            return ret;
        }

        /// <summary>
        /// Prints version and environment, then stops with a message and waits for a key if the
        /// user is not an administrator or ngen.exe is not found. FindOutNgenExe runs before any
        /// CreateImages call, which needs the path it stores.
        /// </summary>
        static void Main(string[] args)
        {
            Console.Title = "LanteRa - InstallationFinalizer";
            Console.WriteLine("LanteRa - InstallationFinalizer - Version " + Assembly.GetExecutingAssembly().GetName().Version.ToString());
            Console.WriteLine("Copyright (c) 1994-2011 LanteRa GmbH, D-12345 Exampletown, Germany.");
            Console.WriteLine();

            Console.WriteLine("***");
            Console.WriteLine("INFO: Operating System '" + System.Environment.OSVersion + "'");
            Console.WriteLine("INFO: .NET " + System.Environment.Version.ToString());

            if (!IsAdminUser())
            {
                Console.WriteLine("ERROR: " +
                "The application can not continue. Your current user account does not have the required full " +
                "Administrator privileges. To finalize the installation, please close this program. " +
                "Log in as user with full administrator privileges, or manuallyselect the file " +
                "'InstallationFinalizer.exe' from the LanteRa installation directory " +
                "'Tools\\InstallationFinalizer',click the right mouse on it and choose 'Run as Administrator'.");
                Console.WriteLine("***");
                Console.WriteLine("Press any key to end this program.");
                Console.ReadKey(true); // intercept key so it's not printed to console
                return;
            }
            else
            {
                Console.WriteLine("INFO: This user profile has the necessary Administrator privileges.");
            }

            if (!FindOutNgenExe())
            {
                Console.WriteLine("ERROR: Could not find the program for generating native images.");
                Console.WriteLine("***");
                Console.WriteLine("Press any key to end this program.");
                Console.ReadKey(true); // intercept key so it's not printed to console
                return;
            }
            else
            {
                // Ctrl+C is ignored only from here on; during the checks above it still ends the
                // program.
                Console.CancelKeyPress += new ConsoleCancelEventHandler(Console_CancelKeyPress);

                ArrayList alAssemblies = new ArrayList();
                if (0 == args.Length)
                {
                    try
                    {
                        string[] files = null;

                        // DirectoryInfo is built on the executable's file path, and
                        // GetDirectoryName gives its folder. E.g. for
                        // C:\App\Tools\InstallationFinalizer\InstallationFinalizer.exe the folder
                        // is C:\App\Tools\InstallationFinalizer, its name must be
                        // InstallationFinalizer, its parent must be Tools, and C:\App becomes the
                        // installation directory.
                        DirectoryInfo dirInfo = new DirectoryInfo(Assembly.GetExecutingAssembly().Location);

                        // e.g.
                        // C:\Program Files\LanteRa GmbH\LanteRa 6.0\Tools\InstallationFinalizer

                        string installationFinalizerDir = Path.GetDirectoryName(dirInfo.FullName);

                        // e.g.
                        // InstallationFinalizer
                        string temp = new DirectoryInfo(installationFinalizerDir).Name;

                        // The name checks compare strings exactly and case-sensitively, so a
                        // folder named installationfinalizer fails. These failures return without
                        // waiting for a key.
                        if ("InstallationFinalizer" != temp)
                        {
                            Console.WriteLine("ERROR: " + m_ErrorMsgWrongPath);
                            return;
                        }

                        // continue with the parent dir, e.g.
                        // C:\Program Files\LanteRa GmbH\LanteRa 6.0\Tools
                        temp = new DirectoryInfo(installationFinalizerDir).Parent.Name;
                        if ("Tools" != temp)
                        {
                            Console.WriteLine("ERROR: " + m_ErrorMsgWrongPath);
                            return;
                        }

                        // continue with another parent dir, e.g.
                        // C:\Program Files\LanteRa GmbH\LanteRa 6.0
                        string ncInstallationDir = new DirectoryInfo(installationFinalizerDir).Parent.Parent.FullName;
                        // double check with LanteRa60.exe
                        if (false == File.Exists(Path.Combine(ncInstallationDir, "LanteRa60.exe")))
                        {
                            // Reached when the expected main executable is missing from the
                            // installation directory.
                            Console.WriteLine("ERROR: " + m_ErrorMsgWrongPath);
                            return;
                        }


                        // e.g. C:\Program Files\LanteRa GmbH\LanteRa 6.0\LanteRa.exe
                        // or   C:\Program Files\LanteRa GmbH\LanteRa 6.0\LanteRa60.exe
                        string searchPattern = "LanteRa*.exe";
                        // This pattern must match exactly two files; with any other count, e.g.
                        // one or three, none of its matches are added and only an INFO line is
                        // printed.
                        files = Directory.GetFiles(ncInstallationDir, searchPattern);
                        if (2 == files.Length)
                        {
                            for (int i = 0; i < files.Length; i++)
                            {
                                alAssemblies.Add(files[i]);
                            }
                        }
                        else
                        {
                            Console.WriteLine("INFO: File not found: '" + searchPattern + "'");
                        }


                        // Each of the next two patterns must match exactly one file, or it is
                        // skipped with an INFO line.
                        searchPattern = "NcFbVirt*.exe";
                        files = Directory.GetFiles(ncInstallationDir, searchPattern);
                        if (1 == files.Length)
                        {
                            alAssemblies.Add(files[0]);
                        }
                        else
                        {
                            Console.WriteLine("INFO: File not found: '" + searchPattern + "'");
                        }

                        searchPattern = "NcIoVirt*.exe";
                        files = Directory.GetFiles(ncInstallationDir, searchPattern);
                        if (1 == files.Length)
                        {
                            alAssemblies.Add(files[0]);
                        }
                        else
                        {
                            Console.WriteLine("INFO: File not found: '" + searchPattern + "'");
                        }

                        // The library patterns add every match in the order GetFiles returns them;
                        // no match only prints an INFO line.
                        searchPattern = "LanteRa*.dll";
                        files = Directory.GetFiles(ncInstallationDir, searchPattern);
                        if (0 < files.Length)
                        {
                            for (int i = 0; i < files.Length; i++)
                            {
                                alAssemblies.Add(files[i]);
                            }
                        }
                        else
                        {
                            Console.WriteLine("INFO: No files with this search pattern were found: '" + searchPattern + "'");
                        }


                        searchPattern = "Nc*UI.NET.dll";
                        files = Directory.GetFiles(ncInstallationDir, searchPattern);
                        if (0 < files.Length)
                        {
                            for (int i = 0; i < files.Length; i++)
                            {
                                alAssemblies.Add(files[i]);
                            }
                        }
                        else
                        {
                            Console.WriteLine("INFO: No files with this search pattern were found: '" + searchPattern + "'");
                        }

                        // Runs even when no pattern matched; CreateImages then does nothing.
                        CreateImages(alAssemblies);
                    }
                    catch (Exception x)
                    {
                        // Catches failures while reading the directories, e.g. an unreadable
                        // installation directory; no images are then created.
                        Console.WriteLine("ERROR: " + x.Message);
                    }
                }
                else
                {
                    // With any argument the location checks and pattern search are skipped, and
                    // the arguments form ngen's command line, e.g. install "C:\App\A.dll".
                    CreateImages(args);
                }
            }
        }
    }
}
