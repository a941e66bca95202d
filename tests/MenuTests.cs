/*
 * Drives the setup menu form through MenuDriver and checks its texts, language switching, help
 * files, link labels, install flow and closing. Each test makes a MenuDriver for one UI culture
 * and disposes it at the end. Text, Field, Get, Do and Click reach the form's private controls and
 * fields by name, with Get and Do taking lambdas for work on the form. The assertions read a null
 * from Click as "no message" and a string as the message shown. Files the form looks for are
 * written under MenuDriver.Setup and deleted in finally blocks, so tests don't see each other's
 * files.
 */
using System;
using System.IO;
using System.Reflection;
using System.Security.Cryptography.X509Certificates;
using System.Windows.Forms;
using Xunit;

namespace InstallationTools.Tests
{
    public class MenuTests
    {
        static string Help(string name)
        {
            return Path.Combine(MenuDriver.Setup, "Extras", "Documentation", "Help", name);
        }

        [Fact]
        public void Start_UnderGerman_ShowsTheGermanTexts()
        {
            using (MenuDriver menu = new MenuDriver("de-DE"))
            {
                Assert.Equal("Deutsch", menu.Text("m_cboLanguage"));
                Assert.Equal("Bitte wählen Sie eine Aufgabe:", menu.Text("m_lblChooseTask"));
                Assert.Equal(" LanteRa 6.0 installieren", menu.Text("m_btnInstallNC"));
                Assert.Equal("Schließen", menu.Text("m_btnClose"));
                Assert.Equal("Copyright (c) 1994-2011 LanteRa GmbH", menu.Text("m_lblCopyright"));
                // Four language entries are expected; the later test selects indexes 0, 2 and 3.
                Assert.Equal(4, menu.Get(() => menu.Field<ComboBox>("m_cboLanguage").Items.Count));
                Assert.NotNull(menu.Get(() => menu.Form.Icon));
            }
        }

        [Fact]
        public void Start_UnderAnotherLanguage_ShowsTheEnglishTexts()
        {
            // fr-FR has no texts of its own here, so the form shows English and selects English in
            // the list.
            using (MenuDriver menu = new MenuDriver("fr-FR"))
            {
                Assert.Equal("English", menu.Text("m_cboLanguage"));
                Assert.Equal("Welcome to the setup of LanteRa 6.0.", menu.Text("m_lblWelcomeText"));
                Assert.Equal(" View documentation", menu.Text("m_btnViewDoc"));
            }
        }

        [Fact]
        public void ChooseLanguage_ReloadsTheTextsTheInstallerAndTheHelpFile()
        {
            using (MenuDriver menu = new MenuDriver("en-US"))
            {
                // The combo box is fetched through Get and changed only inside Do, so every touch
                // of the control goes through the driver.
                ComboBox language = menu.Get(() => menu.Field<ComboBox>("m_cboLanguage"));

                // Index 2 gives Spanish texts but keeps the English installer and English help
                // file; only index 0, German, switches both to German files.
                menu.Do(() => language.SelectedIndex = 2);
                Assert.Equal("Elija una tarea:", menu.Text("m_lblChooseTask"));
                Assert.Equal("Español", menu.Text("m_cboLanguage"));
                Assert.EndsWith("LanteRa60_64-Bit.msi", menu.Field<string>("m_InstallerFileName"));
                Assert.Contains("LanteRa_EN.chm", menu.Click("m_btnViewDoc"));

                menu.Do(() => language.SelectedIndex = 3);
                Assert.Equal("Wybierz zadanie:", menu.Text("m_lblChooseTask"));

                menu.Do(() => language.SelectedIndex = 0);
                Assert.Equal("Dokumentation anzeigen", menu.Text("m_btnViewDoc").Trim());
                Assert.EndsWith("LanteRa60_64-Bit_German.msi", menu.Field<string>("m_InstallerFileName"));
                Assert.Contains("LanteRa_DE.chm", menu.Click("m_btnViewDoc"));
            }
        }

