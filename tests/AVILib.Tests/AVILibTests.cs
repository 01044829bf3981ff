/*
 * Tests AVILib's reading and writing of INFO tags against small AVI files built byte by byte in a
 * temporary folder. Chunk, List and Text compose RIFF chunks, and Avi wraps them under a RIFF "AVI
 * " header and writes them to disk. The tests read tags back, and also check exact byte offsets:
 * the INFO list may grow only into adjoining JUNK, a JUNK ending hdrl becomes an INFO list, and
 * movi stays where it was. Writes that cannot fit must throw and leave the file unchanged.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using AVILibrary;
using Xunit;

namespace AVILibrary.Tests
{
    // AVILib keeps its state in static fields, so all its tests stay in this one class and run
    // one after another.
    public class AVILibTests : IDisposable
    {
        /// <summary>
        /// xUnit builds a new instance for each test, so each test gets its own folder, which
        /// Dispose deletes recursively with its files.
        /// </summary>
        private readonly string folder = Directory.CreateTempSubdirectory("avilib").FullName;

        public void Dispose()
        {
            Directory.Delete(folder, true);
        }

        // A chunk: four-character id, little-endian size, data, and a pad byte when the size is odd.
        private static byte[] Chunk(string id, byte[] data)
        {
            // The size field keeps the unpadded length. For example, 5 data bytes get 1 pad byte,
            // and the stored size is still 5.
            byte[] pad = new byte[data.Length % 2];
            return Encoding.ASCII.GetBytes(id).Concat(BitConverter.GetBytes(data.Length)).Concat(data).Concat(pad).ToArray();
        }

        private static byte[] List(string id, string type, params byte[][] children)
        {
            // The list type comes first and is counted in the size. Hdrl holds 4 + (8 + 56) = 68
            // data bytes, so it is 76 bytes long.
            return Chunk(id, children.Aggregate(Encoding.ASCII.GetBytes(type), (all, child) => all.Concat(child).ToArray()));
        }

        private static byte[] Text(string id, string value)
        {
            // The NUL terminator makes "Lavf" 5 bytes, which is odd, so Chunk pads it.
            return Chunk(id, Encoding.ASCII.GetBytes(value + "\0"));
        }

        private static readonly byte[] Hdrl = List("LIST", "hdrl", Chunk("avih", new byte[56]));
        /// <summary>
        /// The 00dc chunk is 18 bytes, so the list holds 22 data bytes and is 30 bytes long.
        /// </summary>
        private static readonly byte[] Movi = List("LIST", "movi", Chunk("00dc", new byte[10]));

        private string Avi(string name, params byte[][] chunks)
        {
            string path = Path.Combine(folder, name);
            // The RIFF header is 12 bytes, so the first chunk always starts at offset 12.
            File.WriteAllBytes(path, List("RIFF", "AVI ", chunks));
            return path;
        }

        [Fact]
        public void ReadsInfoEntriesWithPadBytes()
        {
            // "Lavf\0" is 5 bytes, so a pad byte stands before INAM.
            string path = Avi("read.avi", Hdrl, List("LIST", "INFO", Text("ISFT", "Lavf"), Text("INAM", "Title")), Movi);

            AVILib.AVITags tags = AVILib.ReadAVITags(path);

            Assert.Equal("Lavf", tags.encodingTool);
            Assert.Equal("Title", tags.name);
            Assert.Null(tags.comment);
        }

        [Fact]
        public void WriteMergesAndGrowsInfoIntoFollowingJunk()
        {
            byte[] info = List("LIST", "INFO", Text("ISFT", "Lavf"));
            string path = Avi("merge.avi", Hdrl, info, Chunk("JUNK", new byte[100]), Movi);
            // The INFO list is 8 + 4 + (8 + 5 + 1) = 26 bytes and the JUNK chunk is 108. That puts
            // movi at 12 + 76 + 26 + 108 = 222, which the write must keep.
            int moviOffset = 12 + Hdrl.Length + info.Length + 108;

            Assert.True(AVILib.WriteAVI(path, new AVILib.AVITags { name = "New Title", nameToggle = true }));

            AVILib.AVITags tags = AVILib.ReadAVITags(path);
            Assert.Equal("New Title", tags.name);
            Assert.Equal("Lavf", tags.encodingTool);
            byte[] bytes = File.ReadAllBytes(path);
            // INFO follows hdrl directly, so its size field sits at 12 + 76 + 4. Its end is its
            // start plus 8 plus that size.
            int infoEnd = 12 + Hdrl.Length + 8 + BitConverter.ToInt32(bytes, 12 + Hdrl.Length + 4);
            Assert.Equal("JUNK", Encoding.ASCII.GetString(bytes, infoEnd, 4));
            // The remaining JUNK must fill exactly the gap up to movi, so nothing after it moved.
            Assert.Equal(moviOffset, infoEnd + 8 + BitConverter.ToInt32(bytes, infoEnd + 4));
            Assert.Equal("LISTmovi", Encoding.ASCII.GetString(bytes, moviOffset, 4) + Encoding.ASCII.GetString(bytes, moviOffset + 8, 4));
        }

        [Fact]
        public void WriteTurnsJunkEndingHdrlOrTopLevelJunkIntoInfoList()
        {
            byte[] hdrl = List("LIST", "hdrl", Chunk("avih", new byte[56]), Chunk("JUNK", new byte[100]));
            string path = Avi("hdrljunk.avi", hdrl, Movi);

            AVILib.WriteAVI(path, new AVILib.AVITags { name = "Hdrl Junk", nameToggle = true });

            byte[] bytes = File.ReadAllBytes(path);
            // The hdrl size is at offset 16. It drops from 176 to 68 once the 108-byte JUNK leaves
            // the list.
            Assert.Equal(hdrl.Length - 8 - 108, BitConverter.ToInt32(bytes, 16));
            // The shrunk hdrl ends at 12 + 76 = 88, which is 184 - 96. The new INFO list starts
            // there, with its type 8 bytes later.
            Assert.Equal("LISTINFO", Encoding.ASCII.GetString(bytes, hdrl.Length - 96, 4) + Encoding.ASCII.GetString(bytes, hdrl.Length - 88, 4));
            Assert.Equal("Hdrl Junk", AVILib.ReadAVITags(path).name);

            // A top-level JUNK has no parent LIST to shrink, even right after the write above.
            string topPath = Avi("topjunk.avi", Hdrl, Chunk("JUNK", new byte[200]), Movi);
            AVILib.WriteAVI(topPath, new AVILib.AVITags { name = "Top Junk", nameToggle = true });
            Assert.Equal("RIFF", Encoding.ASCII.GetString(File.ReadAllBytes(topPath), 0, 4));
            Assert.Equal("Top Junk", AVILib.ReadAVITags(topPath).name);
            // The first file's tag still reads back after the second write.
            Assert.Equal("Hdrl Junk", AVILib.ReadAVITags(path).name);
        }

        [Fact]
        public void ToggledEmptyValueRemovesTag()
        {
            string path = Avi("remove.avi", Hdrl, List("LIST", "INFO", Text("INAM", "Old"), Text("ICMT", "keep")), Movi);

            // A toggled field set to an empty string deletes that entry and leaves the other
            // entries in place.
            AVILib.WriteAVI(path, new AVILib.AVITags { name = "", nameToggle = true });

            AVILib.AVITags tags = AVILib.ReadAVITags(path);
            Assert.Null(tags.name);
            Assert.Equal("keep", tags.comment);
        }

        [Fact]
        public void RefusesFilesItCannotTag()
        {
            // The 40-character comment needs more room than any of the small JUNK chunks or the
            // one-entry INFO lists below.
            AVILib.AVITags newTags = new AVILib.AVITags { comment = new string('c', 40), commentToggle = true };
            string text = Path.Combine(folder, "text.avi");
            File.WriteAllText(text, "just some text, not a video");
            // Plain text fails the RIFF check and gets this exact message.
            Assert.Equal("Not a valid AVI file", Assert.Throws<AVILibException>(() => AVILib.WriteAVI(text, newTags)).Message);

            string bare = Avi("bare.avi", Hdrl, Movi);
            Assert.Contains("No INFO or JUNK", Assert.Throws<AVILibException>(() => AVILib.WriteAVI(bare, newTags)).Message);

            string small = Avi("small.avi", Hdrl, Chunk("JUNK", new byte[20]), Movi);
            Assert.Contains("too small", Assert.Throws<AVILibException>(() => AVILib.WriteAVI(small, newTags)).Message);

            // No room in an INFO list, a JUNK ending hdrl, or either of an INFO list and a
            // top-level JUNK: each file stays as it was, its tags included.
            string full = Avi("full.avi", Hdrl, List("LIST", "INFO", Text("INAM", "Old")), Movi);
            string tight = Avi("tight.avi", List("LIST", "hdrl", Chunk("avih", new byte[56]), Chunk("JUNK", new byte[40])), Movi);
            string both = Avi("both.avi", Hdrl, List("LIST", "INFO", Text("INAM", "Old")), Movi, Chunk("JUNK", new byte[40]));
            foreach (string path in new[] { full, tight, both })
            {
                byte[] before = File.ReadAllBytes(path);
                Assert.Throws<AVILibException>(() => AVILib.WriteAVI(path, newTags));
                // A byte-for-byte comparison shows that a failed write changed nothing in the
                // file.
                Assert.Equal(before, File.ReadAllBytes(path));
            }
        }
    }
}
