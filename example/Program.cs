/*
 * Command-line example that, given a file path and an optional new title, writes the title first
 * and then reads the file's metadata back and prints it. Because the write comes first, the
 * printout already shows the new title, and an MKVLibException from either step is printed and
 * gives exit code 1.
 */
using System;
using MKVLibrary;

namespace MKVExample
{
    /// <summary>
    /// Prints a file's tags, duration, chapters and cover art. With a second argument, first
    /// writes it as the title.
    /// </summary>
    class Program
    {
        static int Main(string[] args)
        {
            // Without a path there is nothing to read, so usage is printed and 1 is returned.
            if (args.Length < 1)
            {
                Console.WriteLine("usage: example FILE [\"New title\"]");
                return 1;
            }
            try
            {
                if (args.Length > 1)
                {
                    MKVLib.MKVTags newTags = new MKVLib.MKVTags();
                    newTags.name = args[1];
                    // Only toggled fields are written, so this call changes the title and leaves
                    // the other tags as they were.
                    newTags.nameToggle = true;
                    MKVLib.WriteMKV(args[0], newTags);
                }

                MKVLib.MKVTags tags = MKVLib.ReadMKVTags(args[0]);
                // Reflection prints each public string field that is set; duration, chapters and
                // cover art are not strings and are printed below.
                foreach (var field in typeof(MKVLib.MKVTags).GetFields())
                {
                    if (field.FieldType == typeof(string) && field.GetValue(tags) != null)
                        Console.WriteLine("{0}: {1}", field.Name, field.GetValue(tags));
                }
                Console.WriteLine("duration: {0} ms", tags.duration);
                if (tags.chapters != null)
                {
                    foreach (MKVLib.chapData chapter in tags.chapters)
                        Console.WriteLine("chapter: {0} {1}-{2} ms", chapter.title, chapter.startTime, chapter.endTime);
                }
                if (tags.coverArt.data != null)
                    Console.WriteLine("cover: {0} {1} {2} bytes", tags.coverArt.filename, tags.coverArt.mimeType, tags.coverArt.data.Length);
                return 0;
            }
            catch (MKVLibException e)
            {
                Console.WriteLine(e.Message);
                return 1;
            }
        }
    }
}