        [Fact]
        public void ViewDocumentation_StartsTheHelpFileOfTheLanguage()
        {
            string mark = Path.Combine(MenuDriver.Setup, "help-started");
            foreach (string name in new[] { "LanteRa_DE.chm", "LanteRa_EN.chm" })
            {
                // Each .chm is replaced by a shell script that writes its own name into mark, so
                // the file that was started can be told apart afterwards.
                TestSupport.WriteScript(Help(name), "echo " + name + " > \"" + mark + "\"\n");
            }
            try
            {
                using (MenuDriver menu = new MenuDriver("de-DE"))
                {
                    Assert.Null(menu.Click("m_btnViewDoc"));
                    // The help file runs as its own process, so the test polls for mark instead of
                    // reading it at once.
                    TestSupport.WaitUntil(() => File.Exists(mark));
                    Assert.Equal("LanteRa_DE.chm", File.ReadAllText(mark).Trim());

                    File.Delete(Help("LanteRa_DE.chm"));
                    string missing = menu.Click("m_btnViewDoc");
                    // Comparing with a fresh FileNotFoundException's message keeps the check
                    // independent of the runtime's wording.
                    Assert.Contains(new FileNotFoundException().Message, missing);
                }
            }
            finally
            {
                Directory.Delete(Path.Combine(MenuDriver.Setup, "Extras"), true);
            }
        }

        [Fact]
        public void BrowseAndHomepage_EndInTheCodesOwnMessageHere()
        {
            using (MenuDriver menu = new MenuDriver("en-US"))
            {
                Label homepage = menu.Get(() => menu.Field<Label>("m_lblHomepage"));
                // OnMouseEnter and OnMouseLeave are protected on Control, so reflection raises
                // them without a real mouse; enter underlines the label and leave removes the
                // underline.
                MethodInfo raise = typeof(Control).GetMethod("OnMouseEnter", BindingFlags.NonPublic | BindingFlags.Instance);
                menu.Do(() => raise.Invoke(homepage, new object[] { System.EventArgs.Empty }));
                Assert.True(menu.Get(() => homepage.Font.Underline));
                raise = typeof(Control).GetMethod("OnMouseLeave", BindingFlags.NonPublic | BindingFlags.Instance);
                menu.Do(() => raise.Invoke(homepage, new object[] { System.EventArgs.Empty }));
                Assert.False(menu.Get(() => homepage.Font.Underline));

                raise = typeof(Control).GetMethod("OnMouseClick", BindingFlags.NonPublic | BindingFlags.Instance);
                // Clicking the homepage label and the Browse button are both expected to produce a
                // message.
                Assert.NotNull(menu.Do(() => raise.Invoke(homepage, new object[] { new MouseEventArgs(MouseButtons.Left, 1, 1, 1, 0) })));
                Assert.NotNull(menu.Click("m_btnBrowse"));
            }
        }

        static X509Certificate2Collection RootCertificates(bool remove)
        {
            // The machine Root store is opened for writing, because the same method can also
            // remove what it finds.
            X509Store store = new X509Store(StoreName.Root, StoreLocation.LocalMachine);
            store.Open(OpenFlags.ReadWrite);
            // Matches by subject name, and validOnly false counts certificates even if they fail
            // validation.
            X509Certificate2Collection found = store.Certificates.Find(X509FindType.FindBySubjectName, "LanteRa Root CA", false);
            if (remove)
            {
                // Removing first makes the later count show only what the install imported.
                store.RemoveRange(found);
            }
            store.Close();
            return found;
        }

