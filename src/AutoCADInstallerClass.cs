/*
 * Runs as an installer step after installation. It writes two embedded template files into the
 * template folder of every user profile that already has one. It then edits registry profiles
 * under the current user. OnAfterInstall fixes the order: InitializeVariables derives the drive,
 * the users folder and the per-user local path from the installing account's local application
 * data folder, and CopyFiles relies on those fields. RegistryKeys then points each profile's
 * General key at the EP template under the INSTALLATIONPATH parameter and adds that directory to
 * the profile's ACAD value.
 */
using System;
using System.Collections;
using System.Configuration.Install;
using System.Windows.Forms;
using System.IO;
using System.Reflection;

using Microsoft.Win32;

namespace AutoCADInstaller
{
    /// <summary>
    /// RunInstaller(true) lets installer tooling such as InstallUtil or a setup custom action find
    /// this class and call its overrides.
    /// </summary>
    [System.ComponentModel.RunInstaller(true)]
    public class AutoCADInstallerClass : System.Configuration.Install.Installer
    {
        #region "Atributos Private"

        /// <summary>
        /// This path is appended below each profile's AppData\Local folder, and its leading
        /// backslash supplies the separator.
        /// </summary>
        private const string relativePath = "\\Autodesk\\AutoCAD Map 3D 2010\\R18.0\\enu\\Template";
        private const string acadisoName = "acadiso.dwt";
        private const string epName = "EP.dwt";

        private const string registryAutoCadPath = "Software\\Autodesk\\AutoCAD";
        private const string registryProfilesKey = "Profiles";
        private const string registryGeneralKey = "General";

        /// <summary>
        /// These four static defaults describe the layout C:\Users\&lt;name&gt;\AppData\Local.
        /// InitializeVariables overwrites them when the real path has that depth, and because they
        /// are static the change is shared by every instance.
        /// </summary>
        private static string logicalDrive = "C:";
        private static string usersPath = "Users";
        private static string appDataPath = "AppData";
        private static string localPath = "Local";
        /// <summary>
        /// Both stay empty until InitializeVariables runs, so CopyFiles depends on being called
        /// after it.
        /// </summary>
        private string usersFullPath = string.Empty;
        private string localFullPath = string.Empty;

        #endregion


        public AutoCADInstallerClass()
        {
            InitializeComponent();
        }

        /// <summary>
        /// The three steps run only after the base installer finishes, and they must stay in this
        /// order because CopyFiles reads the paths that InitializeVariables builds.
        /// </summary>
        protected override void OnAfterInstall(IDictionary savedState)
        {
            base.OnAfterInstall(savedState);
            InitializeVariables();
            CopyFiles();
            RegistryKeys();
        }

        private void InitializeVariables()
        {
           string folderPath = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);

