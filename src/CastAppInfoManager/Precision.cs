/*
 * Selects one part of a VersionInformation and compares that part between two versions. There are
 * four shared instances, and their order in Values, from Major to Build, drives every part-by-part
 * walk in VersionInformation. Callers compare a precision by reference against these instances to
 * stop after that part.
 */
using System.Collections.Generic;

namespace CastAppInfoManager
{
        public abstract class Precision
        {
            public static readonly int UndefinedNumber = VersionInformation.UndefinedNumber;
            public static readonly int IncrementalNumber = VersionInformation.IncrementalNumber;

            public static readonly Precision Major = new MajorPrecision();
            public static readonly Precision Minor = new MinorPrecision();
            public static readonly Precision Maintenance = new MaintenancePrecision();
            public static readonly Precision Build = new BuildPrecision();

            public static IEnumerable<Precision> Values
            {
                get
                {
                    yield return Major;
                    yield return Minor;
                    yield return Maintenance;
                    yield return Build;
                }
            }

            internal abstract int GetValue(VersionInformation v);

            public int compare(VersionInformation vi1, VersionInformation vi2)
            {
                return compare(GetValue(vi1), GetValue(vi2));
            }

            /// <summary>
            /// Returns the difference of the two values, except that undefined (-1) and 0 count as
            /// equal when both sides are one of them. So 2.0 against 2 gives 0 for maintenance,
            /// while -1 against 3 gives -4.
            /// </summary>
            protected virtual int compare(int v1, int v2)
            {
                if (v1 == UndefinedNumber || v1 == 0)
                {
                    if (v2 == UndefinedNumber || v2 == 0)
                    {
                        return 0;
                    }
                }
                return v1 - v2;
            }

            private class MajorPrecision : Precision
            {
                internal override int GetValue(VersionInformation v)
                {
                    return v.GetMajor();
                }
            }

            private class MinorPrecision : Precision
            {
                internal override int GetValue(VersionInformation v)
                {
                    return v.GetMinor();
                }
            }

            private class MaintenancePrecision : Precision
            {
                internal override int GetValue(VersionInformation v)
                {
                    return v.GetMaintenance();
                }
            }

            private class BuildPrecision : Precision
            {
                internal override int GetValue(VersionInformation v)
                {
                    return v.GetBuild();
                }

                /// <summary>
                /// An incremental build (-2) ranks above every other build value, including
                /// undefined; two incremental builds fall through to the base comparison and come
                /// out equal.
                /// </summary>
                protected override int compare(int v1, int v2)
                {
                    if (v1 != IncrementalNumber && v2 == IncrementalNumber)
                    {
                        return -1;
                    }
                    if (v1 == IncrementalNumber && v2 != IncrementalNumber)
                    {
                        return 1;
                    }
                    return base.compare(v1, v2);
                }

            }

         }
}
