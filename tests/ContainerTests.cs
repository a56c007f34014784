/*
 * Imports a small directory tree into ANFileCryptContainer and ANEduCardContainer, writes them to
 * files and streams under a password, and reads them back. The constructor builds src under a
 * unique temp directory, with a.txt, b.xml, sub/d.dat and a 200 × 100 red bitmap sub/c.bmp.
 * Dispose deletes that directory recursively. Names reduces a container's file list to sorted bare
 * file names, so the checks depend neither on stored paths nor on order.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Runtime.Serialization.Formatters.Binary;
using System.Text;
using FileContainer;
using Xunit;

namespace VELSATO.Tests
{
    public class ContainerTests : IDisposable
    {
        readonly string dir = Path.Combine(Path.GetTempPath(), "velsato_ctx_" + Guid.NewGuid().ToString("N"));
        readonly string src;

        public ContainerTests()
        {
            src = Path.Combine(dir, "src");
            Directory.CreateDirectory(Path.Combine(src, "sub"));
            File.WriteAllText(Path.Combine(src, "a.txt"), "hello");
            File.WriteAllText(Path.Combine(src, "b.xml"), "<Card />");
            File.WriteAllBytes(Path.Combine(src, "sub", "d.dat"), new byte[] { 1, 2, 3 });
            using (Bitmap bmp = new Bitmap(200, 100))
            {
                using (Graphics g = Graphics.FromImage(bmp)) g.Clear(Color.Red);
                bmp.Save(Path.Combine(src, "sub", "c.bmp"), ImageFormat.Bmp);
            }
        }

        public void Dispose() { Directory.Delete(dir, true); }

        string[] Names(ANFileCryptContainer c)
        {
            string[] names = c.GetFileList().ConvertAll(Path.GetFileName).ToArray();
            Array.Sort(names);
            return names;
        }

        [Fact]
        public void ImportWithEachFilter()
        {
            // Filter values 0 to 3 are tried in order. d.dat is neither text, XML nor image, so it
            // appears only with 0, and c.bmp is found in the sub directory.
            string[][] expected = { new[] { "a.txt", "b.xml", "c.bmp", "d.dat" }, new[] { "c.bmp" }, new[] { "a.txt" }, new[] { "b.xml" } };
            for (int f = 0; f < 4; f++)
            {
                ANFileCryptContainer c = new ANFileCryptContainer();
                Assert.Equal(0, c.ImportBaseDirectory(src, (ANFileCryptContainer.IncludeFilter)f));
                Assert.Equal(expected[f], Names(c));
            }
        }

        [Fact]
        public void WriteReadFileAndStreamWithPassword()
        {
            ANFileCryptContainer c = new ANFileCryptContainer();
            c.ImportBaseDirectory(src);
            string file = Path.Combine(dir, "x.ctx");
            Assert.Equal(0, c.WriteToFile(file, "secret"));

            ANFileCryptContainer r = new ANFileCryptContainer();
            Assert.Equal(0, r.ReadFromFile(file, "secret"));
            Assert.Equal(c.GetFileList(), r.GetFileList());
            Assert.Equal(c.CreatedOn, r.CreatedOn);
            // Lookup with the full source path and false finds a.txt. The default lookup finds
            // d.dat by its upper-case relative path with a forward slash, while the bare name with
            // false gives null.
            Assert.Equal("hello", Encoding.UTF8.GetString(r.GetFileData(Path.Combine(src, "a.txt"), false).Data));
            Assert.Equal(new byte[] { 1, 2, 3 }, r.GetFileData("SUB/D.DAT").Data);
            Assert.Null(r.GetFileData("d.dat", false));
            Assert.Null(r.GetFileData("none"));

            // WriteToStream creates the stream when given null. The same content written under
            // another password cannot be read with the old one.
            MemoryStream ms = null;
            Assert.Equal(0, c.WriteToStream(ref ms, "other"));
            File.WriteAllBytes(file, ms.ToArray());
            r = new ANFileCryptContainer();
            Assert.Equal(-1, r.ReadFromFile(file, "secret"));
            Assert.Equal(0, r.ReadFromFile(file, "other"));
            Assert.Equal(4, r.GetFileList().Count);
        }

        [Fact]
        public void ReadRefusesTypesTheContainerDoesNotWrite()
        {
            // A stream built by hand from a list of names and two strings is encrypted with the
            // same password routine. The test still expects it to be refused with -1.
            MemoryStream ms = new MemoryStream();
            BinaryFormatter ser = new BinaryFormatter();
            ser.Serialize(ms, new List<string> { "a.txt" });
            ser.Serialize(ms, "today");
            ser.Serialize(ms, "today");
            string file = Path.Combine(dir, "other.ctx");
            File.WriteAllBytes(file, VELSATO.Crypto.Encryption.EncryptByteArray(ms.ToArray(), "pw"));
            Assert.Equal(-1, new ANFileCryptContainer().ReadFromFile(file, "pw"));
        }

        [Fact]
        public void NewContainerOverwritesExistingFile()
        {
            string file = Path.Combine(dir, "old.ctx");
            File.WriteAllText(file, "old");
            ANFileCryptContainer c = new ANFileCryptContainer();
            c.ImportBaseDirectory(src, ANFileCryptContainer.IncludeFilter.Text);
            // An empty password on write and null on read are expected to match. The old text file
            // is replaced, not appended to.
            Assert.Equal(0, c.WriteToFile(file, ""));
            ANFileCryptContainer r = new ANFileCryptContainer();
            Assert.Equal(0, r.ReadFromFile(file, null));
            Assert.Equal(new[] { "a.txt" }, Names(r));
        }

        [Fact]
        public void EduCardKeepsSchoolIdXmlAndScaledJpeg()
        {
            ANEduCardContainer c = new ANEduCardContainer();
            c.SchoolID = "S-17";
            // The second import adds to the first, so the container holds both b.xml and c.bmp.
            c.ImportBaseDirectory(src, ANFileCryptContainer.IncludeFilter.Xml);
            c.ImportBaseDirectory(src, ANFileCryptContainer.IncludeFilter.Images);
            string file = Path.Combine(dir, "edu.ctx");
            Assert.Equal(0, c.WriteToFile(file, "pw"));

            ANEduCardContainer r = new ANEduCardContainer();
            Assert.Equal(0, r.ReadFromFile(file, "pw"));
            Assert.Equal("S-17", r.SchoolID);
            Assert.Equal("<Card />", r.GetXmlData());
            // The bitmap is stored as JPEG and scaled from 200 × 100 to 300 × 150, which keeps its
            // 2:1 shape.
            using (Image img = Image.FromStream(new MemoryStream(r.GetFileData("c.bmp").Data)))
            {
                Assert.Equal(ImageFormat.Jpeg, img.RawFormat);
                Assert.Equal(new Size(300, 150), img.Size);
            }
        }
    }
}
