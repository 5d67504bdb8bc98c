/*
 * Reports the installed product's version, hot fixes and standard directories, loading each lazily
 * and caching it in one process-wide instance. That instance is created on demand from this
 * library's folder, or replaced for a given folder, and holds three independent caches, each
 * guarded by a "was read" flag. cw.bin supplies the version strings, build number and parsed
 * version. The names of cw_*.bin files supply the hot-fix names, and CastGlobalSettings.ini
 * supplies six directory paths. Directory templates use %ENV% and $CAST_…$ placeholders whose
 * expansion asks for the version, so reading the settings also triggers reading cw.bin.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;

namespace CastAppInfoManager
{
    // A collection of static properties, methods and classes to get info about the version
    public class AppInfoManager
    {

            private static AppInfoManager _instance;
            /// <summary>
            /// Lazily creates the shared instance from the executing assembly's directory; an
            /// instance installed by either SetInstance overload is returned as it is.
            /// </summary>
            public static AppInfoManager GetInstance()
            {
                if (_instance == null)
                {
                    _instance = new AppInfoManager();
                }
                return _instance;
            }
            /// <summary>
            /// Replaces the shared instance when none exists or when the path differs by ordinal
            /// string comparison, which drops every cached value; the same path keeps the existing
            /// instance and its caches.
            /// </summary>
            public static AppInfoManager SetInstance(string productInstallationPath)
            {
                if (_instance == null || !productInstallationPath.Equals(_instance.GetCastProductInstallationDir()))
                {
                    _instance = new AppInfoManager(productInstallationPath);
                }
                return _instance;
            }


            /// <summary>
            /// Installs the given instance as it is; passing null has the same effect as Reset.
            /// </summary>
            public static void SetInstance(AppInfoManager instance)
            {
                _instance = instance;
            }

            /// <summary>
            /// The next GetInstance then builds a fresh instance with empty caches.
            /// </summary>
            public static void Reset()
            {
                _instance = null;
            }

            /// <summary>
            /// Stored as both version strings when cw.bin is missing or cannot be decoded.
            /// </summary>
            public static string UnknownVersion = "Unknown version";

            /// <summary>
            /// Version 1.0 used in that case; its maintenance and build stay undefined (-1).
            /// </summary>
            public static VersionInformation UnknownProductVersion = new VersionInformation(1, 0);

            // The 'cw.bin' product version file was read
            private bool _cwbinWasRead;

            // The product installation directory location
            private readonly string _productInstallationDir;

            // The product version string
            private string _productVersionString;

            // The product title version string
            private string _productTitleVersionString;

            // The product build number
            private int _buildNumber = VersionInformation.UndefinedNumber;

            // The product version
            private VersionInformation _productVersion;

            // Hot fixes were read
            private bool _hotFixesWereRead;

            // Product hot fixes
            private List<string> _productHotFixes;

            // The 'global' settings file was read
            private bool _castGlobalSettingsWasRead;

            // All users data directory
            private string _productDataAllUsersDir;

            // User data directory
            private string _productDataUserDir;

            // User temporary directory
            private string _productTempDataUserDir;

            // Extensions directory
            private string _extensionsDir;

            // Common installation directory
            private string _productInstallationCommonDir;

            // Common unversioned installation directory
            private string _productInstallationCommonUnversionedDir;

            // Gets the product installation directory from the location of the executing assembly
            protected AppInfoManager()
            {
                // Assembly.Location is the full path of the loaded file, so this is the folder
                // that holds this library.
                _productInstallationDir = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
            }

            // Gets the product installation directory from the location given in parameter.
            protected AppInfoManager(string productInstallationDir)
            {
                _productInstallationDir = productInstallationDir;
            }

            // Get the product version number 
            public VersionInformation GetCastVersion()
            {
                // Triggers the one-time cw.bin read; after a failed read this returns
                // UnknownProductVersion.
                if (!_cwbinWasRead)
                {
                    ReadCwbin();
                }
                return _productVersion;
            }

            // Get the product hot fixes
            public IEnumerable<string> GetCastHotFixes()
            {
                // The result is null when any given cw_*.bin name is malformed or does not match
                // the installed version, and an empty list when no file is found.
                if (!_hotFixesWereRead)
                {
                    ReadHotFixes();
                }
                return _productHotFixes;
            }

            // Get the product version string
            public string GetCastVersionString()
            {
                if (!_cwbinWasRead)
                {
                    ReadCwbin();
                }
                return _productVersionString;
            }

            // Get the product title version string
            public string GetCastTitleVersionString()
            {
                if (!_cwbinWasRead)
                {
                    ReadCwbin();
                }
                return _productTitleVersionString;
            }


            // Get the build number
            public int GetCastBuildNo()
            {
                if (!_cwbinWasRead)
                {
                    ReadCwbin();
                }
                return _buildNumber;
            }

            // Reads the cw_xxxx.yy.zz.build.hotfixname.bin files of the installation
            // directory to collect the product hot fixes, if any
            public void ReadHotFixes()
            {
                // The wildcard guarantees the three-character "cw_" prefix that the parser skips
                // at a fixed offset.
                String[] cwFiles = Directory.GetFiles(_productInstallationDir, "cw_*.bin");
                ReadHotFixes(cwFiles);
            }

            // Reads the given cw_xxxx.yy.zz.build.hotfixname.bin files to collect
            // the product hot fixes, if any
            public void ReadHotFixes(string[] cwbinFiles)
            {
                // The list is built only once; a second call with other files changes nothing.
                if (_hotFixesWereRead)
                {
                    return;
                }

                // Ensures cw.bin has been read so the three numbers compared below exist; when it
                // could not be read they come from version 1.0, whose maintenance is -1.
                GetCastVersion();
                int majorVersion = _productVersion.GetMajor();
                int minorVersion = _productVersion.GetMinor();
                int maintenanceVersion = _productVersion.GetMaintenance();

                // The finally marks the read as done even when int.Parse throws FormatException,
                // so later calls return whatever list had been built so far.
                try
                {
                    _productHotFixes = new List<string>();
                    // Each name is cut at successive dots. For cw_10.2.3.45.hf1.bin the fields are
                    // 10, 2, 3, 45 and hf1; the first three must equal the installed version, the
                    // build must not be negative, and hf1 is added.
                    foreach (string cwFile in cwbinFiles)
                    {
                        string shortFileName = Path.GetFileName(cwFile);
                        // Any malformed or mismatched file discards the whole list and stops the
                        // scan, so the caller sees null rather than a partial list.
                        if (shortFileName == null)
                        {
                            _productHotFixes = null;
                            break;
                        }
                        int sep = shortFileName.IndexOf('.');
                        if (sep == -1)
                        {
                            _productHotFixes = null;
                            break;
                        }
                        // For cw_10.2.3.45.hf1.bin the first dot is at index 5, so Substring(3, 2)
                        // gives "10".
                        int fileMajorVersion = int.Parse(shortFileName.Substring(3, sep - 3));
                        if (majorVersion != fileMajorVersion)
                        {
                            _productHotFixes = null;
                            break;
                        }
                        // Each step drops the field just read along with its dot, so the next
                        // IndexOf finds the end of the following field.
                        shortFileName = shortFileName.Substring(sep + 1);

                        sep = shortFileName.IndexOf('.');
                        if (sep == -1)
                        {
                            _productHotFixes = null;
                            break;
                        }
                        int fileMinorVersion = int.Parse(shortFileName.Substring(0, sep));
                        if (minorVersion != fileMinorVersion)
                        {
                            _productHotFixes = null;
                            break;
                        }
                        shortFileName = shortFileName.Substring(sep + 1);

                        sep = shortFileName.IndexOf('.');
                        if (sep == -1)
                        {
                            _productHotFixes = null;
                            break;
                        }
                        int fileMaintenanceVersion = int.Parse(shortFileName.Substring(0, sep));
                        if (maintenanceVersion != fileMaintenanceVersion)
                        {
                            _productHotFixes = null;
                            break;
                        }
                        shortFileName = shortFileName.Substring(sep + 1);

                        sep = shortFileName.IndexOf('.');
                        if (sep == -1)
                        {
                            _productHotFixes = null;
                            break;
                        }
                        // The build is checked only for its sign; it is not compared with the
                        // installed build number.
                        int fileBuild = int.Parse(shortFileName.Substring(0, sep));
                        if (fileBuild < 0)
                        {
                            _productHotFixes = null;
                            break;
                        }
                        shortFileName = shortFileName.Substring(sep + 1);

                        // The hot-fix name must be followed by another dot, such as the one before
                        // the .bin extension; any text after that dot is ignored.
                        sep = shortFileName.IndexOf('.');
                        if (sep == -1)
                        {
                            _productHotFixes = null;
                            break;
                        }
                        string hotFixName = shortFileName.Substring(0, sep);
                        _productHotFixes.Add(hotFixName);
                    }
                }
                finally
                {
                    _hotFixesWereRead = true;
                }
            }
            // Reads the version information from the cw.bin file located in the product installation dir
            public void ReadCwbin()
            {
                ReadCwbin(Path.Combine(_productInstallationDir, "cw.bin"));
            }

            // Reads the version information from the given .bin file
            public void ReadCwbin(string cwFile)
            {
                // The early return makes the read one-shot, even after a failed attempt.
                if (_cwbinWasRead)
                {
                    return;
                }

                try
                {
                    // A missing file is not an error; the finally fills in the unknown values.
                    if (!File.Exists(cwFile))
                    {
                        return;
                    }
                    byte[] cwbinData = File.ReadAllBytes(cwFile);

                    // The two tagged fields are expected in this order from the start of the file;
                    // the version text lands in values[0] and the title in values[1].
                    String[] values = DecodeCwBinData(cwbinData, "CWVERSION", "CWTITLEVERSION");
                    if (values == null)
                    {
                        // Exceptions other than IOException, such as this one, the regex failure
                        // below or an int.Parse error, leave the method unwrapped, but the finally
                        // still stores the unknown values and sets the read flag.
                        throw new Exception("Failure to decode cw.bin data");
                    }

                    // The leading ".*?" takes the fewest characters, so the whole number before
                    // the first dot is the major: "Release 10.2.3 ( Build 45 )" yields 10.
                    Match matchingVersions = Regex.Match(values[0], ".*?([0-9]+)\\.([0-9]+)\\.([0-9]+) \\( Build ([0-9]+) \\)");
                    if (!matchingVersions.Success)
                    {
                        throw new Exception("Failed to extract version information from version string");
                    }

                    // Each group holds only digits, so int.Parse can fail here only on overflow.
                    int major = int.Parse(matchingVersions.Groups[1].Value);
                    int minor = int.Parse(matchingVersions.Groups[2].Value);
                    int maintenance = int.Parse(matchingVersions.Groups[3].Value);
                    _buildNumber = int.Parse(matchingVersions.Groups[4].Value);

                    // The version string is assigned only after all parsing has succeeded, so a
                    // null value in the finally means no version was obtained.
                    _productVersionString = values[0];
                    _productTitleVersionString = values[1];

                    // Build is left undefined here even though the build number was parsed; it is
                    // kept separately in _buildNumber.
                    _productVersion = new VersionInformation(major, minor, maintenance, VersionInformation.UndefinedNumber);
                }
                catch (IOException e)
                {
                    // Adds context to I/O failures; the finally runs before this exception leaves
                    // the method.
                    throw new IOException("Exception while reading cw.bin", e);
                }
                finally
                {
                    // A null version string marks every failure path, including a missing file.
                    if (_productVersionString == null)
                    {
                        _productVersionString = UnknownVersion;
                        _productTitleVersionString = UnknownVersion;
                        _productVersion = UnknownProductVersion;
                    }
                    _cwbinWasRead = true;
                }
            }

            /// <summary>
            /// Reads consecutive tagged text fields starting at offset 0. Each field is the tag's
            /// bytes, then a four-byte little-endian length, then that many text bytes. All of
            /// these bytes are shifted down by 100 in place before being read as UTF-8, with byte
            /// arithmetic wrapping, so the caller's array is altered. The tag is compared after
            /// upper-casing both sides. A buffer too short for the next part, or a tag that does
            /// not match, makes the method return null.
            /// </summary>
            private static string[] DecodeCwBinData(byte[] cwbinData, params string[] tags)
            {
                string[] result = new string[tags.Length];
                int pos = 0;
                for (int indexTag = 0; indexTag < tags.Length; indexTag++)
                {
                    string tag = tags[indexTag].ToUpperInvariant();
                    int tagByteCount = Encoding.UTF8.GetByteCount(tag);
                    // There must be room for the tag and its four length bytes; CWVERSION is 9
                    // bytes, so the first field needs at least 13 bytes.
                    if (cwbinData.Length < pos + tagByteCount + 4)
                    {
                        return null;
                    }
                    for (int i = pos; i < pos + tagByteCount; i++)
                    {
                        cwbinData[i] -= 100;
                    }
                    string foundTag = Encoding.UTF8.GetString(cwbinData, pos, tagByteCount);
                    if (!foundTag.ToUpperInvariant().Equals(tag))
                    {
                        return null;
                    }
                    int idx = pos+tagByteCount;

                    // Least significant byte first: the length bytes 05 01 00 00 give 1*256 + 5 =
                    // 261.
                    int len = (((cwbinData[idx+3])*256 + cwbinData[idx+2]) * 256 + cwbinData[idx+1]) * 256 + cwbinData[idx];    // length of the text parameter
                    idx += 4;
                    if (cwbinData.Length < idx + len)
                    {
                        return null;
                    }
                    for (int i = idx; i < idx + len; i++)
                    {
                        cwbinData[i] -= 100;
                    }
                    result[indexTag] = Encoding.UTF8.GetString(cwbinData, idx, len);
                    // The next tag starts right after this field's text.
                    pos = idx + len;
                }
                return result;
            }

            // Gets the product installation directory
            public string GetCastProductInstallationDir()
            {
                return _productInstallationDir;
            }

            // Gets the common product unversioned installation directory
            public string GetCastProductInstallationCommonUnversionedDir()
            {
                // Each directory getter triggers the one-time settings read, and that read also
                // reads cw.bin through ExpandPath.
                if (!_castGlobalSettingsWasRead)
                {
                    ReadCastGlobalSettings();
                }
                return _productInstallationCommonUnversionedDir;
            }

            // Gets the common product installation directory
            public string GetCastProductInstallationCommonDir()
            {
                if (!_castGlobalSettingsWasRead)
                {
                    ReadCastGlobalSettings();
                }
                return _productInstallationCommonDir;
            }

            // Gets the product 'all users' data directory
            public string GetCastProductDataAllUsersDir()
            {
                if (!_castGlobalSettingsWasRead)
                {
                    ReadCastGlobalSettings();
                }
                return _productDataAllUsersDir;
            }

            // Gets the product 'user' data directory
            public string GetCastProductDataUserDir()
            {
                if (!_castGlobalSettingsWasRead)
                {
                    ReadCastGlobalSettings();
                }
                return _productDataUserDir;
            }

            // Gets the product 'user' temporary data directory
            public string GetCastProductTempDataUserDir()
            {
                if (!_castGlobalSettingsWasRead)
                {
                    ReadCastGlobalSettings();
                }
                return _productTempDataUserDir;
            }

            // Gets the product extensions directory
            public string GetExtensionsdDir()
            {
                if (!_castGlobalSettingsWasRead)
                {
                    ReadCastGlobalSettings();
                }
                return _extensionsDir;
            }

            // Gets a value indicating if we are on windows vista or higher
            private static bool IsWinVistaOrHigher
            {
                get
                {
                    OperatingSystem os = Environment.OSVersion;
                    // True when the platform is Win32NT and the major OS version is 6 or higher;
                    // it selects the all-users folder layout used below.
                    return (os.Platform == PlatformID.Win32NT) && (os.Version.Major >= 6);
                }
            }

            // Reads the "global" settings file located in the Product installation directory
            public void ReadCastGlobalSettings()
            {
                ReadCastGlobalSettings(Path.Combine(_productInstallationDir, "CastGlobalSettings.ini"));
            }

            // Reads the "global" settings file given as parameter
            public void ReadCastGlobalSettings(string iniFile)
            {
                if (_castGlobalSettingsWasRead)
                {
                    return;
                }

                string sep = Path.DirectorySeparatorChar.ToString();

                // On Vista or later, the all-users default has no "Application Data" level, so
                // with version 10.2 it expands to <ALLUSERSPROFILE>\CAST\CAST\10.2\; the
                // extensions default keeps that level either way.
                string allUsersSubDir = IsWinVistaOrHigher ? sep : sep + "Application Data" + sep;
                string defaultCastInstallationCommonUnversionedDir = "%CommonProgramFiles%" + sep + "CAST" + sep + "CAST" + sep;
                string defaultCastInstallationCommonDir = "%CommonProgramFiles%" + sep + "CAST" + sep + "CAST" + sep + "$CAST_MAJOR_VERSION$.$CAST_MINOR_VERSION$" + sep;
                string defaultCastDataAllUsersDir = "%ALLUSERSPROFILE%" + allUsersSubDir + "CAST" + sep + "CAST" + sep + "$CAST_MAJOR_VERSION$.$CAST_MINOR_VERSION$" + sep;
                string defaultCastExtensionsDir = "%ALLUSERSPROFILE%" + sep + "Application Data" + sep + "CAST" + sep + "CAST" + sep + "Extensions" + sep;
                string defaultCastDataUserDir = "%APPDATA%" + sep + "CAST" + sep + "CAST" + sep + "$CAST_MAJOR_VERSION$.$CAST_MINOR_VERSION$" + sep;
                string defaultCastTempDataUserDir = "%TEMP%" + sep + "CAST" + sep + "CAST" + sep + "$CAST_MAJOR_VERSION$.$CAST_MINOR_VERSION$" + sep;

                string inifileCastInstallationCommonUnversionedDir;
                string inifileCastInstallationCommonDir;
                string inifileCastDataAllUsersDir;
                string inifileCastExtensionsDir;
                string inifileCastDataUserDir;
                string inifileCastTempDataUserDir;
                try
                {
                    // Checking first returns straight into the finally, which applies the
                    // defaults, and it also keeps Ini.Properties from creating an empty file at
                    // this path.
                    if (!File.Exists(iniFile))
                    {
                        return;
                    }
                    Ini.Properties cgs = new Ini.Properties(iniFile);
                    // Keys that are absent from the file fall back to the built-in templates, and
                    // both kinds of value go through ExpandPath.
                    inifileCastInstallationCommonUnversionedDir = ExpandPath(cgs.get("CAST_PROGRAM_FILES_COMMON_UNVERSIONED_PATH", defaultCastInstallationCommonUnversionedDir));
                    inifileCastInstallationCommonDir = ExpandPath(cgs.get("CAST_PROGRAM_FILES_COMMON_PATH", defaultCastInstallationCommonDir));
                    inifileCastDataAllUsersDir = ExpandPath(cgs.get("CAST_ALL_USERS_PATH", defaultCastDataAllUsersDir));
                    inifileCastExtensionsDir = ExpandPath(cgs.get("CAST_PLUGINS_ROOT_PATH", defaultCastExtensionsDir));
                    inifileCastDataUserDir = ExpandPath(cgs.get("CAST_CURRENT_USER_WORK_PATH", defaultCastDataUserDir));
                    inifileCastTempDataUserDir = ExpandPath(cgs.get("CAST_CURRENT_USER_TEMP_PATH", defaultCastTempDataUserDir));
                    // The six fields are assigned only after every value has been expanded. If
                    // ExpandPath throws, none of them is set, so the finally can treat a null
                    // first field as meaning nothing was assigned.
                    _productInstallationCommonUnversionedDir = inifileCastInstallationCommonUnversionedDir;
                    _productInstallationCommonDir = inifileCastInstallationCommonDir;
                    _productDataAllUsersDir = inifileCastDataAllUsersDir;
                    _extensionsDir = inifileCastExtensionsDir;
                    _productDataUserDir = inifileCastDataUserDir;
                    _productTempDataUserDir = inifileCastTempDataUserDir;
                }
                finally
                {
                    // The defaults are expanded here as well, and the read flag is set even when
                    // an exception is already leaving the method.
                    if (_productInstallationCommonUnversionedDir == null)
                    {
                        _productInstallationCommonUnversionedDir = ExpandPath(defaultCastInstallationCommonUnversionedDir);
                        _productInstallationCommonDir = ExpandPath(defaultCastInstallationCommonDir);
                        _productDataAllUsersDir = ExpandPath(defaultCastDataAllUsersDir);
                        _extensionsDir = ExpandPath(defaultCastExtensionsDir);
                        _productDataUserDir = ExpandPath(defaultCastDataUserDir);
                        _productTempDataUserDir = ExpandPath(defaultCastTempDataUserDir);
                    }
                    _castGlobalSettingsWasRead = true;
                }
            }

            /// <summary>
            /// Replaces %NAME% with that environment variable's value, and $CAST_MAJOR_VERSION$ or
            /// $CAST_MINOR_VERSION$ (in any case) with the installed version's numbers, copying all
            /// other text. An undefined %NAME% is kept as written, and an unknown $NAME$ is kept
            /// but upper-cased. An opening marker without a closing one ends the scan. Example:
            /// with TEMP set to C:\T and version 10.2,
            /// %TEMP%\CAST\$CAST_MAJOR_VERSION$.$CAST_MINOR_VERSION$\ becomes C:\T\CAST\10.2\.
            /// </summary>
            private string ExpandPath(string expandablePath)
            {
                StringBuilder expandedPathBuilder = new StringBuilder();

                int lastPosition = 0;
                int startVariableCastInd = expandablePath.IndexOf('$', lastPosition);
                int startVariableEnvInd = expandablePath.IndexOf('%', lastPosition);

                while (startVariableCastInd >= 0 || startVariableEnvInd >= 0)
                {
                    int startVariableInd;
                    bool isCastVariable;
                    // Whichever marker appears first opens the next variable, so a $ between two %
                    // signs becomes part of an environment variable name.
                    if (startVariableCastInd < 0 ||
                         (startVariableEnvInd >= 0 && startVariableEnvInd < startVariableCastInd))
                    {
                        startVariableInd = startVariableEnvInd;
                        isCastVariable = false;
                    }
                    else
                    {
                        startVariableInd = startVariableCastInd;
                        isCastVariable = true;
                    }
                    // The closing marker must be the same character as the opening one.
                    int endVariableInd = expandablePath.IndexOf(isCastVariable ? '$' : '%', startVariableInd + 1);
                    if (endVariableInd < 0)
                    {
                        break;
                    }
                    expandedPathBuilder.Append(expandablePath.Substring(lastPosition, startVariableInd - lastPosition));

                    string variable = expandablePath.Substring(startVariableInd + 1, endVariableInd - startVariableInd - 1);
                    if (isCastVariable)
                    {
                        variable = variable.ToUpperInvariant();
                        if ("CAST_MAJOR_VERSION".Equals(variable))
                        {
                            expandedPathBuilder.Append(GetCastVersion().GetMajor());
                        }
                        else if ("CAST_MINOR_VERSION".Equals(variable))
                        {
                            expandedPathBuilder.Append(GetCastVersion().GetMinor());
                        }
                        else
                        {
                            expandedPathBuilder.Append('$');
                            expandedPathBuilder.Append(variable);
                            expandedPathBuilder.Append('$');
                        }
                    }
                    else
                    {
                        String variable_value = Environment.GetEnvironmentVariable(variable);
                        if (variable_value == null)
                        {
                            expandedPathBuilder.Append('%');
                            expandedPathBuilder.Append(variable);
                            expandedPathBuilder.Append('%');
                        }
                        else
                        {
                            expandedPathBuilder.Append(variable_value);
                        }
                    }
                    // Scanning resumes after the closing marker, so one marker character is never
                    // both a closer and the next opener.
                    lastPosition = endVariableInd + 1;
                    startVariableCastInd = expandablePath.IndexOf('$', lastPosition);
                    startVariableEnvInd = expandablePath.IndexOf('%', lastPosition);
                }
                // Copies the tail after the last variable, or the whole text when no complete
                // variable was found.
                expandedPathBuilder.Append(expandablePath, lastPosition, expandablePath.Length - lastPosition);
                return expandedPathBuilder.ToString();
            }
    }
}
