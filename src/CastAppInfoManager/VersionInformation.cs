/*
 * Holds an immutable four-part version whose parts may be undefined (-1), or incremental (-2) for
 * the build only. The constructors validate the combination of parts, FromString parses dotted
 * text, and buildString and ToString write it back. Comparison, equality and hashing all walk
 * Precision.Values from Major to Build, optionally stopping after a chosen part.
 */
using System;
using System.Text;

namespace CastAppInfoManager
{
    // A utility class which handles product version number.
    // The version number is of the form <Major>.<Minor>.<Maintenance>.<Build>
    public class VersionInformation
    {
        public static readonly int UndefinedNumber = -1;

        public static readonly int IncrementalNumber = -2;

        private static readonly char Separator = '.';

        private readonly int _major;

        private readonly int _minor;

        private readonly int _maintenance;

        private readonly int _build;

        /// <summary>
        /// Rejects a value below -1 except a build of -2, a major of 0 or -1, any defined
        /// maintenance or build after an undefined minor, and a defined build after an undefined
        /// maintenance. For example, (10, 2, -1, 5) throws, while (10, 2, 3, -2) passes.
        /// </summary>
        private static void AssertVersionConsistency(int major, int minor, int maintenance, int build)
        {
            if (major < UndefinedNumber || minor < UndefinedNumber || maintenance < UndefinedNumber || build < IncrementalNumber)
            {
                throw new VersionException("Only build number can be \"inc\"");
            }

            if (major == UndefinedNumber || major == 0)
            {
                throw new VersionException("Major is mandatory");
            }

            if (minor == UndefinedNumber)
            {
                if (maintenance != UndefinedNumber || build != UndefinedNumber)
                {
                    throw new VersionException("Minor version has no maintenance version or build version");
                }
            }

            if (maintenance == UndefinedNumber && build != UndefinedNumber)
            {
                throw new VersionException("Only build number can be \"inc\"");
            }
        }

        /// <summary>
        /// A null expected accepts any actual; otherwise a null actual fails. Parts are compared
        /// from Major down to the given precision, or all four when precision is null. With
        /// expected 10.2.3 and actual 10.2.7, precision Minor gives true and Maintenance gives
        /// false.
        /// </summary>
        public static bool IsCompatible(VersionInformation expected, VersionInformation actual, Precision precision)
        {
            if (expected == null && actual == null)
            {
                return true;
            }

            if (expected == null)
            {
                return true;
            }

            if (expected.Equals(actual))
            {
                return true;
            }

            if (actual == null)
            {
                return false;
            }

            foreach (Precision precisionItem in Precision.Values)
            {
                if (precisionItem.compare(expected, actual) != 0)
                {
                    return false;
                }
                if (precision == precisionItem)
                {
                    break;
                }
            }

            return true;
        }
        public VersionInformation(int major, int minor, int maintenance, int build)
        {
            AssertVersionConsistency(major, minor, maintenance, build);
            _major = major;
            _minor = minor;
            _maintenance = maintenance;
            _build = build;
        }

        public VersionInformation(int major, int minor, int maintenance)
        {
            AssertVersionConsistency(major, minor, maintenance, UndefinedNumber);
            _major = major;
            _minor = minor;
            _maintenance = maintenance;
            _build = UndefinedNumber;
        }

        public VersionInformation(int major, int minor)
        {
            AssertVersionConsistency(major, minor, UndefinedNumber, UndefinedNumber);
            _major = major;
            _minor = minor;
            _maintenance = UndefinedNumber;
            _build = UndefinedNumber;
        }

        public bool isHigherThan(VersionInformation version)
        {
            // Strictly higher means not lower-or-equal, which is why the helper is called with
            // orEqual set to true.
            return !isLowerThan(version, Precision.Build, true);
        }

        public bool isHigherThan(VersionInformation version, Precision precision)
        {
            return !isLowerThan(version, precision, true);
        }

        public bool isHigherThanOrEqual(VersionInformation version)
        {
            return !isLowerThan(version, Precision.Build, false);
        }

        public bool isHigherThanOrEqual(VersionInformation version, Precision precision)
        {
            return !isLowerThan(version, precision, false);
        }

        public bool isLowerThan(VersionInformation version)
        {
            return isLowerThan(version, Precision.Build, false);
        }

        public bool isLowerThan(VersionInformation version, Precision precision)
        {
            return isLowerThan(version, precision, false);
        }

        public bool isLowerThanOrEqual(VersionInformation version)
        {
            return isLowerThan(version, Precision.Build, true);
        }

        public bool isLowerThanOrEqual(VersionInformation version, Precision precision)
        {
            return isLowerThan(version, precision, true);
        }

        /// <summary>
        /// The first part that differs decides the result; if every part up to the chosen precision
        /// compares equal, orEqual is returned. Because -1 and 0 compare equal, 10.2 is neither
        /// lower nor higher than 10.2.0.
        /// </summary>
        private bool isLowerThan(VersionInformation version, Precision precision, bool orEqual)
        {
            foreach (Precision precisionItem in Precision.Values)
            {
                int compare = precisionItem.compare(this, version);
                if (compare > 0)
                {
                    return false;
                }
                if (compare < 0)
                {
                    return true;
                }
                if (precision == precisionItem)
                {
                    break;
                }
            }
            return orEqual;
        }

