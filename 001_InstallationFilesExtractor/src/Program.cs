/*
 * Unpacks an installation from two self-extracting archives. Main reads a source folder and an
 * install folder from the command line, copies CommonFiles.exe and the driver archive that matches
 * the process bitness into the install folder, and runs each archive hidden. CopyNewFiles, Copy
 * and CopyAll then merge the unpacked CommonFiles and DriverFiles folders into the install folder,
 * and Main deletes those folders and both archive copies. Main must fill the static directory
 * fields before CopyNewFiles reads them, and it calls LocalizationHelper.Initialize before it
 * checks the language for the first time.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Reflection;

namespace InstallationFilesExtractor
{
    class Program
    {
        static string m_InstallDirectory;
        static string m_SourceDirectory;

        static string m_TempFileName;

        /// <summary>
        /// True when IntPtr.Size is 8, which means the running process is 64-bit. Main uses this to
        /// choose which driver archive it copies and runs.
        /// </summary>
        public static bool Is64bitOS
        {
            get
            {
                if (8 != IntPtr.Size)
                {
                    return false;
                }
                else
                {
                    return true;
                }
            }
        }

        /// <summary>
        /// The string comparison only catches identical spellings. CopyAll repeats the check on
        /// full paths, so a relative and an absolute form of the same folder also stop the copy.
        /// </summary>
        static void Copy(string sourceDir, string targetDir)
        {
            if (targetDir == sourceDir)
            {
                return;
            }

            DirectoryInfo source = new DirectoryInfo(sourceDir);
            DirectoryInfo target = new DirectoryInfo(targetDir);

            CopyAll(source, target);
        }

        /// <summary>
        /// Copies the files of sourceDir into targetDir, overwriting files of the same name, then
        /// recurses into each subdirectory after creating it under targetDir. An empty source
        /// folder still produces an empty target folder, and the method returns without copying
        /// when both resolve to the same full path.
        /// </summary>
        static void CopyAll(DirectoryInfo sourceDir, DirectoryInfo targetDir)
        {
            if (targetDir.FullName == sourceDir.FullName)
            {
                return;
            }

            if (!Directory.Exists(targetDir.FullName))
            {
                Directory.CreateDirectory(targetDir.FullName);
            }

            foreach (FileInfo fi in sourceDir.GetFiles())
            {
                // m_TempFileName is shared static state and keeps only the last target path
                // written.
                m_TempFileName = Path.Combine(targetDir.ToString(), fi.Name);

                fi.CopyTo(m_TempFileName, true);

                // Each copied file name is echoed to the console as progress.
                Console.WriteLine(fi.Name);
            }

            DirectoryInfo nextTargetDir;

            foreach (DirectoryInfo diSourceSubDir in sourceDir.GetDirectories())
            {
                nextTargetDir = targetDir.CreateSubdirectory(diSourceSubDir.Name);

                CopyAll(diSourceSubDir, nextTargetDir);
            }
        }

        /// <summary>
        /// Order matters: files from DriverFiles overwrite same-named files from CommonFiles. Any
        /// exception ends the merge at that point and goes on to Main, which prints it and keeps
        /// the unpacked folders and the archives.
        /// </summary>
        static void CopyNewFiles()
        {
            Copy(Path.Combine(m_InstallDirectory, "CommonFiles"), m_InstallDirectory);

            Copy(Path.Combine(m_InstallDirectory, "DriverFiles"), m_InstallDirectory);
        }

        /// <summary>
        /// Starts the archive through the shell with a hidden window and blocks until it exits or
        /// the timeout is reached, so the two archives never run at the same time.
        /// </summary>
        static void ExtractFiles(string selfExtractingZipFile)
        {
            Process proc = new Process();

            proc.StartInfo.FileName = selfExtractingZipFile;
            proc.StartInfo.UseShellExecute = true;
            proc.StartInfo.WindowStyle = ProcessWindowStyle.Hidden;
            // The working directory is the archive's own folder, here the install folder, and
            // CopyNewFiles later reads the unpacked CommonFiles and DriverFiles folders from that
            // same folder.
            proc.StartInfo.WorkingDirectory = Path.GetDirectoryName(selfExtractingZipFile) + Path.DirectorySeparatorChar;
            proc.Start();

            // Wait for 10 minutes.
            proc.WaitForExit(600000);

            // A process still running after the timeout is killed and waited for, so that its
            // archive is free again, and Main carries on with whatever was unpacked by then.
            if (!(proc.HasExited))
            {
                proc.Kill();
                proc.WaitForExit();
            }

            // Close releases the Process object's resources. It does not stop the process, which
            // has already exited at this point.
            proc.Close();
        }

        /// <summary>
        /// Runs the whole sequence of copy, extract, merge and cleanup. Any exception from these
        /// steps is caught below, and everything created up to that point stays on disk.
        /// </summary>
        [STAThread]
        static void Main(string[] args)
        {
            Console.Title = "LanteRa - InstallationFilesExtractor";
            Console.WriteLine("LanteRa - InstallationFilesExtractor - Version " + Assembly.GetExecutingAssembly().GetName().Version.ToString());
            Console.WriteLine("Copyright (c) 1994-2011 LanteRa GmbH, D-00000 Sampletown, Germany.");
            Console.WriteLine();
            Console.WriteLine("***");

            try
            {
                LocalizationHelper.Initialize();

                if (WizardLanguageInfo.German == LocalizationHelper.WizardLanguage)
                {
                    Console.WriteLine("Lese Datei...");
                }
                else
                {
                    Console.WriteLine("Reading file...");
                }
  
                // The arguments are joined back together with spaces and then split on '/', so a
                // path broken into several args by its spaces comes back as one entry. Example:
                // the args /C:\Setup and /D:\Target give two entries, the first naming the source
                // folder and the second the install folder.
                string parameters = string.Empty;
                
                foreach (string item in args)
                {
                    parameters += item + " ";
                }

                // Create the command line arguments array.
                string[] commandLineArguments = parameters.Trim().Split("/".ToCharArray(), StringSplitOptions.RemoveEmptyEntries);

                // With fewer than two entries these lines throw IndexOutOfRangeException, which
                // the catch below reports.
                m_SourceDirectory = commandLineArguments[0];
                m_InstallDirectory = commandLineArguments[1];

                // CreateDirectory also creates any missing parent folders.
                if (!Directory.Exists(m_InstallDirectory))
                {
                    Directory.CreateDirectory(m_InstallDirectory);
                }

                // Copy the self-extracting installation files to the installation directory.
                string installationFile1 = Path.Combine(m_InstallDirectory, "CommonFiles.exe");

                // Both archives are copied with overwrite turned on, so copies left in the install
                // folder by an earlier run are replaced.
                File.Copy(Path.Combine(m_SourceDirectory, "CommonFiles.exe"), Path.Combine(m_InstallDirectory, "CommonFiles.exe"), true);

                string installationFile2 = string.Empty;

                if (Is64bitOS)
                {
                    installationFile2 = Path.Combine(m_InstallDirectory, "DriverFiles_64-Bit.exe");

                    File.Copy(Path.Combine(m_SourceDirectory, "DriverFiles_64-Bit.exe"), Path.Combine(m_InstallDirectory, "DriverFiles_64-Bit.exe"), true);
                }
                else
                {
                    installationFile2 = Path.Combine(m_InstallDirectory, "DriverFiles_32-Bit.exe");

                    File.Copy(Path.Combine(m_SourceDirectory, "DriverFiles_32-Bit.exe"), Path.Combine(m_InstallDirectory, "DriverFiles_32-Bit.exe"), true);
                }

                // Extract installation files.
                if (WizardLanguageInfo.German == LocalizationHelper.WizardLanguage)
                {
                    Console.WriteLine("Dateien werden entpackt...");
                }
                else
                {
                    Console.WriteLine("Extracting files...");
                }
                Console.WriteLine(string.Empty);
                
                // CommonFiles runs before the driver archive, and each call waits for its archive
                // to finish or be killed.
                ExtractFiles(installationFile1);

                ExtractFiles(installationFile2);

                // Copy files.
                if (WizardLanguageInfo.German == LocalizationHelper.WizardLanguage)
                {
                    Console.WriteLine("Dateien werden kopiert...");
                }
                else
                {
                    Console.WriteLine("Copying files...");
                }
                Console.WriteLine(string.Empty);
                
                CopyNewFiles();
                Console.WriteLine(string.Empty);

                // Delete temporary files.
                if (WizardLanguageInfo.German == LocalizationHelper.WizardLanguage)
                {
                    Console.WriteLine("Temporäre Dateien werden gelöscht...");
                }
                else
                {
                    Console.WriteLine("Deleting temporary files...");
                }

                // Cleanup is reached only after the merge has succeeded. The unpacked folders go
                // first, then the two archive copies, each behind an existence check so that a
                // missing one is skipped.
                string path = Path.Combine(m_InstallDirectory, "CommonFiles");
                if (Directory.Exists(path))
                {
                    Directory.Delete(path, true);
                }

                path = Path.Combine(m_InstallDirectory, "DriverFiles");
                if (Directory.Exists(path))
                {
                    Directory.Delete(path, true);
                }

                if (File.Exists(installationFile1) )
                {
                    File.Delete(installationFile1);
                }

                if (File.Exists(installationFile2))
                {
                    File.Delete(installationFile2);
                }

                if (WizardLanguageInfo.German == LocalizationHelper.WizardLanguage)
                {
                    Console.WriteLine("Programm wird beendet...");
                }
                else
                {
                    Console.WriteLine("Exiting application...");
                }

                return;
            }
            catch (Exception er)
            {
                // Only the exception message is printed, without its type or stack trace, and Main
                // then returns.
                Console.WriteLine("ERROR:");
                Console.WriteLine(er.Message);
            }
        }
    }
}
