/*
 * Refuses to install while a process named ACAD is running. It then checks that a License.xml
 * under the all-users application-data folder holds a request code and an activation code that
 * match a hash of a code derived from the system drive's volume serial number. After that, Install
 * saves the install folder in the installer state and runs the bundle's palette-registration
 * program. Before uninstall, the BeforeUninstall handler reads that saved folder back and runs the
 * unregistration program.
 */
using System;
using System.Collections;
using System.ComponentModel;
using System.Configuration.Install;
using System.Diagnostics;
using System.IO;
using System.Management;
using System.Security.Cryptography;
using System.Text;
using System.Windows.Forms;
using System.Xml.Linq;
using Microsoft.Win32;

namespace CustomAction
{
    /// <summary>
    /// RunInstaller(true) lets the setup's custom-action host find and create this installer class.
    /// </summary>
    [RunInstaller(true)]
    public class LanlaVanToolsInstaller : Installer
    {
        private IContainer components;

        public LanlaVanToolsInstaller()
        {
            InitializeComponent();
            // The handler is attached here because BeforeUninstall fires before Uninstall runs. At
            // that point SavedState still holds the folder that Install recorded.
            BeforeUninstall += LanlaVanToolsInstaller_BeforeUninstall;
        }

        public override void Install(IDictionary stateSaver)
        {
            // The base work runs first, so each exception thrown below aborts an install that has
            // already started.
            base.Install(stateSaver);

            // The name is matched without the ".exe" extension. When nothing matches, the call
            // returns an empty array, so Length decides the check.
            Process[] process = Process.GetProcessesByName("ACAD");
            if (process != null && process.Length != 0)
            {
                throw new LanlaVanSetupException("Fermez AutoCAD avant de relancer l'installation");
            }

            string commonApplicationData;

            try
            {
                using (RegistryKey shellFolders = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Explorer\Shell Folders"))
                {
                    if (shellFolders == null) { throw new LanlaVanSetupException("Shell Folders = null"); }
                    commonApplicationData = (string)shellFolders.GetValue("Common AppData");
                    if (commonApplicationData == null) { throw new LanlaVanSetupException("Common AppData = null"); }
                }
            }
            catch (Exception ex)
            {
                // The error is shown to the user and then rethrown, so the install still fails.
                MessageBox.Show(ex.Message, "LanlaVan TOOLS 24-26", MessageBoxButtons.OK, MessageBoxIcon.Hand);
                throw;
            }

            string licenseFilePath = commonApplicationData + "\\LanlaVan\\24-26\\License.xml";

            if (!File.Exists(licenseFilePath))
            {
                throw new LanlaVanSetupException("Activez le produit avant de relancer l'installation");
            }

            string activationCodeFromFile;
            string requestCodeFromFile;
            // Each step uses ?., so a missing Tools or Codes element or a missing attribute gives
            // null, and IsValidCode in Control then rejects it.
            XElement xmlCodesBloc = XElement.Load(licenseFilePath)?.Element("Tools")?.Element("Codes");
            activationCodeFromFile = xmlCodesBloc?.Attribute("Activation")?.Value;
            requestCodeFromFile = xmlCodesBloc?.Attribute("Request")?.Value;
            if (!Control(requestCodeFromFile, activationCodeFromFile))
            {
                throw new LanlaVanSetupException("Activez le produit avant de relancer l'installation");
            }

            // Trailing backslashes are trimmed before the value is saved. The saved value is later
            // combined with the bundle's relative path.
            string target = Context.Parameters["target"].TrimEnd('\\');
            stateSaver.Add("target", target);
            try
            {
                // Any failure to start or await the registration program is only shown to the
                // user. The install still succeeds.
                Process process_RegisterOsPalette = Process.Start(Path.Combine(target, @"LanlaVan_Tools.bundle\Contents\RegisterOsPalette.exe"));
                process_RegisterOsPalette.WaitForExit();
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message);
            }
        }

