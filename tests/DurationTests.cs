/*
 * Checks that ffmpeg.mkv reads a 2000 ms duration alongside its tags, and that nodur.mkv, which
 * has no duration, reads as 0.
 */
using Xunit;

namespace MKVLibrary.Tests
{
    public class DurationTests
    {
        // The 4-byte float of full.mkv is checked in ReadTests.
        [Fact]
        public void EightByteDurationReadsAndMissingOneIsZero()
        {
            MKVLib.MKVTags ffmpeg = MKVLib.ReadMKVTags(Samples.Copy("ffmpeg.mkv"));
            Assert.Equal(2000, ffmpeg.duration);
            Assert.Equal("FF Artist", ffmpeg.artist);
            Assert.Equal(0, MKVLib.ReadMKVTags(Samples.Copy("nodur.mkv")).duration);
        }
    }
}