        /// <summary>
        /// Maps undefined to 0 so that versions which compare equal, such as 10.2 and 10.2.0, hash
        /// alike; 10.2 gives ((41*31+2)*31)*31 = 1223353.
        /// </summary>
        public override int GetHashCode()
        {
            int prime = 31;
            int hashCode = 1;
            foreach (Precision precisionItem in Precision.Values)
            {
                int value = precisionItem.GetValue(this);
                if (value == UndefinedNumber)
                {
                    value = 0;
                }
                hashCode = prime * hashCode + value;
            }
            return hashCode;
        }

        public override bool Equals(object obj)
        {
            return (obj is VersionInformation) && isEqual((VersionInformation)obj);
        }

        public static bool AreEquals(VersionInformation v1, VersionInformation v2)
        {
            // With no operator overload, == is reference equality here, so two nulls or the same
            // object count as equal without comparing parts.
            return v1 == v2 || (v1 != null && v2 != null && v1.isEqual(v2));
        }

        public bool isEqual(VersionInformation that)
        {
            return isEqual(that, null);
        }

        /// <summary>
        /// A null precision never matches a Precision instance, so all four parts are compared.
        /// </summary>
        public bool isEqual(VersionInformation that, Precision precision)
        {
            if (this == that)
            {
                return true;
            }
            if (that == null)
            {
                return false;
            }

            foreach (Precision precisionItem in Precision.Values)
            {
                if (precisionItem.compare(this, that) != 0)
                {
                    return false;
                }
                if (precision == precisionItem)
                {
                    break;
                }
            }
            return true;
        }

        public override String ToString()
        {
            return buildString(Precision.Build);
        }

        public string buildString()
        {
            return buildString(null);
        }

        /// <summary>
        /// Writes parts until the first undefined one or the chosen precision, whichever comes
        /// first, and writes -2 as Inc. So (10, 2, 3, -2) gives 10.2.3.Inc, and with Minor it gives
        /// 10.2.
        /// </summary>
        public string buildString(Precision precision)
        {
            if (precision == null)
            {
                precision = Precision.Build;
            }

            StringBuilder sb = new StringBuilder();
            bool first = true;
            foreach (Precision precisionItem in Precision.Values)
            {
                int value = precisionItem.GetValue(this);
                if (value == UndefinedNumber)
                {
                    break;
                }
                if (first)
                {
                    first = false;
                }
                else
                {
                    sb.Append(Separator);
                }
                if (value == IncrementalNumber)
                {
                    sb.Append("Inc");
                }
                else
                {
                    sb.Append(value);
                }
                if (precision == precisionItem)
                {
                    break;
                }
            }
            return sb.ToString();
        }

        /// <summary>
        /// Null or empty text gives null. Missing parts become undefined and "inc" in any case
        /// becomes -2, and then the constructor's rules apply: "10.2" gives (10, 2, -1, -1), while
        /// "inc.1" is rejected. Non-numeric parts throw from int.Parse, and more than four parts
        /// throw only after the first four have been parsed.
        /// </summary>
        public static VersionInformation FromString(String s)
        {
            if (String.IsNullOrEmpty(s))
            {
                return null;
            }
            int[] numbers = new int[4];
            String[] parts = s.Split(Separator);
            for (int idx = 0; idx < 4; idx++)
            {
                if (idx >= parts.Length)
                {
                    numbers[idx] = UndefinedNumber;
                }
                else
                {
                    String number = parts[idx];
                    if (number.ToLowerInvariant() == "inc")
                    {
                        numbers[idx] = IncrementalNumber;
                    }
                    else
                    {
                        numbers[idx] = int.Parse(number);
                    }
                }
            }
            if (parts.Length > 4)
            {
                throw new VersionException("Too many version infos in " + s);
            }

            return new VersionInformation(numbers[0], numbers[1], numbers[2], numbers[3]);
        }

        /// <summary>
        /// Ties return version1, including versions that differ only by undefined versus 0.
        /// </summary>
        public static VersionInformation GetMax(VersionInformation version1, VersionInformation version2)
        {
            if (version1.isLowerThan(version2))
            {
                return version2;
            }
            return version1;
        }

        public int GetMajor()
        {
            return _major;
        }

        public int GetMinor()
        {
            return _minor;
        }

        public int GetMaintenance()
        {
            return _maintenance;
        }

        public int GetBuild()
        {
            return _build;
        }
    }

    /// <summary>
    /// Thrown for invalid combinations of parts and for text with more than four parts.
    /// </summary>
    class VersionException : Exception
    {
        public VersionException()
        {
        }

        public VersionException(String message)
            : base(message)
        {
        }

        public VersionException(String message, Exception inner)
            : base(message, inner)
        {
        }
    }
}
