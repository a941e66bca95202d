/*
 * Shows a localized setup menu that runs an installer package, opens a help file, browses the
 * setup folder, opens a homepage and switches the display language among four fixed cultures. A
 * language choice sets both thread cultures, reloads every resource text and recomputes the
 * installer path. The ComboBox handler and SetLabelLanguageLocation share m_ProceedEventHandler so
 * that selecting an item from code does not re-enter the handler. Install first checks the OS
 * version and administrator role, greys the system-menu Close item and two buttons, copies an
 * Extras\Directories tree into the public Documents folder, then gives the installer run and a
 * root certificate import to a BackgroundWorker. The worker's completion sets m_MsiFinished and
 * unlocks closing, while FormClosing refuses user and Task Manager closes between m_MsiStarted and
 * m_MsiFinished.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using System.Diagnostics;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using System.Security.Cryptography.X509Certificates;
using System.Runtime.InteropServices;
using System.Security.Permissions;
using System.Security.Principal;

namespace InstallationMenu
{
    /// <summary>
    /// Single menu window; all state sits in the fields below and is changed from UI event
    /// handlers, except the installer run and certificate import done inside the worker's DoWork.
    /// </summary>
    public class InstallationMenuForm : Form
    {
        #region Variables

        /// <summary>
        /// Created once in the constructor with user overrides turned off (the false argument),
        /// then picked by ComboBox index in m_cboLanguage_SelectedIndexChanged.
        /// </summary>
        CultureInfo m_ciEnglish;
        CultureInfo m_ciGerman;
        CultureInfo m_ciPolish;
        CultureInfo m_ciSpanish;

        /// <summary>
        /// Scratch values reused for each file copied in CopyAll; they carry nothing from one call
        /// to the next.
        /// </summary>
        FileAttributes m_fileAttribOld;
        FileAttributes m_fileAttribNew;

        /// <summary>
        /// The homepage label's initial font, captured in the constructor; every hover font is
        /// built from it and SetHomepageFontStyle never disposes it.
        /// </summary>
        Font m_fntTemp;

        /// <summary>
        /// Each Process object is created once and reused; its FileName is assigned just before
        /// each Start.
        /// </summary>
        Process m_procInstallNC;
        Process m_procViewDocumentation;
        Process m_procVisitHomepage;
        /// <summary>
        /// Built in Load from the folder above the executable's folder, so the browse button opens
        /// that directory.
        /// </summary>
        ProcessStartInfo m_psiBrowseProcess;

        /// <summary>
        /// Set by the constructor when the expected folder layout is missing; Load then closes the
        /// form and FormClosing skips its cancel rules.
        /// </summary>
        bool m_CloseBecauseOfError;

        /// <summary>
        /// m_MsiStarted is set when an install click finds the package; m_MsiFinished is set when
        /// the worker completes or fails to start. Together they decide whether FormClosing
        /// cancels.
        /// </summary>
        bool m_MsiFinished;
        bool m_MsiStarted;

        /// <summary>
        /// False only while SetLabelLanguageLocation sets SelectedIndex, so the
        /// SelectedIndexChanged handler does not call ChangeCulture a second time.
        /// </summary>
        bool m_ProceedEventHandler;

        /// <summary>
        /// m_InstallerFileName is the full package path chosen by SetInstallerFileName;
        /// m_TempFileName holds the target path of the file CopyAll is copying.
        /// </summary>
        string m_InstallerFileName;
        string m_TempFileName;

        /// <summary>
        /// Win32 values for EnableMenuItem: SC_CLOSE is the Close command of the system menu,
        /// MF_BYCOMMAND (0) selects the item by command id rather than position, MF_GRAYED greys it
        /// and MF_ENABLED restores it.
        /// </summary>
        const int MF_BYCOMMAND = 0;
        const int MF_ENABLED = 0;
        const int MF_GRAYED = 1;
        const int SC_CLOSE = 0xF060;

        #endregion

        #region Controls

        private IContainer components;
        private PictureBox m_picLogo;
        private ToolTip m_tipLanguage;
        private Label m_lblCopyright;
        private Panel m_pnlBottom;
        private Label m_lblHomepage;
        private Button m_btnClose;
        private PictureBox m_picNcLogo;
        private Label m_lblWelcomeText;
        private BackgroundWorker m_backgroundWorker;
        private Label m_lblLanguage;
        private Button m_btnInstallNC;
        private Label m_lblInstallNC;
        private Button m_btnViewDoc;
        private Button m_btnBrowse;
        private Label m_lblViewDoc;
        private Label m_lblBrowse;
        private Label m_lblChooseTask;
        private ComboBox m_cboLanguage;

        #endregion

        /// <summary>
        /// Builds the controls, then, outside the designer, prepares cultures, processes and button
        /// images and checks the folder layout. A layout error is only recorded in
        /// m_CloseBecauseOfError; Load acts on it.
        /// </summary>
        public InstallationMenuForm()
        {
            // Init component
            InitializeComponent();

            // DesignMode is true when the form is hosted in the designer, where this runtime setup
            // is skipped.
            if (false == this.DesignMode)
            {
                m_ciEnglish = new CultureInfo("en-US", false);
                m_ciGerman = new CultureInfo("de-DE", false);
                m_ciPolish = new CultureInfo("pl-PL", false);
                m_ciSpanish = new CultureInfo("es-ES", false);

                // Kept as the fixed base so repeated hover restyling always starts from the same
                // family and size.
                m_fntTemp = m_lblHomepage.Font;

                // Init the Process instance
                m_procInstallNC = new Process();

                // Assembly location is the executable path and Parent its folder; for example
                // D:\Setup\Menu\InstallationMenu.exe gives D:\Setup\Menu.
                DirectoryInfo diNcMenu = (new DirectoryInfo(Assembly.GetExecutingAssembly().Location)).Parent;

                #region Directories Check

                // The installer, help and Extras paths are all built under the folder above the
                // executable's folder (D:\Setup in the example); if there is no such folder the
                // error is shown and the form is marked to close.
                if (null == diNcMenu || null == diNcMenu.Parent)
                {
                    MessageBox.Show(InstallationMenu.Properties.InstallationMenuFormResources.strComponentsError,
                        InstallationMenu.Properties.InstallationMenuFormResources.strCaption,
                        MessageBoxButtons.OK, MessageBoxIcon.Error);
                    m_CloseBecauseOfError = true;
                }
                #endregion

                // View documentation process instance
                m_procViewDocumentation = new Process();
                // The real help path is assigned on each View Documentation click according to the
                // current culture.
                m_procViewDocumentation.StartInfo.FileName = String.Empty;

                // Visit homepage process instance
                m_procVisitHomepage = new Process();

                // All three task buttons share the same forward image.
                this.m_btnInstallNC.Image = InstallationMenu.Properties.InstallationMenuFormResources.btnForwardEnabled;
                this.m_btnViewDoc.Image = InstallationMenu.Properties.InstallationMenuFormResources.btnForwardEnabled;
                this.m_btnBrowse.Image = InstallationMenu.Properties.InstallationMenuFormResources.btnForwardEnabled;
            }
        }

        #region Constants

        /// <summary>
        /// With bRevert false this returns the handle of the window's current system menu, which
        /// EnableMenuItem then edits.
        /// </summary>
        [DllImport("user32.dll")]
        private static extern IntPtr GetSystemMenu(IntPtr hWnd, bool bRevert);

        /// <summary>
        /// Greys or re-enables the system-menu Close item; the returned previous state is ignored
        /// by every caller.
        /// </summary>
        [DllImport("user32.dll")]
        private static extern int EnableMenuItem(IntPtr hWnd, int nIndex, int enable);

        #endregion

        #region Public methods

        /// <summary>
        /// check for 64 Bit architecture
        /// </summary>
        public static bool Is64bitOS
        {
            // IntPtr.Size is 8 only in a 64-bit process, so this reports the bitness of the
            // running process.
            get
            {
                if (IntPtr.Size == 8)
                    return true;
                else
                    return false;
            }
        }

        #endregion

        #region Private methods

        /// <summary>
        /// Sets the new specified Culture for current Thread
        /// and reinitialize all menu related controls
        /// to set the correct resource values
        /// </summary>
        /// <param name="ciNewCulture">The new culture to set</param>
        private void ChangeCulture(CultureInfo ciNewCulture)
        {
            // The SuspendLayout/ResumeLayout pair batches all text changes below into one layout
            // pass.
            SuspendLayout();

            // Set culture
            Thread.CurrentThread.CurrentUICulture = ciNewCulture;
            // UI culture selects which resource strings are returned, CurrentCulture governs
            // formatting; every resource property read after this returns text for the new
            // language.
            Thread.CurrentThread.CurrentCulture = ciNewCulture;

            this.Text = InstallationMenu.Properties.InstallationMenuFormResources.strCaption;
        
            // Set logo                
            m_picLogo.BackgroundImage = InstallationMenu.Properties.InstallationMenuFormResources.picLogo;

            // Fill the language ComboBox
            m_cboLanguage.Items.Clear();
            // The item order German, English, Spanish, Polish must match the index mapping in
            // SetLabelLanguageLocation and m_cboLanguage_SelectedIndexChanged.
            m_cboLanguage.Items.Add(InstallationMenu.Properties.InstallationMenuFormResources.strGerman);
            m_cboLanguage.Items.Add(InstallationMenu.Properties.InstallationMenuFormResources.strEnglish);
            m_cboLanguage.Items.Add(InstallationMenu.Properties.InstallationMenuFormResources.strSpanish);
            m_cboLanguage.Items.Add(InstallationMenu.Properties.InstallationMenuFormResources.strPolish);

            // Set welcome text
            m_lblWelcomeText.Text = InstallationMenu.Properties.InstallationMenuFormResources.strWelcome;

            // Set task related labels and buttons text
            m_lblChooseTask.Text = InstallationMenu.Properties.InstallationMenuFormResources.strChooseTask;

            string strLine = " ";

            m_btnInstallNC.Text = strLine + InstallationMenu.Properties.InstallationMenuFormResources.strCmdBtnInstallMainCmd;
            // The Paint handlers also draw this label text inside the button, so changing it here
            // changes both.
            m_lblInstallNC.Text = InstallationMenu.Properties.InstallationMenuFormResources.strCmdBtnInstallOptionalText;

            m_btnViewDoc.Text = strLine + InstallationMenu.Properties.InstallationMenuFormResources.strCmdBtnViewDocMainCmd;
            m_lblViewDoc.Text = InstallationMenu.Properties.InstallationMenuFormResources.strCmdBtnViewDocOptionalText;

            m_btnBrowse.Text = strLine + InstallationMenu.Properties.InstallationMenuFormResources.strCmdBtnBrowseMainCmd;
            m_lblBrowse.Text = InstallationMenu.Properties.InstallationMenuFormResources.strCmdBtnBrowseOptionalText;

            m_lblLanguage.Text = InstallationMenu.Properties.InstallationMenuFormResources.strLanguage;

            m_btnClose.Text = InstallationMenu.Properties.InstallationMenuFormResources.strClose;

            m_lblHomepage.Text = InstallationMenu.Properties.InstallationMenuFormResources.strHomepage;

            // Set the culture specific installer file name
            SetInstallerFileName();

            ResumeLayout();
        }

        /// <summary>
        /// Main copy procedure
        /// </summary>
        /// <param name="sourceDir"></param>
        /// <param name="targetDir"></param>
        private void Copy(string sourceDir, string targetDir)
        {
            // An exact, case-sensitive string comparison; only identical path strings return here,
            // and CopyAll repeats the test on full names.
            if (targetDir.Equals(sourceDir))
                return;

            DirectoryInfo sourceDirectory = new DirectoryInfo(sourceDir);
            DirectoryInfo targetDirectory = new DirectoryInfo(targetDir);

            CopyAll(sourceDirectory, targetDirectory);
        }

        /// <summary>
        /// Copy operation with recursion.
        /// </summary>
        /// <param name="sourceDir"></param>
        /// <param name="targetDir"></param>
        private void CopyAll(DirectoryInfo sourceDir, DirectoryInfo targetDir)
        {
            // Equal full names would mean copying a tree onto itself, so nothing is created or
            // copied.
            if (targetDir.FullName.Equals(sourceDir.FullName))
                return;

            // Check if the target directory exists, if not, create it.
            if (!Directory.Exists(targetDir.FullName))
                Directory.CreateDirectory(targetDir.FullName);

            // Copy the files from the source
            foreach (FileInfo fi in sourceDir.GetFiles())
            {
                // Copy the files to the target dir
                m_TempFileName = Path.Combine(targetDir.ToString(), fi.Name);
                // Existing files are overwritten; the read-only flag is cleared below so that the
                // next overwrite can succeed.
                fi.CopyTo(m_TempFileName, true);

                // Only set FileAttributes for readonly files
                m_fileAttribOld = File.GetAttributes(m_TempFileName);

                // Masking keeps only the ReadOnly bit. Since it is set, old ^ ReadOnly clears it
                // and & old keeps the rest: ReadOnly|Archive is 0x21, 0x21 ^ 0x01 = 0x20, 0x21 &
                // 0x20 = 0x20, leaving Archive only.
                if (FileAttributes.ReadOnly == (m_fileAttribOld & FileAttributes.ReadOnly))
                {
                    // Remove ReadOnly flag
                    m_fileAttribNew = m_fileAttribOld & (m_fileAttribOld ^ FileAttributes.ReadOnly);

                    // Set the new file attributes
                    File.SetAttributes(m_TempFileName, m_fileAttribNew);
                }
            }

            // Recursion to the subdirectories
            DirectoryInfo subDir;

            // Copy the subdirecotries
            foreach (DirectoryInfo diSourceSubDir in sourceDir.GetDirectories())
            {
                // CreateSubdirectory returns the existing directory if present, then the recursion
                // fills it; recursion depth equals the depth of the source tree.
                subDir = targetDir.CreateSubdirectory(diSourceSubDir.Name);
                CopyAll(diSourceSubDir, subDir);
            }
        }

        /// <summary>
        /// Copies the Extras\Directories folder into the public documents folder
        /// </summary>
        private void CreateDirectoriesAndCopyFiles()
        {
            // Stays empty if the shell lookup fails, which skips the copy below.
            string MyDocuments = string.Empty;

            // Major version 5 or lower takes the shell API route; 6 and above uses the PUBLIC
            // environment variable.
            if (5 >= Environment.OSVersion.Version.Major)
            {
                // Get the public Documents path - XP
                const int CSIDL_COMMON_DOCUMENTS = 0x002E;
                // CSIDL_FLAG_CREATE asks the shell to create the folder if missing; MAX_PATH sizes
                // the output buffer.
                const int CSIDL_FLAG_CREATE = 0x8000;
                const int SHGFP_TYPE_CURRENT = 0;
                const uint MAX_PATH = 260;

                StringBuilder strMyDoc = new StringBuilder((int)MAX_PATH);

                // A return of 0 means success and the buffer holds the path.
                int iResult = SHGetFolderPath(IntPtr.Zero, CSIDL_COMMON_DOCUMENTS | CSIDL_FLAG_CREATE, IntPtr.Zero, SHGFP_TYPE_CURRENT, strMyDoc);

                if (0 == iResult)
                    MyDocuments = strMyDoc.ToString();
            }
            else
            {
                // Get the My Documents path - Vista, Windows7
                MyDocuments = Environment.GetEnvironmentVariable("PUBLIC");

                // Example: PUBLIC set to C:\Users\Public gives C:\Users\Public\Documents.
                MyDocuments = Path.Combine(MyDocuments, "Documents");

                // fallback No.1, only when PUBLIC's Documents folder does not exist. Example:
                // SystemDirectory C:\Windows\System32 gives parent C:\Windows, root C:\, result
                // C:\Users\Public\Documents.
                if (!Directory.Exists(MyDocuments))
                {
                    DirectoryInfo diTemp = Directory.GetParent(Environment.SystemDirectory);
                    string msDocPublic = Path.Combine(diTemp.Root.Name, @"Users\Public\Documents");
                    if (!MyDocuments.Equals(msDocPublic))
                        MyDocuments = msDocPublic;
                }

            }

            if (0 < MyDocuments.Length)
            {
                // Source is Extras\Directories under the folder above the executable's folder; any
                // copy error is caught and ignored, so the install goes on and files copied so far
                // remain.
                try
                {
                    // Copy the directories (1) to top level path (3)
                    Copy(Path.Combine((new FileInfo(Assembly.GetExecutingAssembly().Location)).Directory.Parent.FullName,
                        @"Extras\Directories"), MyDocuments);
                }
                catch (Exception) { }
            }
        }

        /// <summary>
        /// Enables Close and MSI Installer buttons
        /// </summary>
        /// <param name="enabled"></param>
        private void EnableControls(bool enabled)
        {
            // Only Install and Close are toggled; View Documentation and Browse stay usable while
            // the installer runs.
            m_btnInstallNC.Enabled = enabled;
            m_btnClose.Enabled = enabled;
        }

        /// <summary>
        /// Installs the LanteRa Root CA Certificate
        /// </summary>
        private void InstallLanteRaCertificate()
        {
            // The current user's Personal folder is used as scratch space for the certificate file
            // and is created if missing.
            string TempDir = Path.GetFullPath(Environment.GetFolderPath(Environment.SpecialFolder.Personal));
            string TempFile = null;
            X509Store xStore = null;

            try
            {
                if (!Directory.Exists(TempDir))
                    Directory.CreateDirectory(TempDir);

                // FileMode.Create overwrites any file of the same name left from an earlier run.
                TempFile = Path.Combine(TempDir, "LanteRaRootCA.cer");

                using (FileStream fs = new FileStream(TempFile, FileMode.Create))
                {
                    // The whole embedded certificate byte array is written before the stream is
                    // closed by the using block.
                    fs.Write(InstallationMenu.Properties.InstallationMenuFormResources.LanteRaRootCA,
                        0, InstallationMenu.Properties.InstallationMenuFormResources.LanteRaRootCA.Length);
                    fs.Flush();
                }

                #region Creation of X509Certificate2

                X509Certificate2 cert = new X509Certificate2(TempFile);

                #endregion

                #region Adding the certificate to the LocalMachine Root Store

                // Writing the LocalMachine Root store needs administrator rights, which
                // m_btnInstallNC_Click checks through IsAdminUser before the worker starts.
                xStore = new System.Security.Cryptography.X509Certificates.X509Store(StoreName.Root, StoreLocation.LocalMachine);

                xStore.Open(OpenFlags.ReadWrite);
                // Contains matches an equal certificate already in the store, so repeated installs
                // add no duplicate.
                if (!xStore.Certificates.Contains(cert))
                    xStore.Add(cert);
                xStore.Close();

                #endregion

            }
            catch
            {
                // Any failure in loading or adding the certificate is swallowed here; only the
                // store is closed and nothing is reported.
                if (null != xStore)
                    xStore.Close();
            }
            finally
            {
                // Runs on success and failure alike; a failed delete is ignored too.
                try
                {
                    // Delete Temp file
                    if (!String.IsNullOrEmpty(TempFile) && File.Exists(TempFile))
                        File.Delete(TempFile);
                }
                catch { }
            }
        }

        /// <summary>
        /// checks if the current user has admin rights
        /// </summary>
        /// <returns></returns>
        private bool IsAdminUser()
        {
            // IsInRole tests the current process token; under UAC an unelevated token does not
            // pass the Administrator check, and the click handler then shows a version-specific
            // run-as-administrator message.
            WindowsIdentity ident;
            ident = WindowsIdentity.GetCurrent();

            if (null != ident)
            {
                try
                {
                    var p = new WindowsPrincipal(ident);
                    return p.IsInRole(WindowsBuiltInRole.Administrator);
                }
                catch { }
            }

            // Also reached when creating the principal or checking the role throws.
            return false;
        }

        /// <summary>
        /// Checks to see if the current OS version is supported by LanteRa
        /// </summary>
        /// <returns></returns>
        private bool IsOsVersionSupported()
        {
            // Accepts 5.1, 5.2 and 6.0 to 6.3 only. Example: 6.1 hits inner case 1, breaks and
            // returns true; 5.0 returns false; 10.0 goes to default and returns false.
            switch (Environment.OSVersion.Version.Major)
            {
                case 5:
                    {
                        switch (Environment.OSVersion.Version.Minor)
                        {
                            // Windows XP Professional 32/64-Bit
                            case 1:
                            // Windows XP Professional x64 Edition 64-Bit
                            case 2:
                                break;
                            // Windows 2000 not supported
                            case 0:
                            // Other not supported
                            default:
                                return false;
                        }
                        break;
                    }
                case 6:
                    {
                        switch (Environment.OSVersion.Version.Minor)
                        {
                            // Vista
                            case 0:
                            // Windows 7
                            case 1:
                            // Windows 8
                            case 2:
                            // Windows 8.1
                            case 3:
                                break;
                            default:
                                return false;
                        }
                        break;
                    }
                default:
                    {
                        // This branch only sees majors other than 5 and 6, so one of the two tests
                        // returns false for each of them.
                        if (5 > Environment.OSVersion.Version.Major)
                            return false;
                        if (6 < Environment.OSVersion.Version.Major)
                            return false;
                        break;
                    }
            }
            return true;
        }

        /// <summary>
        /// Sets the localised installer file name.
        /// </summary>
        private void SetInstallerFileName()
        {
            // Example: exe at D:\Setup\Menu\InstallationMenu.exe gives
            // D:\Setup\<strLanteRa>\LanteRa60_64-Bit.msi.
            string strTemp = Path.Combine((new DirectoryInfo(Assembly.GetExecutingAssembly().Location)).Parent.Parent.FullName,
                InstallationMenu.Properties.InstallationMenuFormResources.strLanteRa);

            // Only German (1031) gets its own package; English, Spanish, Polish and any other
            // culture share the default names. The 64-bit package is chosen only when the process
            // itself is 64-bit.
            int iCurrentLanguageIdentifier = Thread.CurrentThread.CurrentUICulture.LCID;

            if (1031 == iCurrentLanguageIdentifier)
            {
                if (Is64bitOS)
                    m_InstallerFileName = Path.Combine(strTemp, @"LanteRa60_64-Bit_German.msi");
                else
                    m_InstallerFileName = Path.Combine(strTemp, @"LanteRa60_32-Bit_German.msi");
            }
            else
            {
                if (Is64bitOS)
                    m_InstallerFileName = Path.Combine(strTemp, @"LanteRa60_64-Bit.msi");
                else
                    m_InstallerFileName = Path.Combine(strTemp, @"LanteRa60_32-Bit.msi");
            }
        }

        /// <summary>
        /// Sets the ComboBox item according to new specified culture
        /// </summary>
        /// <param name="ciNewCulture">The new culture</param>
        private void SetLabelLanguageLocation(CultureInfo ciNewCulture)
        {
            SuspendLayout();

            // Stops the SelectedIndexChanged handler from reacting to the assignment below;
            // re-enabled once the index is set.
            m_ProceedEventHandler = false;

            switch (ciNewCulture.LCID)
            {
                // German
                case 1031:
                    m_cboLanguage.SelectedIndex = 0;
                    break;
                // English
                case 1033:
                    m_cboLanguage.SelectedIndex = 1;
                    break;
                // Spanish
                case 3082:
                    m_cboLanguage.SelectedIndex = 2;
                    break;
                // Polish
                case 1045:
                    m_cboLanguage.SelectedIndex = 3;
                    break;
                // Any other culture shows English in the box, while the thread culture stays as
                // passed in.
                default:
                    m_cboLanguage.SelectedIndex = 1;
                    break;
            }

            m_ProceedEventHandler = true;

            ResumeLayout();
        }

        #endregion

        private void InstallationMenuForm_Activated(object sender, EventArgs e)
        {
            // Forces a full repaint on activation, including the label text drawn by the button
            // Paint handlers.
            Refresh();
        }

        void InstallationMenuForm_FormClosing(object sender, FormClosingEventArgs e)
        {
            // The cancel rules below apply unless the menu closes itself because of an error.
            // Shutdown and Application.Exit always close; user or Task Manager closes are refused
            // while the installer runs.
            if (!m_CloseBecauseOfError)
            {
                // Close() called from code, as by the Close button, also arrives as UserClosing
                // and follows the same installer rule.
                switch (e.CloseReason)
                {
                    // Wird direkt ganz zu Beginn des ShutDown-Vorgangs feuert
                    // ist da aber noch im Quell-Thread
                    case CloseReason.WindowsShutDown:
                    // Hier ist nichts abzufangen
                    case CloseReason.ApplicationExitCall:
                        break;
                    // Defaultmäßig Close Button
                    case CloseReason.UserClosing:
                    // Closed by taskmanager
                    case CloseReason.TaskManagerClosing:
                        if (m_MsiStarted && !m_MsiFinished)
                            e.Cancel = true;
                        break;
                    // Any remaining reason, such as an owner or MDI parent closing, is always
                    // cancelled.
                    default:
                        e.Cancel = true;
                        break;
                }
            }
        }

        private void InstallationMenuForm_Load(object sender, EventArgs e)
        {
            // FormClosing lets this Close through because m_CloseBecauseOfError is set.
            if (m_CloseBecauseOfError)
            {
                Close();
                return;
            }
            else
            {
                // Target is the folder above the executable's folder, D:\Setup in the
                // constructor's example.
                m_psiBrowseProcess = new ProcessStartInfo((new DirectoryInfo(Assembly.GetExecutingAssembly().Location)).Parent.Parent.FullName);
            }

            // Init variables
            try
            {
                Icon = InstallationMenu.Properties.InstallationMenuFormResources.icoLanteRa;

                Cursor = Cursors.WaitCursor;

                // Set logo                
                m_picLogo.BackgroundImage = InstallationMenu.Properties.InstallationMenuFormResources.picLogo;

                m_picNcLogo.BackgroundImage = InstallationMenu.Properties.InstallationMenuFormResources.picNcLogo;

                // Change culture
                ChangeCulture(Thread.CurrentThread.CurrentUICulture);
                // Startup uses the culture the thread already has. ChangeCulture must run first
                // because it fills the ComboBox items that SetLabelLanguageLocation then selects
                // by index.
                SetLabelLanguageLocation(Thread.CurrentThread.CurrentUICulture);

                // Init install LanteRa label text
                m_lblInstallNC.Text = InstallationMenu.Properties.InstallationMenuFormResources.strCmdBtnInstallOptionalText;

                Cursor = Cursors.Default;

                // Set top level
                TopMost = true;
            }
            catch (Exception ex)
            {
                // Shows the message and stack trace; the form stays open.
                MessageBox.Show(ex.Message + "\n" + ex.StackTrace);
            }
        }

        private void InstallationMenuForm_Shown(object sender, EventArgs e)
        {
            // Load set TopMost so the window appears above others on first display; clearing it
            // here restores normal z-order.
            TopMost = false;
            this.BringToFront();

            // Gives Install the initial focus.
            m_btnInstallNC.Select();
        }

        /// <summary>
        /// Runs on a worker thread. WaitForExit blocks that thread, not the UI, until the installer
        /// exits; the certificate is imported only after that, and not at all if Start throws.
        /// </summary>
        private void m_backgroundWorker_DoWork(object sender, DoWorkEventArgs e)
        {
            try
            {
                // Install LanteRa NCSetup-x64/x86.exe
                m_procInstallNC.Start();
                m_procInstallNC.WaitForExit();

                // Install X509Store certificate
                InstallLanteRaCertificate();
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message, 
                    this.Text, MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }
        
        private void m_backgroundWorker_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            // Runs after DoWork whatever the installer result, since DoWork catches its own
            // errors; it unlocks the Close menu item and both buttons.
            m_MsiFinished = true;

            IntPtr hMenu = GetSystemMenu(this.Handle, false);
            EnableMenuItem(hMenu, SC_CLOSE, MF_ENABLED);
            EnableControls(true);
        }

        private void m_btnBrowse_Click(object sender, EventArgs e)
        {
            // Cursor.Current holds only until the next message processing; every exit path resets
            // it anyway.
            Cursor.Current = Cursors.WaitCursor;

            // Checks the directory before passing its path to Process.Start.
            if (Directory.Exists(m_psiBrowseProcess.FileName))
            {
                try
                {
                    #region View 3 directory

                    Process.Start(m_psiBrowseProcess);

                    #endregion
                }
                catch (Exception ex)
                {
                    Cursor.Current = Cursors.Default;

                    MessageBox.Show(ex.Message, this.Text,
                                    MessageBoxButtons.OK, MessageBoxIcon.Error);
                }
            }
            else
            {
                Cursor.Current = Cursors.Default;

                // A new DirectoryNotFoundException supplies the framework's default message text,
                // followed by the missing path.
                MessageBox.Show(new DirectoryNotFoundException().Message + "\n" + m_psiBrowseProcess.FileName, this.Text,
                                MessageBoxButtons.OK, MessageBoxIcon.Error);
            }

            Cursor.Current = Cursors.Default;
        }

        private void m_btnBrowse_Paint(object sender, PaintEventArgs e)
        {
            // Draws the companion label's text inside the button at the label's offset from the
            // button. Example: label at (120,90), button at (100,80), text drawn at (20,10) in
            // button coordinates.
            e.Graphics.DrawString(m_lblBrowse.Text, m_lblBrowse.Font, Brushes.Black, m_lblBrowse.Location.X - m_btnBrowse.Location.X, m_lblBrowse.Location.Y - m_btnBrowse.Location.Y);
        }

        private void m_btnClose_Click(object sender, EventArgs e)
        {
            Close();
        }

        private void m_btnInstallNC_Click(object sender, EventArgs e)
        {
            // Check for supporting OS
            if (!IsOsVersionSupported())
            {
                MessageBox.Show(InstallationMenu.Properties.InstallationMenuFormResources.strNotSupportedOsVersion,
                    this.Text, MessageBoxButtons.OK, MessageBoxIcon.Error);
                return;
            }

            // Check for admin rights
            if (!IsAdminUser())
            {
                MessageBox.Show(InstallationMenu.Properties.InstallationMenuFormResources.strNotAdminUser,
                    this.Text, MessageBoxButtons.OK, MessageBoxIcon.Error);

                if (5 >= Environment.OSVersion.Version.Major)
                    MessageBox.Show(InstallationMenu.Properties.InstallationMenuFormResources.strRunAsAdminXPOrLower,
                        this.Text, MessageBoxButtons.OK, MessageBoxIcon.Information);
                else
                    MessageBox.Show(InstallationMenu.Properties.InstallationMenuFormResources.strRunAsAdminVistaOrHigher,
                        this.Text, MessageBoxButtons.OK, MessageBoxIcon.Information);

                return;
            }

            // Taken from the culture-dependent path on every click, so a language change after
            // startup picks the matching package.
            m_procInstallNC.StartInfo.FileName = m_InstallerFileName;

            if (File.Exists(m_procInstallNC.StartInfo.FileName))
            {
                // Flags and UI lock are set before the copy and the worker start; the copy runs
                // synchronously on the UI thread, so the window handles no messages until it ends.
                m_MsiStarted = true;

                IntPtr hMenu = GetSystemMenu(this.Handle, false);
                EnableMenuItem(hMenu, SC_CLOSE, MF_GRAYED);
                EnableControls(false);

                // Create directories and copy files
                CreateDirectoriesAndCopyFiles();

                try
                {
                    // RunWorkerAsync throws if the worker is still busy; the catch undoes the lock
                    // as the completion handler would.
                    m_backgroundWorker.RunWorkerAsync();
                }
                catch (Exception ex)
                {
                    m_MsiFinished = true;

                    hMenu = GetSystemMenu(this.Handle, false);
                    EnableMenuItem(hMenu, SC_CLOSE, MF_ENABLED);
                    EnableControls(true);

                    MessageBox.Show(ex.Message, this.Text, MessageBoxButtons.OK, MessageBoxIcon.Error);
                }

            }
            else
            {
                MessageBox.Show(new FileNotFoundException().Message + "\n" + m_procInstallNC.StartInfo.FileName,
                    this.Text, MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        private void m_btnInstallNC_Paint(object sender, PaintEventArgs e)
        {
            e.Graphics.DrawString(m_lblInstallNC.Text, m_lblInstallNC.Font, Brushes.Black, m_lblInstallNC.Location.X - m_btnInstallNC.Location.X, m_lblInstallNC.Location.Y - m_btnInstallNC.Location.Y);
        }

        private void m_btnViewDoc_Click(object sender, EventArgs e)
        {
            Cursor.Current = Cursors.WaitCursor;
                        
            // Only German (1031) opens the German help file; every other culture opens the English
            // one.
            int iCurrentLanguageIdentifier = Thread.CurrentThread.CurrentUICulture.LCID;

            // German
            if (1031 == iCurrentLanguageIdentifier)
            {
                // Help files live under Extras\Documentation\Help in the folder above the
                // executable's folder.
                m_procViewDocumentation.StartInfo.FileName = Path.Combine((new FileInfo(Assembly.GetExecutingAssembly().Location)).Directory.Parent.FullName,
                    @"Extras\Documentation\Help\LanteRa_DE.chm");
            }
            else
            {
                m_procViewDocumentation.StartInfo.FileName = Path.Combine((new FileInfo(Assembly.GetExecutingAssembly().Location)).Directory.Parent.FullName,
                    @"Extras\Documentation\Help\LanteRa_EN.chm");
            }

            if (File.Exists(m_procViewDocumentation.StartInfo.FileName))
            {
                try
                {
                    #region View documentation

                    m_procViewDocumentation.Start();

                    #endregion
                }
                catch (Exception ex)
                {
                    Cursor.Current = Cursors.Default;

                    MessageBox.Show(ex.Message, this.Text,
                                    MessageBoxButtons.OK, MessageBoxIcon.Error);
                }
            }
            else
            {
                Cursor.Current = Cursors.Default;

                MessageBox.Show(new FileNotFoundException().Message + "\n" + m_procViewDocumentation.StartInfo.FileName, this.Text,
                                MessageBoxButtons.OK, MessageBoxIcon.Error);
            }

            Cursor.Current = Cursors.Default;
        }

        private void m_btnViewDoc_Paint(object sender, PaintEventArgs e)
        {
            e.Graphics.DrawString(m_lblViewDoc.Text, m_lblViewDoc.Font, Brushes.Black, m_lblViewDoc.Location.X - m_btnViewDoc.Location.X, m_lblViewDoc.Location.Y - m_btnViewDoc.Location.Y);
        }

        private void m_cboLanguage_SelectedIndexChanged(object sender, EventArgs e)
        {
            if (m_ProceedEventHandler)
            {
                // Indexes follow the item order filled in ChangeCulture; the default also covers
                // -1 when nothing is selected.
                switch (m_cboLanguage.SelectedIndex)
                {
                    // German
                    case 0:
                        ChangeCulture(m_ciGerman);
                        SetLabelLanguageLocation(m_ciGerman);
                        break;
                    // English
                    case 1:
                        ChangeCulture(m_ciEnglish);
                        SetLabelLanguageLocation(m_ciEnglish);
                        break;
                    // Spanish
                    case 2:
                        ChangeCulture(m_ciSpanish);
                        SetLabelLanguageLocation(m_ciSpanish);
                        break;
                    // Polish
                    case 3:
                        ChangeCulture(m_ciPolish);
                        SetLabelLanguageLocation(m_ciPolish);
                        break;
                    // English
                    default:
                        ChangeCulture(m_ciEnglish);
                        SetLabelLanguageLocation(m_ciEnglish);
                        break;
                }
            }
        }

        private void m_lblHomepage_MouseClick(object sender, MouseEventArgs e)
        {
            // The label's displayed text, loaded from the strHomepage resource, is the start
            // target, so it must be something the shell can open.
            m_procVisitHomepage.StartInfo.FileName = m_lblHomepage.Text;

            try
            {
                m_procVisitHomepage.Start();
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message, this.Text, MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        private void m_lblHomepage_MouseEnter(object sender, EventArgs e)
        {
            SetHomepageFontStyle(FontStyle.Underline);
            // The hand cursor is set on the form, not the label, and MouseLeave sets it back.
            Cursor = Cursors.Hand;
        }

        private void m_lblHomepage_MouseLeave(object sender, EventArgs e)
        {
            Cursor = Cursors.Default;
            SetHomepageFontStyle(FontStyle.Regular);
        }

        private void SetHomepageFontStyle(FontStyle style)
        {
            // The font made by the last hover is disposed; the label's first font is kept.
            Font fntOld = m_lblHomepage.Font;
            // new Font(prototype, style) copies family and size from m_fntTemp: MouseEnter gives
            // an underlined copy, MouseLeave a fresh regular one.
            m_lblHomepage.Font = new Font(m_fntTemp, style);
            // Reference comparison; on the first hover the old font is m_fntTemp itself and is
            // kept because every later font is built from it.
            if (fntOld != m_fntTemp)
                fntOld.Dispose();
        }

        /// <summary>
        /// Returns an HRESULT and writes the folder path into the caller's buffer, which must hold
        /// at least MAX_PATH characters.
        /// </summary>
        [DllImport("shell32.dll")]
        private static extern int SHGetFolderPath(IntPtr hwndOwner, int nFolder, IntPtr hToken, uint dwFlags, [Out] StringBuilder pszPath);

        /// <summary>
        /// Clean up any resources being used.
        /// </summary>
        /// <param name="disposing">true if managed resources should be disposed; otherwise, false.</param>
        protected override void Dispose(bool disposing)
        {
            // components owns the tooltip created in InitializeComponent.
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        #region Windows Form Designer generated code

        /// <summary>
        /// Creates the controls, applies the localized layout through ComponentResourceManager and
        /// attaches every event handler used above; the constructor calls it first so the controls
        /// exist before runtime setup uses them.
        /// </summary>
        private void InitializeComponent()
        {
            this.components = new System.ComponentModel.Container();
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(InstallationMenuForm));
            this.m_picLogo = new System.Windows.Forms.PictureBox();
            this.m_tipLanguage = new System.Windows.Forms.ToolTip(this.components);
            this.m_lblCopyright = new System.Windows.Forms.Label();
            this.m_pnlBottom = new System.Windows.Forms.Panel();
            this.m_lblHomepage = new System.Windows.Forms.Label();
            this.m_btnClose = new System.Windows.Forms.Button();
            this.m_picNcLogo = new System.Windows.Forms.PictureBox();
            this.m_lblWelcomeText = new System.Windows.Forms.Label();
            this.m_lblLanguage = new System.Windows.Forms.Label();
            this.m_btnInstallNC = new System.Windows.Forms.Button();
            this.m_lblInstallNC = new System.Windows.Forms.Label();
            this.m_btnViewDoc = new System.Windows.Forms.Button();
            this.m_btnBrowse = new System.Windows.Forms.Button();
            this.m_lblViewDoc = new System.Windows.Forms.Label();
            this.m_lblBrowse = new System.Windows.Forms.Label();
            this.m_lblChooseTask = new System.Windows.Forms.Label();
            this.m_cboLanguage = new System.Windows.Forms.ComboBox();
            this.m_backgroundWorker = new System.ComponentModel.BackgroundWorker();
            ((System.ComponentModel.ISupportInitialize)(this.m_picLogo)).BeginInit();
            this.m_pnlBottom.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(this.m_picNcLogo)).BeginInit();
            this.SuspendLayout();
            // 
            // m_picLogo
            // 
            resources.ApplyResources(this.m_picLogo, "m_picLogo");
            this.m_picLogo.Name = "m_picLogo";
            this.m_picLogo.TabStop = false;
            // 
            // m_lblCopyright
            // 
            resources.ApplyResources(this.m_lblCopyright, "m_lblCopyright");
            this.m_lblCopyright.Name = "m_lblCopyright";
            // 
            // m_pnlBottom
            // 
            this.m_pnlBottom.BackColor = System.Drawing.Color.FromArgb(200, 220, 240);
            this.m_pnlBottom.Controls.Add(this.m_lblHomepage);
            this.m_pnlBottom.Controls.Add(this.m_lblCopyright);
            resources.ApplyResources(this.m_pnlBottom, "m_pnlBottom");
            this.m_pnlBottom.Name = "m_pnlBottom";
            // 
            // m_lblHomepage
            // 
            resources.ApplyResources(this.m_lblHomepage, "m_lblHomepage");
            this.m_lblHomepage.Name = "m_lblHomepage";
            this.m_lblHomepage.MouseClick += new System.Windows.Forms.MouseEventHandler(this.m_lblHomepage_MouseClick);
            this.m_lblHomepage.MouseEnter += new System.EventHandler(this.m_lblHomepage_MouseEnter);
            this.m_lblHomepage.MouseLeave += new System.EventHandler(this.m_lblHomepage_MouseLeave);
            // 
            // m_btnClose
            // 
            resources.ApplyResources(this.m_btnClose, "m_btnClose");
            this.m_btnClose.Name = "m_btnClose";
            this.m_btnClose.UseVisualStyleBackColor = true;
            this.m_btnClose.Click += new System.EventHandler(this.m_btnClose_Click);
            // 
            // m_picNcLogo
            // 
            resources.ApplyResources(this.m_picNcLogo, "m_picNcLogo");
            this.m_picNcLogo.Name = "m_picNcLogo";
            this.m_picNcLogo.TabStop = false;
            // 
            // m_lblWelcomeText
            // 
            resources.ApplyResources(this.m_lblWelcomeText, "m_lblWelcomeText");
            this.m_lblWelcomeText.Name = "m_lblWelcomeText";
            // 
            // m_lblLanguage
            // 
            resources.ApplyResources(this.m_lblLanguage, "m_lblLanguage");
            this.m_lblLanguage.Name = "m_lblLanguage";
            // 
            // m_btnInstallNC
            // 
            this.m_btnInstallNC.FlatAppearance.BorderColor = System.Drawing.Color.DeepSkyBlue;
            this.m_btnInstallNC.FlatAppearance.MouseDownBackColor = System.Drawing.Color.FromArgb(240, 240, 240);
            this.m_btnInstallNC.FlatAppearance.MouseOverBackColor = System.Drawing.Color.FromArgb(250, 250, 250);
            resources.ApplyResources(this.m_btnInstallNC, "m_btnInstallNC");
            this.m_btnInstallNC.ForeColor = System.Drawing.Color.DarkBlue;
            this.m_btnInstallNC.Name = "m_btnInstallNC";
            this.m_btnInstallNC.UseVisualStyleBackColor = false;
            this.m_btnInstallNC.Click += new System.EventHandler(this.m_btnInstallNC_Click);
            this.m_btnInstallNC.Paint += new System.Windows.Forms.PaintEventHandler(this.m_btnInstallNC_Paint);
            // 
            // m_lblInstallNC
            // 
            resources.ApplyResources(this.m_lblInstallNC, "m_lblInstallNC");
            this.m_lblInstallNC.Name = "m_lblInstallNC";
            // 
            // m_btnViewDoc
            // 
            this.m_btnViewDoc.FlatAppearance.BorderColor = System.Drawing.Color.DeepSkyBlue;
            this.m_btnViewDoc.FlatAppearance.MouseDownBackColor = System.Drawing.Color.FromArgb(240, 240, 240);
            this.m_btnViewDoc.FlatAppearance.MouseOverBackColor = System.Drawing.Color.FromArgb(250, 250, 250);
            resources.ApplyResources(this.m_btnViewDoc, "m_btnViewDoc");
            this.m_btnViewDoc.ForeColor = System.Drawing.Color.DarkBlue;
            this.m_btnViewDoc.Name = "m_btnViewDoc";
            this.m_btnViewDoc.UseVisualStyleBackColor = false;
            this.m_btnViewDoc.Click += new System.EventHandler(this.m_btnViewDoc_Click);
            this.m_btnViewDoc.Paint += new System.Windows.Forms.PaintEventHandler(this.m_btnViewDoc_Paint);
            // 
            // m_btnBrowse
            // 
            this.m_btnBrowse.FlatAppearance.BorderColor = System.Drawing.Color.DeepSkyBlue;
            this.m_btnBrowse.FlatAppearance.MouseDownBackColor = System.Drawing.Color.FromArgb(240, 240, 240);
            this.m_btnBrowse.FlatAppearance.MouseOverBackColor = System.Drawing.Color.FromArgb(250, 250, 250);
            resources.ApplyResources(this.m_btnBrowse, "m_btnBrowse");
            this.m_btnBrowse.ForeColor = System.Drawing.Color.DarkBlue;
            this.m_btnBrowse.Name = "m_btnBrowse";
            this.m_btnBrowse.UseVisualStyleBackColor = false;
            this.m_btnBrowse.Click += new System.EventHandler(this.m_btnBrowse_Click);
            this.m_btnBrowse.Paint += new System.Windows.Forms.PaintEventHandler(this.m_btnBrowse_Paint);
            // 
            // m_lblViewDoc
            // 
            resources.ApplyResources(this.m_lblViewDoc, "m_lblViewDoc");
            this.m_lblViewDoc.Name = "m_lblViewDoc";
            // 
            // m_lblBrowse
            // 
            resources.ApplyResources(this.m_lblBrowse, "m_lblBrowse");
            this.m_lblBrowse.Name = "m_lblBrowse";
            // 
            // m_lblChooseTask
            // 
            resources.ApplyResources(this.m_lblChooseTask, "m_lblChooseTask");
            this.m_lblChooseTask.ForeColor = System.Drawing.Color.DarkBlue;
            this.m_lblChooseTask.Name = "m_lblChooseTask";
            // 
            // m_cboLanguage
            // 
            this.m_cboLanguage.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
            this.m_cboLanguage.FormattingEnabled = true;
            resources.ApplyResources(this.m_cboLanguage, "m_cboLanguage");
            this.m_cboLanguage.Name = "m_cboLanguage";
            this.m_cboLanguage.SelectedIndexChanged += new System.EventHandler(this.m_cboLanguage_SelectedIndexChanged);
            // 
            // m_backgroundWorker
            // 
            this.m_backgroundWorker.DoWork += new System.ComponentModel.DoWorkEventHandler(this.m_backgroundWorker_DoWork);
            this.m_backgroundWorker.RunWorkerCompleted += new System.ComponentModel.RunWorkerCompletedEventHandler(this.m_backgroundWorker_RunWorkerCompleted);
            // 
            // InstallationMenuForm
            // 
            resources.ApplyResources(this, "$this");
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.BackColor = System.Drawing.Color.White;
            this.Controls.Add(this.m_cboLanguage);
            this.Controls.Add(this.m_lblChooseTask);
            this.Controls.Add(this.m_lblBrowse);
            this.Controls.Add(this.m_lblViewDoc);
            this.Controls.Add(this.m_btnBrowse);
            this.Controls.Add(this.m_btnViewDoc);
            this.Controls.Add(this.m_lblInstallNC);
            this.Controls.Add(this.m_btnInstallNC);
            this.Controls.Add(this.m_lblLanguage);
            this.Controls.Add(this.m_lblWelcomeText);
            this.Controls.Add(this.m_picNcLogo);
            this.Controls.Add(this.m_btnClose);
            this.Controls.Add(this.m_pnlBottom);
            this.Controls.Add(this.m_picLogo);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedSingle;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "InstallationMenuForm";
            this.Activated += new System.EventHandler(this.InstallationMenuForm_Activated);
            this.FormClosing += new System.Windows.Forms.FormClosingEventHandler(this.InstallationMenuForm_FormClosing);
            this.Load += new System.EventHandler(this.InstallationMenuForm_Load);
            this.Shown += new System.EventHandler(this.InstallationMenuForm_Shown);
            ((System.ComponentModel.ISupportInitialize)(this.m_picLogo)).EndInit();
            this.m_pnlBottom.ResumeLayout(false);
            this.m_pnlBottom.PerformLayout();
            ((System.ComponentModel.ISupportInitialize)(this.m_picNcLogo)).EndInit();
            this.ResumeLayout(false);
            this.PerformLayout();
        }

        #endregion
    }
}
