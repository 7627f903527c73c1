/*
 * Writes toggled fields into copies of the sample files and reads them back. Untoggled tags,
 * chapters and cover must survive, and a toggle with an empty or missing value removes the item.
 * Tags too large for their old place move to the end of the file, and the Segment's size is
 * updated to match.
 */
using System.IO;
using System.Linq;
using Xunit;

namespace MKVLibrary.Tests
{
    public class WriteTests
    {
        /// <summary>
        /// 300 bytes that count 0 to 255 and then wrap, so index 256 holds 0 and index 299 holds
        /// 43.
        /// </summary>
        private static readonly byte[] Png = Enumerable.Range(0, 300).Select(i => (byte)i).ToArray();

        [Fact]
        public void ToggledTagsAreWrittenAndOthersKept()
        {
            string file = Samples.Copy("full.mkv");
            var tags = new MKVLib.MKVTags { name = "New Title", nameToggle = true, comment = "Hello", commentToggle = true };
            Assert.True(MKVLib.WriteMKV(file, tags));

            MKVLib.MKVTags read = MKVLib.ReadMKVTags(file);
            Assert.Equal("New Title", read.name);
            Assert.Equal("Hello", read.comment);
            Assert.Equal("Jane Roe", read.director);
            Assert.Equal("Drama", read.genre);

            // An empty string with the toggle set removes genre, which then reads back as null.
            MKVLib.WriteMKV(file, new MKVLib.MKVTags { genre = "", genreToggle = true });
            read = MKVLib.ReadMKVTags(file);
            Assert.Null(read.genre);
            Assert.Equal("New Title", read.name);
        }

        [Fact]
        public void CoverArtIsSetReplacedAndRemoved()
        {
            string file = Samples.Copy("ffmpeg.mkv");
            var cover = new MKVLib.coverData { filename = "front.png", mimeType = "image/png", data = Png };
            MKVLib.WriteMKV(file, new MKVLib.MKVTags { coverArt = cover, coverArtToggle = true });
            MKVLib.coverData read = MKVLib.ReadMKVTags(file).coverArt;
            Assert.Equal("front.png", read.filename);
            Assert.Equal("image/png", read.mimeType);
            Assert.Equal(Png, read.data);

            file = Samples.Copy("full.mkv");
            MKVLib.WriteMKV(file, new MKVLib.MKVTags { coverArt = cover, coverArtToggle = true });
            Assert.Equal(Png, MKVLib.ReadMKVTags(file).coverArt.data);

            // Toggled with no cover given, the cover is removed while the chapters stay.
            MKVLib.WriteMKV(file, new MKVLib.MKVTags { coverArtToggle = true });
            MKVLib.MKVTags after = MKVLib.ReadMKVTags(file);
            Assert.Null(after.coverArt.data);
            Assert.Equal(2, after.chapters.Length);
        }

        [Fact]
        public void ChaptersAreSetAndRemoved()
        {
            string file = Samples.Copy("full.mkv");
            var chapters = new[]
            {
                new MKVLib.chapData { title = "Intro", startTime = 0, endTime = 900 },
                new MKVLib.chapData { title = "Outro", startTime = 900, endTime = 2000 },
            };
            MKVLib.WriteMKV(file, new MKVLib.MKVTags { chapters = chapters, chaptersToggle = true });
            MKVLib.chapData[] read = MKVLib.ReadMKVTags(file).chapters;
            Assert.Equal(chapters, read);

            // Toggling chapters with none given leaves the chapters null but keeps the cover.
            MKVLib.WriteMKV(file, new MKVLib.MKVTags { chaptersToggle = true });
            MKVLib.MKVTags after = MKVLib.ReadMKVTags(file);
            Assert.Null(after.chapters);
            Assert.Equal("cover.png", after.coverArt.filename);
        }

        [Fact]
        public void TagsThatOutgrowTheirSpaceMoveToTheEnd()
        {
            string file = Samples.Copy("full.mkv");
            long oldLength = new FileInfo(file).Length;
            string longText = new string('x', 5000);
            MKVLib.WriteMKV(file, new MKVLib.MKVTags { longDescription = longText, longDescriptionToggle = true });

            MKVLib.MKVTags read = MKVLib.ReadMKVTags(file);
            Assert.Equal(longText, read.longDescription);
            Assert.Equal("Old Title", read.name);
            long length = new FileInfo(file).Length;
            // The file must grow by more than the 5000 characters, since the tags no longer fit
            // where they were.
            Assert.True(length > oldLength + 5000);
            // full.mkv's Segment starts at 0x28: a 4-byte ID, then an 8-byte size field.
            byte[] bytes = File.ReadAllBytes(file);
            // Byte 0x2C is the size field's length marker, and the seven bytes from 0x2D to 0x33
            // hold the size big-endian. The data therefore starts at 0x34 (52), and a Segment that
            // runs to the end of the file gives length = 52 + size.
            long size = 0;
            for (int i = 0x2D; i < 0x34; i++)
                size = (size << 8) | bytes[i];
            Assert.Equal(length, 0x34 + size);
        }
    }
}