           // For example, C:\Users\<name>\AppData\Local splits into five parts. Index 2, the
           // account name, is dropped so that the rest of the path can be reapplied to every
           // profile.
           string[] sarray = folderPath.Split(Convert.ToChar(@"\"));
           logicalDrive = sarray[0];

           // Any other depth, such as the system account's, keeps "Users", "AppData" and "Local".
           if (sarray.Length == 5)
           {
               usersPath = sarray[1];
               appDataPath =  sarray[3];
               localPath = sarray[4];
           }

           // With the example path, usersFullPath is C:\Users and localFullPath is AppData\Local
           // plus relativePath, a path relative to any profile folder.
           usersFullPath = logicalDrive + @"\" + usersPath;
           localFullPath = appDataPath + @"\" + localPath + relativePath;
        }

        private void CopyFiles()
        {
            // Every direct child of the users folder is listed, including shared folders, and
            // CopyFile decides which of them hold the template folder.
            string[] directories = Directory.GetDirectories(usersFullPath);

            foreach (string userDirectory in directories)
            {
                CopyFile(userDirectory);
            }
        }

        private void CopyFile(string userDirectory)
        {
            string fullPath = userDirectory + @"\" + localFullPath;

            // Profiles without the template folder are skipped, so no directories are created
            // here.
            if (Directory.Exists(fullPath))
            {
                CopyFile(fullPath, acadisoName);
                CopyFile(fullPath, epName);
            }
        }

        private void CopyFile(string templateDirectory, string embeddedResourceFile)
        {
            // The assembly's simple name is the resource name prefix that GetEmbeddedFile uses.
            string assemblyName = this.GetType().Assembly.GetName().Name;
            using (Stream s = GetEmbeddedFile(assemblyName, embeddedResourceFile))
            using (var fileStream = new FileStream( templateDirectory + @"\" + embeddedResourceFile, FileMode.Create, FileAccess.Write)) {
                var bytesInStream = new byte[32768];
                int bytesRead;
                // The resource is copied in 32 KB chunks until Read returns 0.
                while ((bytesRead = s.Read(bytesInStream, 0, bytesInStream.Length)) > 0) {
                    fileStream.Write(bytesInStream, 0, bytesRead);
                }
            }
        }

        private static Stream GetEmbeddedFile(string assemblyName, string fileName)
        {
            try
            {
                Assembly assembly = Assembly.Load(assemblyName);
                // Resource names are the assembly name, a dot and the file name, so both templates
                // must be embedded under exactly these names.
                return assembly.GetManifestResourceStream(assemblyName + "." + fileName);
            }
            catch (System.Exception ex)
            {
                // Load failures are rethrown with the assembly name placed before the message.
                throw new System.Exception(assemblyName + ": " + ex.Message);
            }
        }

        /// <summary>
        /// The walk covers three levels under the current user: each subkey under
        /// registryAutoCadPath, each subkey of those, and then every profile under its Profiles
        /// key. Both setters are applied to each profile's General key, which is opened for
        /// writing.
        /// </summary>
        private void RegistryKeys()
        {
            RegistryKey userKey = Registry.CurrentUser;

            RegistryKey regInstalledProducts = userKey.OpenSubKey(registryAutoCadPath);
            if (regInstalledProducts != null && regInstalledProducts.SubKeyCount > 0)
            {
                string[] installedSubKeyNames = regInstalledProducts.GetSubKeyNames();
                foreach (string installedSubKeyName in installedSubKeyNames)
                {
                    //Caminho do registo
                    string regACADKeyPath = registryAutoCadPath + "\\" + installedSubKeyName;  

                    //Registo			
                    RegistryKey regKey = userKey.OpenSubKey(regACADKeyPath);			

                    //Subkeys
                    string[] subKeys = regKey.GetSubKeyNames();

                    foreach (string subKeyName in subKeys)
                    {

                        #region "Profiles"
                        string regKeyPath = regACADKeyPath + "\\" + subKeyName;
                        regKeyPath = regKeyPath + "\\" + registryProfilesKey;

                        // A subkey with no Profiles key, or any failure inside this block, is
                        // skipped silently so that the remaining subkeys are still processed.
                        try
                        {
                            RegistryKey regProfilesKey = userKey.OpenSubKey(regKeyPath, true);

                            //Subkeys
                            string[] propSubKeys = regProfilesKey.GetSubKeyNames();

                            foreach (string propSubKeyName in propSubKeys)
                            {
                                string regPropKeyPath = regKeyPath + "\\" + propSubKeyName;
                                regPropKeyPath = regPropKeyPath + "\\" + registryGeneralKey;

                                RegistryKey regPropKey = userKey.OpenSubKey(regPropKeyPath, true);

                                SetRegistryTemplate(regPropKey);
                                SetRegistryACAD(regPropKey);
                                // A profile without a General key yields null here. Each setter
                                // catches the resulting exception and shows it in a message box.
                                regPropKey?.Close();
                            }
                            regProfilesKey.Close();
                        }
                        catch (Exception) { }
                        #endregion
                    }
                    regKey.Close();
                }
                regInstalledProducts.Close();
            }
        }
     


         private void SetRegistryTemplate(RegistryKey generalRegistryKey)
         {
             try
             {
                 // EP.DWT is appended with no separator, so the parameter has to end in a
                 // backslash for the path to name a file inside that folder.
                 string installationDir = Context.Parameters["INSTALLATIONPATH"];
                 string epPath = installationDir + "EP.DWT";
                 generalRegistryKey.SetValue("QnewTemplate", epPath);
             }
             catch (Exception ex)
             {
                   MessageBox.Show("SetRegistryTemplate " + ex.Message);
             }
         }
        
         private void SetRegistryACAD(RegistryKey generalRegistryKey)
         {
             try
             {
                 object acadValue = generalRegistryKey.GetValue("ACAD");
                 string installationDir = Context.Parameters["INSTALLATIONPATH"];
                 // The directory is appended only when ACAD exists and does not already contain
                 // it, compared case-insensitively. For example, C:\Support with directory D:\EP\
                 // becomes C:\Support;D:\EP\, and a repeat run leaves it unchanged.
                 if (!(acadValue == null || acadValue.ToString().ToUpper().Contains(installationDir.ToUpper())))
                 {
                     acadValue = acadValue + ";" + installationDir;
                     generalRegistryKey.SetValue("ACAD", acadValue);
                 }
             }
             catch (Exception ex)
             {
                 MessageBox.Show("SetRegistryACAD " + ex.Message);
             }
         }

        protected override void Dispose(bool disposing)
        {
            // The designer container created in InitializeComponent is released before the base
            // installer is disposed.
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        #region Código gerado pelo Designer de Componentes

        private System.ComponentModel.IContainer components = null;

        private void InitializeComponent()
        {
            this.components = new System.ComponentModel.Container();
        }

        #endregion
    }
}
