/*
 * Tests VersionInformation: parsing dotted text, printing it at full or reduced precision,
 * rejecting inconsistent parts, and comparing at a chosen Precision. At Minor or Major precision,
 * the lower parts are ignored. A build of Inc sorts above any numbered build, a missing part
 * compares as zero, and IsCompatible accepts null in some argument positions.
 */
using System;
using CastAppInfoManager;
using Xunit;

namespace CastAppInfoManager.Tests
{
    public class VersionInformationTests
    {
        private static VersionInformation V(string s)
        {
            return VersionInformation.FromString(s);
        }

        [Fact]
        public void ParsesAndPrintsVersionText()
        {
            // Lowercase inc prints as Inc, and buildString prints every part unless given a
            // precision; Precision.Minor keeps only major.minor.
            Assert.Equal("8.3.2.Inc", V("8.3.2.inc").ToString());
            Assert.Equal("8.3.2.1234", V("8.3.2.1234").buildString());
            Assert.Equal("8.3", V("8.3.2.1234").buildString(Precision.Minor));
            Assert.Equal("8.3", V("8.3").ToString());
            // Empty text gives null rather than an exception.
            Assert.Null(V(""));
        }

        [Theory]
        [InlineData(0, 3, -1, -1)]   // major is mandatory
        [InlineData(-1, 3, -1, -1)]
        [InlineData(8, -2, -1, -1)]  // only the build may be "Inc"
        [InlineData(8, -1, 2, -1)]   // no maintenance without minor
        [InlineData(8, -1, -1, 5)]   // no build without minor
        [InlineData(8, 3, -1, 5)]    // no build without maintenance
        public void RejectsInconsistentVersions(int major, int minor, int maintenance, int build)
        {
            // In these rows, -1 marks a part as absent, and each row breaks the rule noted beside
            // it.
            Assert.ThrowsAny<Exception>(() => new VersionInformation(major, minor, maintenance, build));
        }

        [Theory]
        [InlineData("8.3.2.1.5")]
        [InlineData("Inc.3")]
        [InlineData("8.x")]
        public void RejectsBadVersionText(string text)
        {
            // Five parts, Inc outside the build slot and a non-numeric part all throw.
            Assert.ThrowsAny<Exception>(() => V(text));
        }

        [Fact]
        public void OrdersAndComparesVersions()
        {
            VersionInformation v832 = V("8.3.2");
            VersionInformation v840 = V("8.4.0");
            Assert.True(v832.isLowerThan(v840));
            Assert.True(v840.isHigherThan(v832));
            Assert.False(v832.isHigherThan(V("8.3.2")));
            Assert.True(v832.isHigherThanOrEqual(V("8.3.2")));
            Assert.True(v832.isLowerThanOrEqual(V("8.3.2")));
            // At Minor precision, 8.3.2 equals both 8.3.5 and 8.3.1, so isLowerThan is false and
            // isLowerThanOrEqual is true.
            Assert.False(v832.isLowerThan(V("8.3.5"), Precision.Minor));
            Assert.True(v832.isLowerThanOrEqual(V("8.3.1"), Precision.Minor));
            // At Major precision, both versions reduce to 8, so neither is higher.
            Assert.False(v840.isHigherThan(v832, Precision.Major));
            Assert.True(v832.isHigherThanOrEqual(V("8.3.9"), Precision.Minor));
            Assert.True(v832.isEqual(V("8.3.9"), Precision.Minor));
            Assert.False(v832.isEqual(V("8.3.9")));
            Assert.True(v832.Equals(V("8.3.2")));
            Assert.Equal(v832.GetHashCode(), V("8.3.2").GetHashCode());
            // AreEquals counts two nulls as equal and null against a version as unequal.
            Assert.True(VersionInformation.AreEquals(null, null));
            Assert.False(VersionInformation.AreEquals(v832, null));
            // GetMax returns one of its own arguments, the higher one, whichever order they come
            // in.
            Assert.Same(v840, VersionInformation.GetMax(v832, v840));
            Assert.Same(v840, VersionInformation.GetMax(v840, v832));
        }

        [Fact]
        public void IncBuildSortsAboveNumberedAndUndefinedEqualsZero()
        {
            // Inc outranks build 9999 and a missing build, and matches regardless of case.
            Assert.True(V("8.3.2.9999").isLowerThan(V("8.3.2.Inc")));
            Assert.True(V("8.3.2.Inc").isHigherThan(V("8.3.2")));
            Assert.True(V("8.3.2.Inc").isEqual(V("8.3.2.inc")));
            // A missing maintenance part equals 0 for both Equals and GetHashCode, so 8.3 and
            // 8.3.0 act as the same dictionary key.
            Assert.Equal(V("8.3"), V("8.3.0"));
            Assert.Equal(V("8.3").GetHashCode(), V("8.3.0").GetHashCode());
        }

        [Fact]
        public void ChecksCompatibility()
        {
            // 8.3 and 8.3.2 agree at Minor precision, but 8.3.1 and 8.3.2 do not at Maintenance;
            // with a null precision, all four parts must match, so builds 1 and 2 fail.
            Assert.True(VersionInformation.IsCompatible(V("8.3"), V("8.3.2"), Precision.Minor));
            Assert.False(VersionInformation.IsCompatible(V("8.3.1"), V("8.3.2"), Precision.Maintenance));
            Assert.False(VersionInformation.IsCompatible(V("8.3.2.1"), V("8.3.2.2"), null));
            // A null first argument is compatible with anything, even null, but a non-null first
            // argument against a null second one is not.
            Assert.True(VersionInformation.IsCompatible(null, V("8.3"), null));
            Assert.True(VersionInformation.IsCompatible(null, null, null));
            Assert.False(VersionInformation.IsCompatible(V("8.3"), null, null));
        }
    }
}
