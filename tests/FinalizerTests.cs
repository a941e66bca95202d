/*
 * Runs the built InstallationFinalizer under mono from a copied install layout and checks which
 * native images, files named after an assembly plus ".so", appear next to the installed assemblies
 * and what is printed. MakeLayout copies the program into install/tools/finalizer. Install fills
 * the install folder with copies of one managed assembly under chosen names. Finalize starts the
 * program from the temp folder with LD_LIBRARY_PATH set to the stubs folder. Tests vary the folder
 * names, the set of installed files and the arguments.
 */
using System.IO;
using System.Text;
using Xunit;

namespace InstallationTools.Tests
{
    public class FinalizerTests
    {
        /// <summary>
        /// The tests check this with Contains, so it has to match the program's message word for
        /// word.
        /// </summary>
        const string WrongPath = "ERROR: Could not find the specified path. Please verify your LanteRa 6.0 installation.";

        /// <summary>
        /// The stubs folder sits four levels above the build output; GetFullPath resolves the ".."
        /// parts into a plain path.
        /// </summary>
        static readonly string Stubs = Path.GetFullPath(Path.Combine(TestSupport.BinDir, "..", "..", "..", "..", "stubs"));

        /// <summary>Copies a small managed assembly under each name into the install folder.</summary>
        static void Install(string install, params string[] names)
        {
            foreach (string name in names)
            {
                // Any managed assembly can be compiled, so the extractor's exe is copied each time
                // and only the file name differs.
                File.Copy(Path.Combine(TestSupport.BinDir, "InstallationFilesExtractor.exe"), Path.Combine(install, name));
            }
        }

        /// <summary>Lays out "LanteRa 6.0"/tools/finalizer with the built finalizer and returns install.</summary>
        static string MakeLayout(string tools, string finalizer, out string program)
        {
            // A fresh temp folder per call keeps the layouts of different tests apart.
            string install = Path.Combine(TestSupport.NewFolder(), "LanteRa 6.0");
            string folder = Path.Combine(install, tools, finalizer);
            Directory.CreateDirectory(folder);
            program = Path.Combine(folder, "InstallationFinalizer.exe");
            File.Copy(Path.Combine(TestSupport.BinDir, "InstallationFinalizer.exe"), program);
            return install;
        }

        static string Finalize(string program, string arguments)
        {
            // The working directory is the temp folder, not install, so the layout is reached only
            // through the program's own path.
            return TestSupport.Run(Path.GetTempPath(), "mono", "\"" + program + "\" " + arguments, "LD_LIBRARY_PATH", Stubs);
        }

        [Fact]
        public void Finalize_MakesANativeImageOfEveryInstalledAssemblyInOrder()
        {
            string program;
            string install = MakeLayout("Tools", "InstallationFinalizer", out program);
            string[] names = { "LanteRa60.exe", "LanteRa.exe", "NcFbVirt.exe", "NcIoVirt.exe", "LanteRaCore.dll", "NcCncUI.NET.dll" };
            Install(install, names);

            string output = Finalize(program, "");

            foreach (string name in names)
            {
                // The message carries the name and the whole output, so a failure shows which
                // image is missing and why.
                Assert.True(File.Exists(Path.Combine(install, name + ".so")), name + "\n" + output);
            }
            // IndexOf gives the first mention in the output; a name that is never printed gives -1
            // and would sort first, failing the order check.
            Assert.True(output.IndexOf("NcFbVirt.exe") < output.IndexOf("NcIoVirt.exe"));
            Assert.True(output.IndexOf("NcIoVirt.exe") < output.IndexOf("LanteRaCore.dll"));
            Assert.True(output.IndexOf("LanteRaCore.dll") < output.IndexOf("NcCncUI.NET.dll"));
        }

        [Fact]
        public void Finalize_WithArguments_PassesThemToNgenAndPrintsItsExitCode()
        {
            string program;
            string install = MakeLayout("Tools", "InstallationFinalizer", out program);
            Install(install, "Library.dll");

            string installed = Finalize(program, "install \"" + Path.Combine(install, "Library.dll") + "\"");
            // "uninstall everything" is not an install call, so ngen prints its usage line and
            // exits with 1, which the finalizer passes on.
            string wrong = Finalize(program, "uninstall everything");

            Assert.Contains("INFO: NGen exit code: 0", installed);
            Assert.True(File.Exists(Path.Combine(install, "Library.dll.so")));
            Assert.Contains("Usage: ngen install <assembly>", wrong);
            Assert.Contains("INFO: NGen exit code: 1", wrong);
        }

