/*
 * Tests AppInfoManager against throwaway installation folders in the temp directory, each with a
 * made-up cw.bin and optional hot fix or settings files. Each test makes its folder the shared
 * instance through SetInstance and reads from it right away. The tests cover reading version and
 * build from cw.bin and the fallback to UnknownVersion and 1.0. They also cover collecting hot
 * fixes from file names, expanding placeholders in CastGlobalSettings.ini, default folders, and
 * reuse of one instance per path.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using CastAppInfoManager;
using Xunit;

namespace CastAppInfoManager.Tests
{
    // All AppInfoManager tests stay in this class so that they never share the static instance or
    // environment variables with a test running in parallel.
    public class AppInfoManagerTests
    {
        // Writes cw.bin in the layout DecodeCwBinData reads: per tag, the tag, a 4-byte
        // little-endian length and the text, tag and text bytes stored plus 100.
        private static byte[] CwBin(string version, string title)
        {
            // The stream collects the entries in order: the CWVERSION entry first, then
            // CWTITLEVERSION.
            MemoryStream data = new MemoryStream();
            foreach (var (tag, text) in new[] { ("CWVERSION", version), ("CWTITLEVERSION", title) })
            {
                // The length field counts UTF-8 bytes rather than characters, so it matches the
                // bytes written after it.
                byte[] textBytes = Encoding.UTF8.GetBytes(text);
                // The byte cast wraps any sum above 255; each tag letter is ASCII, so, for
                // example, 'C' (67) is stored as 167.
                data.Write(Encoding.UTF8.GetBytes(tag).Select(b => (byte)(b + 100)).ToArray());
                // BitConverter.GetBytes(int) gives four bytes in host byte order; for the 28-byte
                // text "Release 8.3.2 ( Build 1234 )" on a little-endian host, that is 28, 0, 0,
                // 0.
                data.Write(BitConverter.GetBytes(textBytes.Length));
                data.Write(textBytes.Select(b => (byte)(b + 100)).ToArray());
            }
            return data.ToArray();
        }

        // A new installation folder with the given cw.bin content (none if null) and empty files.
        private static string NewInstallation(byte[] cwbin, params string[] files)
        {
            // A GUID in the name gives every call its own folder, so no test sees another test's
            // files.
            string dir = Path.Combine(Path.GetTempPath(), "appinfo-" + Guid.NewGuid());
            Directory.CreateDirectory(dir);
            // A null cwbin leaves cw.bin out, which is how the tests reach the unknown-version
            // path.
            if (cwbin != null)
            {
                File.WriteAllBytes(Path.Combine(dir, "cw.bin"), cwbin);
            }
            foreach (string file in files)
            {
                // Only the file names matter to these tests, so the files stay empty.
                File.WriteAllText(Path.Combine(dir, file), "");
            }
            return dir;
        }

        [Theory]
        [InlineData("Release 8.3.2 ( Build 1234 )", "8.3.2", 1234)]
        [InlineData("Release 10.2.3 ( Build 45 )", "10.2.3", 45)]
        public void ReadsProductVersionFromCwBin(string versionText, string version, int build)
        {
            // The asserts expect the dotted numbers after Release to give the version and the
            // number after Build to give the build; for example, "Release 10.2.3 ( Build 45 )"
            // gives 10.2.3 and 45.
            AppInfoManager appInfo = AppInfoManager.SetInstance(NewInstallation(CwBin(versionText, "Title")));
            Assert.Equal(build, appInfo.GetCastBuildNo());
            Assert.Equal(versionText, appInfo.GetCastVersionString());
            Assert.Equal("Title", appInfo.GetCastTitleVersionString());
            Assert.Equal(version, appInfo.GetCastVersion().ToString());
        }

        [Fact]
        public void MissingCwBinGivesUnknownVersion()
        {
            // Without cw.bin, both version strings fall back to UnknownVersion and the version
            // falls back to 1.0, with no exception.
            AppInfoManager appInfo = AppInfoManager.SetInstance(NewInstallation(null));
            Assert.Equal(AppInfoManager.UnknownVersion, appInfo.GetCastVersionString());
            Assert.Equal(AppInfoManager.UnknownVersion, appInfo.GetCastTitleVersionString());
            Assert.Equal("1.0", appInfo.GetCastVersion().ToString());
        }

        [Fact]
        public void UndecodableCwBinThrowsOnceThenGivesUnknownVersion()
        {
            // Two failing inputs: three bytes too short for the tag and length layout, and a
            // well-formed cw.bin whose version text is not in the "Release x.y.z ( Build n )" form
            // used elsewhere.
            foreach (byte[] cwbin in new[] { new byte[] { 1, 2, 3 }, CwBin("Release 8.3 beta", "Title") })
            {
                AppInfoManager appInfo = AppInfoManager.SetInstance(NewInstallation(cwbin));
                // Only the first call surfaces the decoding error; after it, the manager is
                // expected to report UnknownVersion and return the shared UnknownProductVersion
                // object itself.
                Assert.ThrowsAny<Exception>(() => appInfo.GetCastVersion());
                Assert.Equal(AppInfoManager.UnknownVersion, appInfo.GetCastVersionString());
                Assert.Same(AppInfoManager.UnknownProductVersion, appInfo.GetCastVersion());
            }
        }

        [Fact]
        public void ListsHotFixesOfTheInstalledVersion()
        {
            byte[] cwbin = CwBin("Release 8.3.2 ( Build 1234 )", "Title");
            // Both files name version 8.3.2 but different builds, 1234 and 1250, and both are
            // listed, so the build part need not match the installed build.
            AppInfoManager appInfo = AppInfoManager.SetInstance(NewInstallation(cwbin, "cw_8.3.2.1234.HF1.bin", "cw_8.3.2.1250.HF2.bin"));
            // OrderBy is used because the order of a folder listing is not fixed.
            Assert.Equal(new[] { "HF1", "HF2" }, appInfo.GetCastHotFixes().OrderBy(name => name));

            appInfo = AppInfoManager.SetInstance(NewInstallation(cwbin));
            // ReadHotFixes takes paths directly; a path in another folder still yields HF9, so
            // only the file name counts.
            appInfo.ReadHotFixes(new[] { Path.Combine("elsewhere", "cw_8.3.2.1300.HF9.bin") });
            Assert.Equal(new[] { "HF9" }, appInfo.GetCastHotFixes());
        }

        [Theory]
        [InlineData("cw_9.3.2.1234.HF1.bin")]
        [InlineData("cw_8.4.2.1234.HF1.bin")]
        [InlineData("cw_8.3.1.1234.HF1.bin")]
        [InlineData("cw_8.3.2.bin")]
        public void HotFixFileOfAnotherVersionGivesNoList(string otherFile)
        {
            AppInfoManager appInfo = AppInfoManager.SetInstance(NewInstallation(CwBin("Release 8.3.2 ( Build 1234 )", "Title")));
            // A single name with another major, minor or maintenance version, or with no hot fix
            // part, makes the whole list null rather than dropping just that file.
            appInfo.ReadHotFixes(new[] { "cw_8.3.2.1234.HF1.bin", otherFile });
            Assert.Null(appInfo.GetCastHotFixes());
        }

        [Fact]
        public void ReadsFoldersFromGlobalSettings()
        {
            // APPINFO_TEST_ROOT feeds the %NAME% expansion below; ALLUSERSPROFILE is the base the
            // extensions folder is expected under.
            Environment.SetEnvironmentVariable("APPINFO_TEST_ROOT", "/data");
            Environment.SetEnvironmentVariable("ALLUSERSPROFILE", "/all-users");
            string dir = NewInstallation(CwBin("Release 8.3.2 ( Build 1234 )", "Title"));
            // The asserts expect three things: a set %VAR% is replaced, while an unset one and a
            // lone % stay; $CAST_MAJOR_VERSION$ and $cast_minor_version$ become 8 and 3, whatever
            // the case; and an unknown $OTHER$ stays as written.
            File.WriteAllLines(Path.Combine(dir, "CastGlobalSettings.ini"), new[]
            {
                "CAST_PROGRAM_FILES_COMMON_UNVERSIONED_PATH=%APPINFO_TEST_ROOT%/common/",
                "CAST_PROGRAM_FILES_COMMON_PATH=%APPINFO_TEST_ROOT%/common/$CAST_MAJOR_VERSION$.$cast_minor_version$/",
                "CAST_ALL_USERS_PATH=/all/$OTHER$/",
                "CAST_CURRENT_USER_WORK_PATH=/work/%APPINFO_UNSET_VARIABLE%/",
                "CAST_CURRENT_USER_TEMP_PATH=/tmp/$CAST_MAJOR_VERSION$/50%",
            });
            AppInfoManager appInfo = AppInfoManager.SetInstance(dir);
            Assert.Equal("/data/common/", appInfo.GetCastProductInstallationCommonUnversionedDir());
            Assert.Equal("/data/common/8.3/", appInfo.GetCastProductInstallationCommonDir());
            Assert.Equal("/all/$OTHER$/", appInfo.GetCastProductDataAllUsersDir());
            Assert.Equal("/work/%APPINFO_UNSET_VARIABLE%/", appInfo.GetCastProductDataUserDir());
            Assert.Equal("/tmp/8/50%", appInfo.GetCastProductTempDataUserDir());
            string sep = Path.DirectorySeparatorChar.ToString();
            // The extensions folder comes from ALLUSERSPROFILE and not from the settings file, and
            // the empty last part leaves a trailing separator.
            Assert.Equal(string.Join(sep, "/all-users", "Application Data", "CAST", "CAST", "Extensions", ""), appInfo.GetExtensionsdDir());
        }

        [Fact]
        public void MissingGlobalSettingsGivesExpandedDefaults()
        {
            // With no CastGlobalSettings.ini, the user data folder is expected under APPDATA as
            // CAST/CAST/<major.minor>, here /appdata/CAST/CAST/8.3 with a trailing separator.
            Environment.SetEnvironmentVariable("APPDATA", "/appdata");
            AppInfoManager appInfo = AppInfoManager.SetInstance(NewInstallation(CwBin("Release 8.3.2 ( Build 1234 )", "Title")));
            string sep = Path.DirectorySeparatorChar.ToString();
            Assert.Equal(string.Join(sep, "/appdata", "CAST", "CAST", "8.3", ""), appInfo.GetCastProductDataUserDir());
        }

        [Fact]
        public void KeepsOneSharedInstancePerPath()
        {
            string dir = NewInstallation(null);
            AppInfoManager first = AppInfoManager.SetInstance(dir);
            // The same path gives back the existing object, and a new path creates a new object
            // that becomes current.
            Assert.Same(first, AppInfoManager.SetInstance(dir));
            Assert.Same(first, AppInfoManager.GetInstance());
            AppInfoManager other = AppInfoManager.SetInstance(NewInstallation(null));
            Assert.NotSame(first, other);
            // SetInstance also accepts an existing manager, which restores it as the shared
            // instance.
            AppInfoManager.SetInstance(first);
            Assert.Same(first, AppInfoManager.GetInstance());
            // After Reset, GetInstance falls back to the folder holding the CastAppInfoManager
            // assembly.
            AppInfoManager.Reset();
            Assert.Equal(Path.GetDirectoryName(typeof(AppInfoManager).Assembly.Location), AppInfoManager.GetInstance().GetCastProductInstallationDir());
        }
    }
}
