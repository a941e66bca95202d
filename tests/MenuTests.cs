using System.Drawing;
using System.IO;
using System.Reflection;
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
                Assert.Equal(4, menu.Get(() => menu.Field<ComboBox>("m_cboLanguage").Items.Count));
                Assert.NotNull(menu.Get(() => menu.Form.Icon));
            }
        }

        [Fact]
        public void Start_UnderAnotherLanguage_ShowsTheEnglishTexts()
        {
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
                ComboBox language = menu.Get(() => menu.Field<ComboBox>("m_cboLanguage"));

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
                TestSupport.Write(Help(name), "#!/bin/sh\necho " + name + " > \"" + mark + "\"\n");
                TestSupport.Run(MenuDriver.Setup, "chmod", "+x \"" + Help(name) + "\"");
            }
            try
            {
                using (MenuDriver menu = new MenuDriver("de-DE"))
                {
                    Assert.Null(menu.Click("m_btnViewDoc"));
                    for (int i = 0; i < 100 && !File.Exists(mark); i++) System.Threading.Thread.Sleep(50);
                    Assert.Equal("LanteRa_DE.chm", File.ReadAllText(mark).Trim());

                    File.Delete(Help("LanteRa_DE.chm"));
                    string missing = menu.Click("m_btnViewDoc");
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
                MethodInfo raise = typeof(Control).GetMethod("OnMouseEnter", BindingFlags.NonPublic | BindingFlags.Instance);
                menu.Do(() => raise.Invoke(homepage, new object[] { System.EventArgs.Empty }));
                Assert.True(menu.Get(() => homepage.Font.Underline));
                raise = typeof(Control).GetMethod("OnMouseLeave", BindingFlags.NonPublic | BindingFlags.Instance);
                menu.Do(() => raise.Invoke(homepage, new object[] { System.EventArgs.Empty }));
                Assert.False(menu.Get(() => homepage.Font.Underline));

                raise = typeof(Control).GetMethod("OnMouseClick", BindingFlags.NonPublic | BindingFlags.Instance);
                Assert.NotNull(menu.Do(() => raise.Invoke(homepage, new object[] { new MouseEventArgs(MouseButtons.Left, 1, 1, 1, 0) })));
                Assert.NotNull(menu.Click("m_btnBrowse"));
            }
        }

        [Fact]
        public void Close_ClosesTheMenu()
        {
            using (MenuDriver menu = new MenuDriver("en-US"))
            {
                Assert.Null(menu.Click("m_btnClose"));
                Assert.True(menu.Closed);
            }
        }
    }
}
