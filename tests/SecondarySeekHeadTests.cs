/*
 * Writes a title, two chapters and a cover into tight.mkv and reads them back. It then writes only
 * a new title and checks that the chapters and cover written earlier are still found.
 */
using System.Linq;
using Xunit;

namespace MKVLibrary.Tests
{
    public class SecondarySeekHeadTests
    {
        [Fact]
        public void EntriesInSecondarySeekHeadReadBackAndSurviveTheNextWrite()
        {
            // tight.mkv's SeekHead has no spare room, so the new blocks are indexed by a secondary
            // SeekHead at the end of the file.
            string file = Samples.Copy("tight.mkv");
            var tags = new MKVLib.MKVTags
            {
                name = "Tight", nameToggle = true,
                chapters = new[]
                {
                    new MKVLib.chapData { title = "One", startTime = 0, endTime = 1000 },
                    new MKVLib.chapData { title = "Two", startTime = 1000, endTime = 2000 },
                },
                chaptersToggle = true,
                coverArt = new MKVLib.coverData { filename = "c.jpg", mimeType = "image/jpeg", data = new byte[] { 1, 2, 3 } },
                coverArtToggle = true,
            };
            MKVLib.WriteMKV(file, tags);
            MKVLib.MKVTags read = MKVLib.ReadMKVTags(file);
            Assert.Equal("Tight", read.name);
            // The arrays are compared element by element, so the title and both times of each
            // chapter must match.
            Assert.Equal(tags.chapters, read.chapters);
            Assert.Equal("c.jpg", read.coverArt.filename);
            // Duration is not part of the write and must stay at 2000 ms.
            Assert.Equal(2000, read.duration);

            // Only the title is toggled here, so this write must keep the entries indexed by the
            // earlier one.
            MKVLib.WriteMKV(file, new MKVLib.MKVTags { name = "Again", nameToggle = true });
            read = MKVLib.ReadMKVTags(file);
            Assert.Equal("Again", read.name);
            Assert.Equal(new[] { "One", "Two" }, read.chapters.Select(c => c.title));
            Assert.Equal(new byte[] { 1, 2, 3 }, read.coverArt.data);
        }
    }
}
