/*
 * Tests the Ini.Properties key=value reader on fresh temp files. They check reads with and without
 * a default, and a set followed by Save and then read back through a second instance. They also
 * check that reload drops keys that are only in memory, the load rules for comments, sections,
 * quotes, duplicates and spacing, and that Save leaves out empty values.
 */
using System;
using System.IO;
using Ini;
using Xunit;

namespace CastAppInfoManager.Tests
{
    public class PropertiesTests
    {
        private static string NewIniFile(params string[] lines)
        {
            string file = Path.Combine(Path.GetTempPath(), "properties-" + Guid.NewGuid() + ".ini");
            File.WriteAllLines(file, lines);
            return file;
        }

        [Fact]
        public void GetsSetsSavesAndReloads()
        {
            string file = NewIniFile("A=1");
            Properties properties = new Properties(file);
            Assert.Equal("1", properties.get("A"));
            Assert.Equal("default", properties.get("B", "default"));
            // set accepts a non-string value, so the int 2 reads back as "2".
            properties.set("B", 2);
            properties.Save();
            Assert.Equal("2", new Properties(file).get("B"));

            File.WriteAllLines(file, new[] { "A=3" });
            // reload rebuilds from the file alone, so B, saved earlier but missing from the
            // rewritten file, is gone.
            properties.reload();
            Assert.Equal("3", properties.get("A"));
            Assert.Null(properties.get("B"));
        }

        [Fact]
        public void LoadSkipsCommentsStripsQuotesAndKeepsFirstDuplicate()
        {
            // Lines starting with ;, # or ' are skipped, and so is [Section]. A lone " stays
            // because it has no closing quote, the first Dup wins, and both key and value are
            // trimmed.
            Properties properties = new Properties(NewIniFile(
                "; C1=1", "# C2=1", "' C3=1", "[Section]",
                "Double=\"quoted\"", "Single='quoted'", "Lone=\"",
                "Dup=first", "Dup=second", " Spaced = value "));
            Assert.Null(properties.get("; C1"));
            Assert.Null(properties.get("# C2"));
            Assert.Null(properties.get("' C3"));
            Assert.Equal("quoted", properties.get("Double"));
            Assert.Equal("quoted", properties.get("Single"));
            Assert.Equal("\"", properties.get("Lone"));
            Assert.Equal("first", properties.get("Dup"));
            Assert.Equal("value", properties.get("Spaced"));
        }

        [Fact]
        public void SaveDropsEmptyValues()
        {
            string file = NewIniFile("A=1");
            Properties properties = new Properties(file);
            // Only A=1 is written, so both an empty value and a whitespace-only value are left
            // out.
            properties.set("Empty", "");
            properties.set("Blank", " ");
            properties.Save();
            Assert.Equal(new[] { "A=1" }, File.ReadAllLines(file));
        }
    }
}
