/*
 * Exercises TextFile and FileList against files in a temporary folder that the constructor creates
 * and Dispose deletes recursively. xUnit builds a new instance for each test, so each test gets
 * its own folder. The tests write and append text, then read it back as a joined string, as a
 * string with line breaks, as a list of lines and as the last lines only. They also check failure
 * results for a missing folder or file, splitting a path string, and filtered recursive listing.
 */
using System;
using System.Collections.Generic;
using System.IO;
using VELSATO.Files;
using Xunit;

namespace VELSATO.Tests
{
    public class TextFileTests : IDisposable
    {
        /// <summary>
        /// The "N" format gives 32 hex digits with no dashes, so concurrent runs do not share a
        /// folder name.
        /// </summary>
        readonly string dir = Path.Combine(Path.GetTempPath(), "velsato_txt_" + Guid.NewGuid().ToString("N"));

        public TextFileTests() { Directory.CreateDirectory(dir); }

        public void Dispose() { Directory.Delete(dir, true); }

        [Fact]
        public void WriteAppendAndReadBack()
        {
            string f = Path.Combine(dir, "t.txt");
            Assert.True(TextFile.WriteToFile("l1\r\nl2\r\n", f, FileMode.Create));
            // The appended text has no trailing line break, so the file ends with "l4" and holds
            // four lines.
            Assert.True(TextFile.WriteToFile("l3\r\nl4", f, FileMode.Append));

            string text = null;
            TextFile.ReadFromFile(ref text, f);
            // This overload is expected to join the lines with no separator at all.
            Assert.Equal("l1l2l3l4", text);
            TextFile.ReadFromFileByLine(ref text, f);
            // The line-by-line string overload ends every line with "\r\n", including the last
            // one, which had none in the file.
            Assert.Equal("l1\r\nl2\r\nl3\r\nl4\r\n", text);
            List<string> lines = null;
            TextFile.ReadFromFileByLine(ref lines, f);
            Assert.Equal(new[] { "l1", "l2", "l3", "l4" }, lines);
            // A count of 2 is expected to return the last two lines in file order, not reversed.
            TextFile.ReadFromFileByLineDownsideUp(ref lines, f, 2);
            Assert.Equal(new[] { "l3", "l4" }, lines);
            Assert.Equal(new[] { "l1", "l2", "l3", "l4" }, TextFile.ReadFromFile(f));
        }

        [Fact]
        public void WriteAndReadErrors()
        {
            // The folder "no" does not exist, so the write is expected to report false instead of
            // throwing.
            Assert.False(TextFile.WriteToFile("x", Path.Combine(dir, "no", "t.txt"), FileMode.Create));
            Assert.Null(TextFile.ReadFromFile(Path.Combine(dir, "none.txt")));
        }

        [Fact]
        public void SplitsPathAndFilename()
        {
            string full = @"C:\a\b.txt", path = null, name = null;
            TextFile.GetPathAndFilename(ref full, ref path, ref name);
            // The returned path keeps its trailing backslash.
            Assert.Equal(@"C:\a\", path);
            Assert.Equal("b.txt", name);
        }

        [Fact]
        public void ListsFilesRecursivelyWithFilter()
        {
            Directory.CreateDirectory(Path.Combine(dir, "s", "t"));
            File.WriteAllText(Path.Combine(dir, "a.txt"), "");
            File.WriteAllText(Path.Combine(dir, "b.log"), "");
            File.WriteAllText(Path.Combine(dir, "s", "t", "c.txt"), "");
            List<string> files = FileList.AddDirectory(dir, "*.txt");
            // Enumeration order is not fixed, so the list is sorted before comparing; b.log is
            // filtered out and c.txt two levels down is found.
            files.Sort();
            Assert.Equal(new[] { Path.Combine(dir, "a.txt"), Path.Combine(dir, "s", "t", "c.txt") }, files);
        }
    }
}
