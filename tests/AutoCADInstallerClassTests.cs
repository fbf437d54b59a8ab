/*
 * Runs the install step through Program.Main against a temporary folder standing in for a drive
 * and against registry keys made under a fresh release name. Each test instance gets its own drive
 * folder holding a "me" user, and sets XDG_DATA_HOME, which Mono reads for the local application
 * data folder, to that user's AppData\Local. Dispose removes the folder and the keys afterwards.
 */
using System;
using System.IO;

using Microsoft.Win32;
using Xunit;

namespace AutoCADInstaller
{
    /// <summary>
    /// Runs the install step as the example starts it, on a temporary drive folder and on
    /// profile keys that the tests make under a release of their own.
    /// </summary>
    public class AutoCADInstallerClassTests : IDisposable
    {
        private const string installationPath = @"D:\EP\";
        private const string templatePath = @"AppData\Local\Autodesk\AutoCAD Map 3D 2010\R18.0\enu\Template";
        private readonly string drive = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
        private readonly string releasePath = @"Software\Autodesk\AutoCAD\R-test-" + Guid.NewGuid().ToString("N");
        /// <summary>
        /// Read at construction, before any test writes keys. If Software\Autodesk was absent, the
        /// tests created it, so Dispose removes that whole tree; otherwise it removes only the test
        /// release.
        /// </summary>
        private readonly bool autodeskExisted = Registry.CurrentUser.OpenSubKey(@"Software\Autodesk") != null;

        public AutoCADInstallerClassTests()
        {
            Directory.CreateDirectory(drive + @"\Users\me");
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", drive + @"\Users\me\AppData\Local");
        }

        public void Dispose()
        {
            Directory.Delete(drive, true);
            // Passing false means no exception when the key is missing, as after the template
            // test, which makes none.
            Registry.CurrentUser.DeleteSubKeyTree(autodeskExisted ? releasePath : @"Software\Autodesk", false);
        }

        [Fact]
        public void CopiesBothTemplatesToEveryUserWithTheTemplateFolder()
        {
            Directory.CreateDirectory(drive + @"\Users\alice\" + templatePath);
            // Stale content lets the assertion below prove that an existing template is
            // overwritten, not skipped.
            File.WriteAllText(drive + @"\Users\alice\" + templatePath + @"\EP.dwt", "stale");
            Directory.CreateDirectory(drive + @"\Users\bob\" + templatePath);
            // Carol has a local folder but no template folder, so nothing may be copied there, as
            // checked at the end.
            Directory.CreateDirectory(drive + @"\Users\carol\AppData\Local");

            Program.Main(new[] { installationPath });

            foreach (string user in new[] { "alice", "bob" })
            {
                foreach (string name in new[] { "acadiso.dwt", "EP.dwt" })
                {
                    Assert.Equal(Embedded(name), File.ReadAllBytes(drive + @"\Users\" + user + @"\" + templatePath + @"\" + name));
                }
            }
            Assert.Empty(Directory.GetFiles(drive + @"\Users\carol", "*", SearchOption.AllDirectories));

            // The system account's local folder is deeper than five parts, yet reaches the same users.
            File.WriteAllText(drive + @"\Users\alice\" + templatePath + @"\EP.dwt", "stale");
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", drive + @"\Windows\system32\config\systemprofile\AppData\Local");

            Program.Main(new[] { installationPath });

            Assert.Equal(Embedded("EP.dwt"), File.ReadAllBytes(drive + @"\Users\alice\" + templatePath + @"\EP.dwt"));
        }

        [Fact]
        public void PointsEveryProfileAtTheInstallationFolder()
        {
            // A product key with no Profiles below it, which the run has to pass over without
            // failing.
            Registry.CurrentUser.CreateSubKey(releasePath + @"\ACAD-0000").Close();
            string profiles = releasePath + @"\ACAD-A001:409\Profiles\";
            Profile(profiles + "lacks", @"C:\Support");
            Profile(profiles + "holds", @"C:\Support;d:\ep\");
            Profile(profiles + "none", null);

            Program.Main(new[] { installationPath });
            // The second run shows the path is appended once, not once per run.
            Program.Main(new[] { installationPath });

            // The installation path is appended after a semicolon.
            Assert.Equal(@"C:\Support;D:\EP\", General(profiles + "lacks").GetValue("ACAD"));
            // Already present with different case, so it is left unchanged.
            Assert.Equal(@"C:\Support;d:\ep\", General(profiles + "holds").GetValue("ACAD"));
            // A profile without ACAD still gets no ACAD value.
            Assert.Null(General(profiles + "none").GetValue("ACAD"));
            foreach (string profile in new[] { "lacks", "holds", "none" })
            {
                Assert.Equal(@"D:\EP\EP.DWT", General(profiles + profile).GetValue("QnewTemplate"));
            }
        }

        private static void Profile(string profilePath, string acad)
        {
            using (RegistryKey general = Registry.CurrentUser.CreateSubKey(profilePath + @"\General"))
            {
                if (acad != null)
                {
                    general.SetValue("ACAD", acad);
                }
            }
        }

        private static RegistryKey General(string profilePath)
        {
            return Registry.CurrentUser.OpenSubKey(profilePath + @"\General");
        }

        private static byte[] Embedded(string name)
        {
            using (var stream = new MemoryStream())
            {
                // Resource names carry the namespace prefix, for example
                // "AutoCADInstaller.EP.dwt".
                typeof(AutoCADInstallerClass).Assembly.GetManifestResourceStream("AutoCADInstaller." + name).CopyTo(stream);
                return stream.ToArray();
            }
        }
    }
}