        [Fact]
        public void Finalize_WhenNgenWritesMuchErrorOutput_PrintsItAndGoesOn()
        {
            string program;
            string install = MakeLayout("Tools", "InstallationFinalizer", out program);
            Install(install, "LanteRa60.exe", "LanteRa.exe", "NcCncUI.NET.dll");
            // Each of the 1000 methods calls a library that is not installed, and ngen reports each.
            string work = TestSupport.NewFolder();
            StringBuilder source = new StringBuilder("public class L {\n");
            // A thousand methods give far more error lines than a short run; finding M999, the
            // last one, shows that none of the output was lost or left unread.
            for (int i = 0; i < 1000; i++)
            {
                source.AppendLine("public int M" + i + "() { return D.F(); }");
            }
            TestSupport.Write(Path.Combine(work, "Lib.cs"), source + "}");
            TestSupport.Write(Path.Combine(work, "Dep.cs"), "public class D { public static int F() { return 1; } }");
            // Dep.dll is built in work and never copied into install, so the reference from
            // LanteRaLib.dll cannot be resolved there.
            TestSupport.Run(work, "mcs", "-t:library Dep.cs");
            TestSupport.Run(work, "mcs", "-t:library -r:Dep.dll -out:\"" + Path.Combine(install, "LanteRaLib.dll") + "\" Lib.cs");

            string withArguments = Finalize(program, "install \"" + Path.Combine(install, "LanteRaLib.dll") + "\"");
            string fromLayout = Finalize(program, "");

            Assert.Contains("Unable to compile method 'int L:M999 ()'", withArguments);
            Assert.Contains("INFO: NGen exit code: 0", withArguments);
            Assert.Contains("Unable to compile method 'int L:M999 ()'", fromLayout);
            // After the long error output, the layout run still reaches the last assembly and
            // makes its image.
            Assert.True(File.Exists(Path.Combine(install, "NcCncUI.NET.dll.so")));
        }

        /// <summary>
        /// Cases: wrong finalizer folder name, wrong tools folder name, and right folders but
        /// without the main program file.
        /// </summary>
        [Theory]
        [InlineData("Tools", "Finalizer", true)]
        [InlineData("Programs", "InstallationFinalizer", true)]
        [InlineData("Tools", "InstallationFinalizer", false)]
        public void Finalize_InAWrongLayout_PrintsTheWrongPathMessageAndMakesNoImage(string tools, string finalizer, bool withMainProgram)
        {
            string program;
            string install = MakeLayout(tools, finalizer, out program);
            Install(install, "LanteRa.exe", "NcFbVirt.exe");
            if (withMainProgram)
            {
                Install(install, "LanteRa60.exe");
            }

            string output = Finalize(program, "");

            Assert.Contains(WrongPath, output);
            Assert.Empty(Directory.GetFiles(install, "*.so"));
        }

        [Fact]
        public void Finalize_WithThreeMainPrograms_AddsNoneOfThem()
        {
            string program;
            string install = MakeLayout("Tools", "InstallationFinalizer", out program);
            // Three files match LanteRa*.exe, so the output reports the pattern as not found and
            // none of them gets an image, while the other assembly still does.
            Install(install, "LanteRa60.exe", "LanteRa.exe", "LanteRaOld.exe", "NcFbVirt.exe");

            string output = Finalize(program, "");

            Assert.Contains("INFO: File not found: 'LanteRa*.exe'", output);
            Assert.Empty(Directory.GetFiles(install, "LanteRa*.so"));
            Assert.True(File.Exists(Path.Combine(install, "NcFbVirt.exe.so")));
        }

        [Fact]
        public void Finalize_WithoutAdministratorOrNgen_StopsWithTheError()
        {
            string program;
            string install = MakeLayout("Tools", "InstallationFinalizer", out program);
            Install(install, "LanteRa60.exe", "LanteRa.exe");

            // Run removes LD_LIBRARY_PATH and none is given back here, so the program cannot find
            // ngen.
            string noNgen = TestSupport.Run(install, "mono", "\"" + program + "\"");
            // setpriv starts mono with a non-root user and group and no supplementary groups, with
            // the stubs folder on the path, so only the missing rights stop it.
            string notAdmin = TestSupport.Run(install, "setpriv", "--reuid=65534 --regid=65534 --clear-groups mono \"" + program + "\"",
                "LD_LIBRARY_PATH", Stubs, "HOME", install);

            Assert.Contains("ERROR: Could not find the program for generating native images.", noNgen);
            Assert.Contains("ERROR: The application can not continue.", notAdmin);
            Assert.Empty(Directory.GetFiles(install, "*.so"));
        }
    }
}
