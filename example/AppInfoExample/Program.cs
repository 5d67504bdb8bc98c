/*
 * Takes an installation folder, makes it the shared AppInfoManager instance and prints the
 * version, build, hot fix and folder values read for it. With a second argument, it parses that
 * text as a version and prints whether the installed version is at or above it.
 */
using System;
using System.Collections.Generic;
using CastAppInfoManager;

namespace AppInfoExample
{
    // Prints what AppInfoManager reads from a product installation folder.
    // Usage: AppInfoExample <installation folder> [version to compare with, e.g. 8.3]
    public static class Program
    {
        public static int Main(string[] args)
        {
            // With no folder there is nothing to read, so it prints the usage to standard error
            // and exits with code 1.
            if (args.Length < 1)
            {
                Console.Error.WriteLine("Usage: AppInfoExample <installation folder> [version]");
                return 1;
            }

            // SetInstance returns the manager for this path and also makes it the one GetInstance
            // hands out; every read below goes through it.
            AppInfoManager appInfo = AppInfoManager.SetInstance(args[0]);
            Console.WriteLine("Version string:          " + appInfo.GetCastVersionString());
            Console.WriteLine("Title version string:    " + appInfo.GetCastTitleVersionString());
            Console.WriteLine("Version:                 " + appInfo.GetCastVersion());
            Console.WriteLine("Build number:            " + appInfo.GetCastBuildNo());
            IEnumerable<string> hotFixes = appInfo.GetCastHotFixes();
            // GetCastHotFixes can return null, as the tests assert for a folder with mixed hot fix
            // versions, so null and an empty list both print as none.
            string hotFixList = hotFixes == null ? "" : string.Join(", ", hotFixes);
            Console.WriteLine("Hot fixes:               " + (hotFixList.Length == 0 ? "none" : hotFixList));
            Console.WriteLine("Common unversioned dir:  " + appInfo.GetCastProductInstallationCommonUnversionedDir());
            Console.WriteLine("Common dir:              " + appInfo.GetCastProductInstallationCommonDir());
            Console.WriteLine("All users data dir:      " + appInfo.GetCastProductDataAllUsersDir());
            Console.WriteLine("User data dir:           " + appInfo.GetCastProductDataUserDir());
            Console.WriteLine("User temp dir:           " + appInfo.GetCastProductTempDataUserDir());
            Console.WriteLine("Extensions dir:          " + appInfo.GetExtensionsdDir());

            if (args.Length > 1)
            {
                VersionInformation wanted = VersionInformation.FromString(args[1]);
                // The comparison uses full precision, and missing parts count as zero, so a wanted
                // 8.3 matches an installed 8.3.0.
                Console.WriteLine("Higher than or equal to " + wanted + ": " + appInfo.GetCastVersion().isHigherThanOrEqual(wanted));
            }
            return 0;
        }
    }
}