        public override void Uninstall(IDictionary savedState)
        {
            base.Uninstall(savedState);
        }

        private void LanlaVanToolsInstaller_BeforeUninstall(object sender, InstallEventArgs e)
        {
            try
            {
                // The folder recorded in Install's stateSaver under "target" comes back here as
                // e.SavedState.
                Process process_UnregisterOsPalette = Process.Start(Path.Combine((string)e.SavedState["target"], @"LanlaVan_Tools.bundle\Contents\UnregisterOsPalette.exe"));
                process_UnregisterOsPalette.WaitForExit();
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message);
            }
        }

        /// <summary>
        /// Both the request code and this machine's serial must be 16 hex digits. The activation
        /// code must then equal, case-sensitively, the uppercase 16-character hash of a fixed
        /// prefix followed by the serial and the request code.
        /// </summary>
        private static bool Control(string reqCode, string actCode)
        {
            if (!IsValidCode(reqCode)) { return false; }
            string serial = GetSerial();
            if (!IsValidCode(serial)) { return false; }
            string simHash = GetHash("LICENSE_SALT_PLACEHOLDER" + serial + reqCode);
            return String.Equals(actCode, simHash);
        }

        /// <summary>
        /// Walks the WMI associations from disk to partition to logical disk until it finds the
        /// letter of the drive that holds the system directory.
        /// </summary>
        private static string GetSerial()
        {
            string serial = string.Empty;
            string systemDrive = Environment.SystemDirectory.Substring(0, 1);
            ManagementObjectSearcher searcher = new ManagementObjectSearcher("SELECT * FROM Win32_DiskDrive");
            foreach (ManagementObject disk in searcher.Get())
            {
                foreach (ManagementObject partition in disk.GetRelated("Win32_DiskPartition"))
                {
                    foreach (ManagementObject logicalDisk in partition.GetRelated("Win32_LogicalDisk"))
                    {
                        if (logicalDisk["Name"].ToString() == systemDrive + ":")
                        {
                            foreach (char c in logicalDisk["VolumeSerialNumber"].ToString().ToCharArray())
                            {
                                // Each character code is multiplied by 8 and written in hex. For
                                // example, '1' (49) gives 392, written as 188. Digits and A-F each
                                // give three hex characters.
                                serial += string.Format("{0:X}", c * 8);
                            }
                            int len = serial.Length;
                            // The result is padded with zeros or cut to exactly 16 characters.
                            // This keeps it acceptable to IsValidCode, since every character is a
                            // hex digit.
                            if (len < 16)
                            {
                                for (int i = 0; i < 16 - len; i++) { serial += "0"; }
                            }
                            else
                            {
                                serial = serial.Substring(0, 16);
                            }
                            return serial;
                        }
                    }
                }
            }
            // This fixed value is returned only when no logical disk matches the system drive.
            return "21AE6C36FE574385";
        }

        private static bool IsValidCode(string s)
        {
            // Sixteen hex digits always fit in a long, because TryParse with HexNumber takes the
            // bits as they are. A value with the top bit set just becomes negative, so any
            // 16-digit hex string passes.
            return s != null && s.Length == 16 && long.TryParse(s, System.Globalization.NumberStyles.HexNumber, null, out _);
        }

        private static string GetHash(string input)
        {
            using (SHA256 sha = SHA256.Create())
            {
                byte[] hash = sha.ComputeHash(Encoding.UTF8.GetBytes(input));
                StringBuilder sb = new StringBuilder();
                for (int i = 0; i < hash.Length; i++)
                {
                    sb.Append(hash[i].ToString("X2"));
                }
                // SHA-256 gives 32 bytes, which make 64 hex characters with X2. Only the first 16
                // are kept, matching the code length.
                return sb.ToString().Substring(0, 16);
            }
        }

        private class LanlaVanSetupException : Exception
        {
            public LanlaVanSetupException(string msg) : base(msg)
            {
            }
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && components != null)
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            this.components = new System.ComponentModel.Container();
        }
    }
}
