/*
 * Reads full.mkv and checks its known tags, chapters, cover and duration, then checks the exact
 * error messages for a file with no Segment and for one whose first Cluster comes before any
 * SeekHead.
 */
using Xunit;

namespace MKVLibrary.Tests
{
    public class ReadTests
    {
        [Fact]
        public void ReadsTagsChaptersCoverAndDuration()
        {
            MKVLib.MKVTags tags = MKVLib.ReadMKVTags(Samples.Copy("full.mkv"));

            Assert.Equal("Old Title", tags.name);
            Assert.Equal("Jane Roe", tags.director);
            Assert.Equal("Drama", tags.genre);
            Assert.Equal(2, tags.chapters.Length);
            Assert.Equal("Opening", tags.chapters[0].title);
            // Chapter times are unsigned milliseconds, hence the 0u and 1500u literals.
            Assert.Equal(0u, tags.chapters[0].startTime);
            Assert.Equal("Middle", tags.chapters[1].title);
            Assert.Equal(1500u, tags.chapters[1].startTime);
            Assert.Equal("cover.png", tags.coverArt.filename);
            Assert.Equal("image/png", tags.coverArt.mimeType);
            Assert.Equal(25, tags.coverArt.data.Length);
            Assert.Equal(2000, tags.duration);
        }

        /// <summary>
        /// Plain text and an empty file both lack a Segment, and both must fail with the same
        /// message.
        /// </summary>
        [Theory]
        [InlineData("This is not a Matroska file.\n")]
        [InlineData("")]
        public void FileWithoutSegmentIsRejected(string contents)
        {
            var e = Assert.Throws<MKVLibException>(() => MKVLib.ReadMKVTags(Samples.Write(contents)));
            Assert.Equal("No Segment Element in file.", e.Message);
        }

        [Fact]
        public void ClusterBeforeAnySeekHeadIsRejected()
        {
            // noseek.mkv puts a Cluster ahead of any SeekHead, which reading refuses.
            var e = Assert.Throws<MKVLibException>(() => MKVLib.ReadMKVTags(Samples.Copy("noseek.mkv")));
            Assert.Equal("No SeekHead before first cluster", e.Message);
        }
    }
}
