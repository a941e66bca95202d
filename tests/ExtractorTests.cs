/*
 * Runs the built extractor under mono against two self-extracting archives built during the test,
 * then checks what lands in the install folder and what it prints. MakeSource builds a work folder
 * whose "src dir" holds CommonFiles.exe and DriverFiles_64-Bit.exe, each made by MakeArchive from
 * zip and the unzipsfx stub. Each test hands the extractor one argument string and reads the
 * combined stdout and stderr that TestSupport.Run returns.
 */
using System.IO;
using Xunit;

namespace InstallationTools.Tests
{
    public class ExtractorTests
    {
        static readonly string Extractor = Path.Combine(TestSupport.BinDir, "InstallationFilesExtractor.exe");

        /// <summary>Makes a self-extracting zip of folder/ with zip and unzipsfx.</summary>
        static void MakeArchive(string work, string folder, string archive)
        {
            string zipFile = Path.Combine(work, folder + ".zip");
            // zip runs inside work with a relative folder name, so every entry carries that folder
            // as its prefix, e.g. CommonFiles/both.txt, and unpacking recreates CommonFiles and
            // DriverFiles folders.
            TestSupport.Run(work, "zip", "-qr \"" + zipFile + "\" " + folder);
            using (FileStream sfx = File.Create(archive))
            {
                byte[] stub = File.ReadAllBytes("/usr/bin/unzipsfx");
                byte[] zip = File.ReadAllBytes(zipFile);
                // The stub bytes go first and the zip data after them, so the file starts as an
                // executable and ends as a zip.
                sfx.Write(stub, 0, stub.Length);
                sfx.Write(zip, 0, zip.Length);
            }
            // zip -A adjusts the zip's internal offsets for the stub bytes now in front of it;
            // without this step the entry offsets would point into the stub.
            TestSupport.Run(work, "zip", "-qA \"" + archive + "\"");
            TestSupport.Run(work, "chmod", "+x \"" + archive + "\"");
        }

        static string MakeSource()
        {
            string work = TestSupport.NewFolder();
            TestSupport.Write(Path.Combine(work, "CommonFiles", "both.txt"), "common");
            TestSupport.Write(Path.Combine(work, "CommonFiles", "sub", "deep.txt"), "deep");
            TestSupport.Write(Path.Combine(work, "DriverFiles", "both.txt"), "driver");
            TestSupport.Write(Path.Combine(work, "DriverFiles", "drv.txt"), "drv");
            Directory.CreateDirectory(Path.Combine(work, "src dir"));
            MakeArchive(work, "CommonFiles", Path.Combine(work, "src dir", "CommonFiles.exe"));
            MakeArchive(work, "DriverFiles", Path.Combine(work, "src dir", "DriverFiles_64-Bit.exe"));
            // With the source folders gone, every file found under install later can only have
            // come out of the archives.
            Directory.Delete(Path.Combine(work, "CommonFiles"), true);
            Directory.Delete(Path.Combine(work, "DriverFiles"), true);
            return work;
        }

        [Fact]
        public void Extract_MergesBothArchivesIntoTheInstallFolderAndCleansUp()
        {
            string work = MakeSource();

            string output = TestSupport.Run(work, "mono", "\"" + Extractor + "\" /src dir/install");

            string install = Path.Combine(work, "install");
            Assert.Contains("Exiting application...", output);
            // both.txt is in both archives, so reading "driver" shows that the DriverFiles content
            // ends up over the CommonFiles content.
            Assert.Equal("driver", File.ReadAllText(Path.Combine(install, "both.txt")));
            Assert.Equal("deep", File.ReadAllText(Path.Combine(install, "sub", "deep.txt")));
            Assert.Equal("drv", File.ReadAllText(Path.Combine(install, "drv.txt")));
            // The unpacked top folders must be merged away and the copied archives removed from
            // install, while the source archive stays in place.
            Assert.False(Directory.Exists(Path.Combine(install, "CommonFiles")));
            Assert.False(Directory.Exists(Path.Combine(install, "DriverFiles")));
            Assert.Empty(Directory.GetFiles(install, "*.exe"));
            Assert.True(File.Exists(Path.Combine(work, "src dir", "CommonFiles.exe")));
        }

        [Fact]
        public void Extract_UnderAGermanUiCulture_PrintsGermanMessages()
        {
            string work = MakeSource();

            // The LANG pair is applied after Run's English default, so German wins here.
            string output = TestSupport.Run(work, "mono", "\"" + Extractor + "\" /src dir/install", "LANG", "de_DE.UTF-8");

            Assert.Contains("Dateien werden entpackt...", output);
            Assert.Contains("Programm wird beendet...", output);
            Assert.Equal("driver", File.ReadAllText(Path.Combine(work, "install", "both.txt")));
        }

        [Fact]
        public void Extract_WhenAnUnpackedFolderIsMissing_PrintsTheErrorAndKeepsTheFiles()
        {
            string work = TestSupport.NewFolder();
            TestSupport.Write(Path.Combine(work, "readme.txt"), "no CommonFiles folder");
            TestSupport.Write(Path.Combine(work, "DriverFiles", "drv.txt"), "drv");
            Directory.CreateDirectory(Path.Combine(work, "src dir"));
            // This CommonFiles archive holds only readme.txt at its root, so unpacking it makes no
            // CommonFiles folder.
            MakeArchive(work, "readme.txt", Path.Combine(work, "src dir", "CommonFiles.exe"));
            MakeArchive(work, "DriverFiles", Path.Combine(work, "src dir", "DriverFiles_64-Bit.exe"));
            Directory.Delete(Path.Combine(work, "DriverFiles"), true);

            string output = TestSupport.Run(work, "mono", "\"" + Extractor + "\" /src dir/install");

            string install = Path.Combine(work, "install");
            // The error is "ERROR:", a newline and the exception message; what was already
            // unpacked, including the copied DriverFiles archive, stays in install.
            Assert.Contains("ERROR:\nCould not find a part of the path", output);
            Assert.DoesNotContain("Exiting application...", output);
            Assert.Equal("drv", File.ReadAllText(Path.Combine(install, "DriverFiles", "drv.txt")));
            Assert.True(File.Exists(Path.Combine(install, "DriverFiles_64-Bit.exe")));
        }

        [Fact]
        public void Extract_WithoutArchivesOrArguments_PrintsTheError()
        {
            string work = TestSupport.NewFolder();

            // The first run points at a folder with no archives, which fails on CommonFiles.exe;
            // the second passes no argument, which shows as an array index error.
            string missingArchive = TestSupport.Run(work, "mono", "\"" + Extractor + "\" /nothing/install");
            string noArguments = TestSupport.Run(work, "mono", "\"" + Extractor + "\"");

            Assert.Contains("ERROR:\nCould not find a part of the path", missingArchive);
            Assert.Contains("CommonFiles.exe", missingArchive);
            Assert.Contains("ERROR:\nIndex was outside the bounds of the array.", noArguments);
        }
    }
}