        [Fact]
        public void Install_CopiesTheExtrasRunsTheInstallerAndImportsTheCertificate()
        {
            string mark = Path.Combine(MenuDriver.Setup, "installer-ran");
            // The fake installer logs its start, waits two seconds and logs its end, so the
            // install is still running when the test tries to close the form.
            TestSupport.WriteScript(Path.Combine(MenuDriver.Setup, "LanteRa", "LanteRa60_64-Bit.msi"),
                "echo started >> \"" + mark + "\"\nsleep 2\necho ended >> \"" + mark + "\"\n");
            string extras = Path.Combine(MenuDriver.Setup, "Extras", "Directories");
            TestSupport.Write(Path.Combine(extras, "readme.txt"), "readme");
            TestSupport.Write(Path.Combine(extras, "Sub", "file.txt"), "file");
            string documents = Path.Combine(TestSupport.NewFolder(), "Documents");
            Directory.CreateDirectory(documents);
            // PUBLIC is set to the parent of documents, where the assertions expect the
            // Extras/Directories tree to be copied.
            Environment.SetEnvironmentVariable("PUBLIC", Path.GetDirectoryName(documents));
            RootCertificates(true);
            try
            {
                using (MenuDriver menu = new MenuDriver("en-US"))
                {
                    Button close = menu.Get(() => menu.Field<Button>("m_btnClose"));

                    Assert.Null(menu.Click("m_btnInstallNC"));
                    Assert.Equal("file", File.ReadAllText(Path.Combine(documents, "Sub", "file.txt")));
                    // Closing while the installer runs is refused, so the form stays visible.
                    menu.Do(menu.Form.Close);
                    Assert.True(menu.Get(() => menu.Form.Visible));
                    // The Close button is enabled again once the installer has ended; mark must
                    // then hold both lines.
                    TestSupport.WaitUntil(() => menu.Get(() => close.Enabled));
                    Assert.Equal("started\nended\n", File.ReadAllText(mark));
                    // Exactly one certificate shows that the import happened and happened only
                    // once.
                    Assert.Single(RootCertificates(false));

                    // A second install must also copy a file added since the first, into the
                    // already existing folder.
                    TestSupport.Write(Path.Combine(extras, "Sub", "new.txt"), "new");
                    Assert.Null(menu.Click("m_btnInstallNC"));
                    Assert.Equal("new", File.ReadAllText(Path.Combine(documents, "Sub", "new.txt")));
                    TestSupport.WaitUntil(() => menu.Get(() => close.Enabled));

                    Assert.Null(menu.Click("m_btnClose"));
                    Assert.True(menu.Closed);
                }
            }
            finally
            {
                Directory.Delete(Path.Combine(MenuDriver.Setup, "Extras"), true);
                Directory.Delete(Path.Combine(MenuDriver.Setup, "LanteRa"), true);
            }
        }

        [Fact]
        public void Install_RefusesAnUnsupportedOsAndAMissingPackage()
        {
            // The private static field os of Environment is set by reflection to give the form a
            // different OS version, and reset to null in finally.
            FieldInfo osVersion = typeof(Environment).GetField("os", BindingFlags.NonPublic | BindingFlags.Static);
            using (MenuDriver menu = new MenuDriver("en-US"))
            {
                // No installer exists under Setup yet, so the message is the file-not-found text,
                // a newline and the full installer path.
                Assert.Contains(new FileNotFoundException().Message + "\n" + Path.Combine(MenuDriver.Setup, "LanteRa", "LanteRa60_64-Bit.msi"),
                    menu.Click("m_btnInstallNC"));

                // What Mono reports without the uname stand-in: the Linux kernel's release.
                osVersion.SetValue(null, new OperatingSystem(PlatformID.Unix, new Version(6, 18)));
                try
                {
                    Assert.Equal("This version of the operating system is not supported by LanteRa 6.0.", menu.Click("m_btnInstallNC"));
                    // m_MsiStarted stays false, which shows the unsupported OS stops the install
                    // before anything starts.
                    Assert.False(menu.Field<bool>("m_MsiStarted"));
                }
                finally
                {
                    osVersion.SetValue(null, null);
                }
            }
        }

        [Fact]
        public void Close_ClosesTheMenu()
        {
            using (MenuDriver menu = new MenuDriver("en-US"))
            {
                // Close gives no message and the driver reports the form closed.
                Assert.Null(menu.Click("m_btnClose"));
                Assert.True(menu.Closed);
            }
        }
    }
}
