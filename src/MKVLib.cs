/*
 * Reads and rewrites a Matroska file's metadata: simple tags, chapters, one cover-art attachment
 * and the duration. All state is static: one reader and one writer on the same file, the absolute
 * offsets of the Segment, the SeekHead and the blocks its Seeks name, and flags for which Seeks
 * fit in the primary SeekHead, so calls must not overlap. OpenFile resets that state and sends
 * each top-level element to a routine chosen through the ID table, stopping at the first Cluster,
 * and FillTags then reads from the recorded offsets. WriteMKV merges the tags, WriteData replaces
 * each block in place or appends it and grows the Segment, and RewriteSeekHead rebuilds the
 * SeekHeads.
 */
using System;
using System.IO;
using System.Diagnostics;
using System.Linq;
using System.Text;
using System.Collections.Generic;

namespace MKVLibrary
{
    /// <summary>
    /// Every method and field of the class is static, so all callers share the same reader, writer
    /// and offsets.
    /// </summary>
    public class MKVLib
	{
		#region Data members

		/// <summary>
		/// Returned unchanged by GetVersion.
		/// </summary>
		private const int Version=1;
		/// <summary>
		/// Raw Duration value from the Info element, in TimecodeScale ticks. The Duration routine
		/// sets it and OpenFile resets it to 0. FillTags converts it to milliseconds in
		/// MKVTags.duration. Being public and static, it keeps the value of the last file opened.
		/// </summary>
		public static float duration;
        #endregion

        /// <summary>
        /// Opens the file read-only, parses it with OpenFile and returns the tags with every toggle
        /// false; nothing is written. Errors from parsing, such as a missing Segment or an
        /// unknown-size element, reach the caller after the finally block has run.
        /// </summary>
        public static MKVTags ReadMKVTags(string filename)
        {
            MKVTags retTags;

            // The streams are closed on errors too, so a failed read does not keep the file open.
            try
            {
                retTags = OpenFile(filename);
            }
            finally
            {
                // bw is only opened for writing, but it stays non-null after an earlier WriteMKV,
                // so the old writer is closed again here; closing a closed stream has no effect.
                if (br != null)
                    br.Close();
                if (bw != null)
                    bw.Close();
            }

            return retTags;
        }

        /// <summary>
        /// Tag values, each with a Toggle flag. A set toggle marks a field as chosen by the caller:
        /// MergeTags keeps it even when its value is null, and CreateSimpleTags writes only toggled
        /// fields, skipping null or empty ones, so toggling a field with a null value drops it from
        /// the rewritten Tags. FillTags leaves every toggle false.
        /// </summary>
        public struct MKVTags
        {
            /// <summary>
            /// Written as TITLE; read from either TITLE or NAME.
            /// </summary>
            public String name;
            /// <summary>
            /// Written under both ARTIST and ACTOR; read from either, with the later one in the
            /// file winning.
            /// </summary>
            public String artist;
            public String director;
            public String producer;
            public String screenWriter;
            public String studio;
            public String comment;
            public String genre;
            /// <summary>
            /// Kept as the raw string; written as both DATE_RELEASED and DATE_RELEASE.
            /// </summary>
            public String releaseDate;
            public String kind;
            /// <summary>
            /// Written as both DESCRIPTION and SUMMARY.
            /// </summary>
            public String description;
            public String longDescription;
            public String contentRating;
            public String sortName;
            public String copyright;
            public String encodingTool;
            public String encodedBy;
            public String keywords;

            /// <summary>
            /// Milliseconds, computed from the Info Duration and TimecodeScale when reading;
            /// WriteData never writes it back.
            /// </summary>
            public long duration;
            /// <summary>
            /// Null when no chapter with a title is found; WriteData only looks at it when
            /// chaptersToggle is set.
            /// </summary>
            public chapData[] chapters;
            /// <summary>
            /// All fields are null when the file has no Attachments element reachable through the
            /// SeekHead.
            /// </summary>
            public coverData coverArt;

            public bool nameToggle;
            public bool artistToggle;
            public bool directorToggle;
            public bool producerToggle;
            public bool screenwriterToggle;
            public bool studioToggle;
            public bool commentToggle;
            public bool genreToggle;
            public bool releaseDateToggle;
            public bool kindToggle;
            public bool descriptionToggle;
            public bool longDescriptionToggle;
            public bool contentRatingToggle;
            public bool sortNameToggle;
            public bool copyrightToggle;
            public bool encodingToolToggle;
            public bool encodedByToggle;
            public bool keywordsToggle;
            /// <summary>
            /// MergeTags does not handle this flag. When it is set, WriteData replaces, adds or
            /// removes the Chapters block using chapters alone; when it is clear, the block is left
            /// as it is.
            /// </summary>
            public bool chaptersToggle;
            /// <summary>
            /// Works like chaptersToggle: when set with a null coverArt.data it removes an existing
            /// Attachments block, and when set with data it replaces or adds one.
            /// </summary>
            public bool coverArtToggle;
        }

        /// <summary>
        /// One chapter with times in milliseconds. CreateChapters multiplies them by 1000000 to get
        /// the nanoseconds Matroska stores, and GetChapters divides them back with truncation.
        /// </summary>
        public struct chapData
        {
            /// <summary>
            /// Chapters with a null title are left out when writing; when reading, atoms without a
            /// ChapString are dropped.
            /// </summary>
            public string title;
            /// <summary>
            /// A uint times 1000000 is computed as a long in C#, so the largest value, about 49.7
            /// days in milliseconds, does not overflow.
            /// </summary>
            public UInt32 startTime;
            public UInt32 endTime;
        }

        /// <summary>
        /// One attached file. A null data means no picture; with coverArtToggle set, that removes
        /// the existing Attachments block. When data is set, filename and mimeType must be non-null
        /// as well, since CreateAttachments encodes both.
        /// </summary>
        public struct coverData
        {
            public string filename;
            public string mimeType;
            public byte[] data;
        }

        /// <summary>
        /// Opens the file for reading and writing and reads its current state. It then fills each
        /// untoggled string field that the file has a value for, and writes the result. tags is a
        /// copy of the caller's struct, so the merge does not show in the caller's variable.
        /// Returns true whenever no exception is thrown.
        /// </summary>
        public static bool WriteMKV(string filename, MKVTags tags)
        {
            MKVTags currentTags;

            // The streams are closed on errors too, so a failed write does not keep the file open.
            try
            {
                // Also runs the SeekHead fit check and sets every offset that WriteData and
                // RewriteSeekHead use, so it must come before them.
                currentTags = OpenFile(filename,false);

                // Merge tags.
                MergeTags(ref tags, currentTags);

                // Write those bad boys.
                WriteData(tags);
            }
            finally
            {
                if (br != null)
                    br.Close();
                if (bw != null)
                    bw.Close();
            }

            return true;
        }

        public static int GetVersion()
        {
            return Version;
        }
		#region Private Methods
		/// <summary>
		/// Used for unknown IDs, the EBML header and Void elements. The stream is right after the
		/// element's size field, so moving len bytes lands on the next sibling's ID.
		/// </summary>
		private static void SkipElement(long len)
		{
			// Skip to the next blob after a certain point.
			br.BaseStream.Seek(len,SeekOrigin.Current);
		}

		/// <summary>
		/// Walks the children of a master element whose payload of len bytes starts at the current
		/// position. Each child is looked up in Elements and handed to its routine. Every routine
		/// must leave the stream at the end of its child, by reading or skipping it, or the loop
		/// would take the middle of some data for the next ID.
		/// </summary>
		private static void ProcessSubElements(long len)
		{
			long endOffset;
            MKID id;
            MKElement element;
            ElementProcessor processor;
            stackElement currentElement;

			// Go through a list of DataElements and send them to their Processors.

            endOffset = br.BaseStream.Position + len;
            // Stops at the end of the payload, or as soon as Cluster sets readComplete, which then
            // also ends every enclosing loop up to OpenFile.
            while (br.BaseStream.Position < endOffset && !readComplete)
			{
				// Get the ID.
                id = GetID();
                
                currentElement = new stackElement(id.ID, id.len, id.offset, false);
                // The child's own entry is last on backTrace while its routine runs; Segment and
                // SeekHead read their start offset from it.
                backTrace.AddLast(currentElement);
                if (Elements.TryGetValue(id.ID, out element))
                {
                    // The EPIndex value is the index into ProcessorFunctions, so both lists must
                    // stay in the same order.
                    processor = ProcessorFunctions[(int)element.processor];
                }
                else
                {
                    processor = ProcessorFunctions[(int)EPIndex.SkipElement];
                }

                // Process it.
                processor(id.len);
                // Popped after the routine returns, so backTrace holds the path from the top level
                // to the element being processed.
                backTrace.RemoveLast();
            }
        }

        /// <summary>
        /// Parses the file up to the first Cluster and returns its tags; with readOnly false it
        /// also opens the writer used by WriteData. The secondary SeekHead is read after the main
        /// loop. A primary SeekHead is then built, without writing, to check that it fits the old
        /// one's space plus the Voids after it. That build also sets the Written flags, which
        /// WriteData resets before its own build.
        /// </summary>
        private static MKVTags OpenFile(string filename, bool readOnly = true)
        {
            MKVTags retTags;
            MKID id;
            MKElement element;
            ElementProcessor processor;
            stackElement currentElement;

            // Reset everything.
            duration = 0;
            // All offsets are static and keep the last file's values, so they go back to -1, which
            // every method reads as element not present.
            segmentOffset = segmentDataOffset = seekHeadOffset = secondarySeekHeadOffset = chaptersOffset = clustersOffset = segmentInfoOffset = tracksOffset = attachmentsOffset = tagsOffset = cuesOffset = -1;
            // The flags are also reset, because CreatePrimarySeekHead and WriteData set them from
            // scratch.
            clustersWritten = chaptersWritten = tagsWritten = NoSecondarySeekNeeded = cuesWritten = attachmentsWritten = tracksWritten = segmentInfoWritten = false;

            // 1000000 ns per tick is the Matroska value used when the file has no TimecodeScale.
            timecodeScale = 1000000; // Default.
            readComplete = false;
            // A new list for each file, so an exception in an earlier parse leaves no stale
            // entries.
            backTrace = new LinkedList<stackElement>();
            // Get the file.
            // Unbuffered, so the reader always sees what the writer has put on disk.
            br = new BinaryReader(new FileStream(filename, FileMode.Open, FileAccess.Read, FileShare.ReadWrite, 1));
            // Both handles allow ReadWrite sharing, so this second open of the same file succeeds
            // while br is open.
            if (!readOnly)
                bw = new BinaryWriter(File.Open(filename, FileMode.Open, FileAccess.Write, FileShare.ReadWrite));

            // Read once, since parsing never grows the file.
            long fileLength = br.BaseStream.Length;
            // Loop through the file, getting Elements and sending them to its processor.
            while (br.BaseStream.Position < fileLength && !readComplete)
            {
                // Get the ID.
                id = GetID();

                // Same push, dispatch and pop as in ProcessSubElements; here the bound is the file
                // length instead of a parent's payload.
                currentElement = new stackElement(id.ID, id.len, id.offset, false);
                backTrace.AddLast(currentElement);
                if (Elements.TryGetValue(id.ID, out element))
                {
                    processor = ProcessorFunctions[(int)element.processor];
                }
                else
                {
                    processor = ProcessorFunctions[(int)EPIndex.SkipElement];
                }

                // Process it.
                processor(id.len);
                backTrace.RemoveLast();
            }
            
            // Seek positions count from the Segment's data, so no offset can be used without it.
            if (segmentOffset == -1)
                RaiseCustomException("No Segment Element in file.");

            // The secondary SeekHead lies past the first Cluster, so its Seeks are processed here.
            if (secondarySeekHeadOffset != -1)
            {
                // Cluster left readComplete set; without clearing it, ProcessSubElements would
                // return at once.
                readComplete = false;
                br.BaseStream.Seek(secondarySeekHeadOffset, SeekOrigin.Begin);
                // GetID reads the SeekHead's ID and size and leaves the stream at its first child.
                // This bypasses the SeekHead routine, so seekHeadOffset keeps the primary. The
                // Seek entries here overwrite any offsets the primary gave for the same element
                // types.
                ProcessSubElements(GetID().len);
            }

            // SeekHead time. We are going to create the primary SeekHead now.  It will be stored and written during WriteData.
            byte[] primary;
            // Size of the existing SeekHead plus every Void directly after it: the room a rebuilt
            // primary may fill. Example: a 120-byte SeekHead followed by a 4000-byte Void gives
            // 4120.
            long primaryLen = GetCollapsedBlockSize(seekHeadOffset);

            // With writing false, no Void is written and the old secondary offset is kept; only
            // whether the result is null matters here.
            primary = CreatePrimarySeekHead(secondarySeekHeadOffset, primaryLen, false);

            if (primary == null)
            {
                RaiseCustomException("SeekHead not large enough for Seek to secondary SeekHead");
            }

            // FillTags seeks the reader to the recorded offsets, so it runs only once all offsets
            // are final.
            retTags = FillTags();

            return retTags;
        }

        /// <summary>
        /// Each of the 18 string fields of tag1 takes the value from tag2, unless tag1's toggle is
        /// set or tag2's value is null; the toggle is set whenever a value is copied. Example: the
        /// caller toggles name "A" only, and the file has name "B" and genre "Drama". The result
        /// keeps name "A" and takes genre "Drama" with its toggle set, so both are written.
        /// Chapters and cover art are not merged here.
        /// </summary>
        private static void MergeTags(ref MKVTags tag1, MKVTags tag2)
        {
            if (!tag1.nameToggle)
            {
                if (tag2.name != null)
                {
                    tag1.name = tag2.name;
                    tag1.nameToggle = true;
                }
            }
            if (!tag1.artistToggle)
            {
                if (tag2.artist != null)
                {
                    tag1.artist = tag2.artist;
                    tag1.artistToggle = true;
                }
            }
            if (!tag1.directorToggle)
            {
                if (tag2.director != null)
                {
                    tag1.director = tag2.director;
                    tag1.directorToggle = true;
                }
            }
            if (!tag1.producerToggle)
            {
                if (tag2.producer != null)
                {
                    tag1.producer = tag2.producer;
                    tag1.producerToggle = true;
                }
            }
            if (!tag1.screenwriterToggle)
            {
                if (tag2.screenWriter != null)
                {
                    tag1.screenWriter = tag2.screenWriter;
                    tag1.screenwriterToggle = true;
                }
            }
            if (!tag1.studioToggle)
            {
                if (tag2.studio != null)
                {
                    tag1.studio = tag2.studio;
                    tag1.studioToggle = true;
                }
            }
            if (!tag1.commentToggle)
            {
                if (tag2.comment != null)
                {
                    tag1.comment = tag2.comment;
                    tag1.commentToggle = true;
                }
            }
            if (!tag1.genreToggle)
            {
                if (tag2.genre != null)
                {
                    tag1.genre = tag2.genre;
                    tag1.genreToggle = true;
                }
            }
            if (!tag1.releaseDateToggle)
            {
                if (tag2.releaseDate != null)
                {
                    tag1.releaseDate = tag2.releaseDate;
                    tag1.releaseDateToggle = true;
                }
            }
            if (!tag1.kindToggle)
            {
                if (tag2.kind != null)
                {
                    tag1.kind = tag2.kind;
                    tag1.kindToggle = true;
                }
            }
            if (!tag1.descriptionToggle)
            {
                if (tag2.description != null)
                {
                    tag1.description = tag2.description;
                    tag1.descriptionToggle = true;
                }
            }
            if (!tag1.longDescriptionToggle)
            {
                if (tag2.longDescription != null)
                {
                    tag1.longDescription = tag2.longDescription;
                    tag1.longDescriptionToggle = true;
                }
            }
            if (!tag1.contentRatingToggle)
            {
                if (tag2.contentRating != null)
                {
                    tag1.contentRating = tag2.contentRating;
                    tag1.contentRatingToggle = true;
                }
            }
            if (!tag1.sortNameToggle)
            {
                if (tag2.sortName != null)
                {
                    tag1.sortName = tag2.sortName;
                    tag1.sortNameToggle = true;
                }
            }
            if (!tag1.copyrightToggle)
            {
                if (tag2.copyright != null)
                {
                    tag1.copyright = tag2.copyright;
                    tag1.copyrightToggle = true;
                }
            }
            if (!tag1.encodingToolToggle)
            {
                if (tag2.encodingTool != null)
                {
                    tag1.encodingTool = tag2.encodingTool;
                    tag1.encodingToolToggle = true;
                }
            }
            if (!tag1.encodedByToggle)
            {
                if (tag2.encodedBy != null)
                {
                    tag1.encodedBy = tag2.encodedBy;
                    tag1.encodedByToggle = true;
                }
            }
            if (!tag1.keywordsToggle)
            {
                if (tag2.keywords != null)
                {
                    tag1.keywords = tag2.keywords;
                    tag1.keywordsToggle = true;
                }
            }
        }

        #region Process Tree Switchboard

        // This struct stores all the possible IDs of elements as well as a function to call, as well as a 'friendly' name.
		private struct MKElement
		{
			/// <summary>
			/// Key in the form GetID produces: uppercase hex of the ID bytes.
			/// </summary>
			public string ID;
			public string FriendlyName;
            /// <summary>
            /// Index into ProcessorFunctions of the routine run for this ID.
            /// </summary>
            public EPIndex processor;

            public MKElement(string i, string fn, EPIndex ep)
			{
				ID = i;
				FriendlyName = fn;
				processor = ep;
			}
		}

		// This struct is basically the definition of an Element.
		private struct MKID
		{
			public string ID;
			/// <summary>
			/// Absolute file position of the first ID byte.
			/// </summary>
			public long offset;
			/// <summary>
			/// Payload size in bytes, not counting the ID or the size field; the whole element
			/// spans IDLen + dsLen + len bytes from offset.
			/// </summary>
			public long len;
			/// <summary>
			/// Number of bytes in the ID.
			/// </summary>
			public int IDLen;
            /// <summary>
            /// Number of bytes in the size field, from 1 to 8.
            /// </summary>
            public int dsLen;
            public MKID(string i, long o, long l, int idl, int d)
			{
				ID = i;
				offset = o;
				len = l;
				IDLen = idl;
                dsLen = d;
            }
		}

		// On the way down the Tree structure, when an element is found, certain data is put on a stack to be popped off later.
        private struct stackElement
        {
            /// <summary>
            /// offset is read by Segment and SeekHead to learn where their element starts; CRC is
            /// always created false.
            /// </summary>
            public string ID;
            public long len;
            public long offset;
            public bool CRC;
            public stackElement(string i,long l, long o, bool b)
            {
                ID = i;
                len = l;
                offset = o;
                CRC = b;
            }
        }

        /// <summary>
        /// CreatePrimarySeekHead uses this to remember, after each Seek, the SeekHead length at
        /// that point (len) and the element that Seek names (elemID), so that it can cut back to an
        /// earlier length that fits.
        /// </summary>
        private struct elemWrittenStackElement
        {
            public int len;
            public long elemID;
            public elemWrittenStackElement(int i, long l)
            {
                len = i;
                elemID = l;
            }
        }

		/// <summary>
		/// Only the IDs listed here get a routine. Any other element, including Tracks, Tags,
		/// Chapters and Attachments, is skipped, so those are found only through the SeekHead's
		/// Seek entries.
		/// </summary>
		private static Dictionary<String, MKElement>Elements = new Dictionary<string, MKElement>
		{
			{"1A45DFA3", new MKElement("1A45DFA3","EBML",EPIndex.SkipElement)},
			{"EC", new MKElement("EC","Void",EPIndex.SkipElement)},
			{"1549A966", new MKElement("1549A966","Info",EPIndex.Info)},
			{"4489", new MKElement("4489","Duration", EPIndex.Duration)},
			{"2AD7B1", new MKElement("2AD7B1","TimecodeScale",EPIndex.TimecodeScale)},
			{"18538067", new MKElement("18538067","Segment",EPIndex.Segment)},
			{"4DBB", new MKElement("4DBB","Seek",EPIndex.Seek)},
			{"114D9B74", new MKElement("114D9B74","SeekHead",EPIndex.SeekHead)},
			{"53AB", new MKElement("53AB","SeekID",EPIndex.SeekID)},
			{"53AC", new MKElement("53AC","SeekPosition",EPIndex.SeekPosition)},
			{"1F43B675", new MKElement("1F43B675","Cluster",EPIndex.Cluster)}
		};

        // For quick switch statement.
        private enum EPIndex
        {
            /// <summary>
            /// Each value is the position of its routine in ProcessorFunctions.
            /// </summary>
            ProcessSubElements = 0,
            SkipElement = 1,
            Segment = 2,
            SeekHead = 3,
            Seek = 4,
            SeekID = 5,
            SeekPosition = 6,
            Cluster = 7,
            Info = 8,
            TimecodeScale = 9,
            Duration = 10,
            Max
        }

		/// <summary>
		/// len is the payload size; when a routine is called, the stream is just past the element's
		/// size field.
		/// </summary>
		private delegate void ElementProcessor (long len);
		/// <summary>
		/// The order must match EPIndex, since routines are picked by casting an EPIndex to an
		/// array index.
		/// </summary>
		private static ElementProcessor[] ProcessorFunctions = 
		{
			new ElementProcessor(ProcessSubElements),
			new ElementProcessor(SkipElement),
			new ElementProcessor(Segment),
			new ElementProcessor(SeekHead),
			new ElementProcessor(Seek),
			new ElementProcessor(SeekID),
			new ElementProcessor(SeekPosition),
            new ElementProcessor(Cluster),
            new ElementProcessor(Info),
            new ElementProcessor(TimecodeScale),
            new ElementProcessor(Duration)
		};

		// Note for some of these, I don't actually require any aditional processing, I could just get it from the tree node.
		// However it may be worth it later to actually parse the data, so I would only have to come in here to add the 
		// processing data.

		#endregion

		private static long lastSeekID;		// This is stored by leaf elements for the parent element.
		private static long segmentOffset = -1;	// Stores a pointer to the start of the Segment element.
		private static long segmentDataOffset = -1;	// Stores a pointer to the build of the Segment element (first child Element ID).
		private static long seekHeadOffset = -1;		// Stores a pointer to the start of this file's SeekHead element.
        /// <summary>
        /// Absolute offset of a SeekHead named by a Seek, or -1 when there is none.
        /// CreatePrimarySeekHead clears it when writing, and RewriteSeekHead then sets it again
        /// through ReplaceBlock.
        /// </summary>
        private static long secondarySeekHeadOffset = -1;
        /// <summary>
        /// These are the absolute start offsets, at each element's ID, of the blocks named by Seek
        /// entries. Each is a SeekPosition plus segmentDataOffset, or -1 when no Seek names the
        /// element.
        /// </summary>
        private static long chaptersOffset = -1;
        private static long clustersOffset = -1;
        private static long segmentInfoOffset = -1;
        private static long tracksOffset = -1;
        private static long attachmentsOffset = -1;
        private static long tagsOffset = -1;
        private static long cuesOffset = -1;
        /// <summary>
        /// Nanoseconds per Duration tick, from the Info element.
        /// </summary>
        private static long timecodeScale;

        /// <summary>
        /// True when the last CreatePrimarySeekHead fitted every Seek without needing a Seek to a
        /// secondary SeekHead; RewriteSeekHead then writes no secondary.
        /// </summary>
        private static bool NoSecondarySeekNeeded;
        /// <summary>
        /// Set means the element's Seek went into the primary SeekHead or the element is absent.
        /// Clear means CreateSecondarySeekHead must list it.
        /// </summary>
        private static bool tagsWritten, chaptersWritten, clustersWritten, segmentInfoWritten, tracksWritten, attachmentsWritten, cuesWritten;

		/// <summary>
		/// Set by Cluster to end parsing; the parse loops test it before each element.
		/// </summary>
		private static bool readComplete = false;
        private static LinkedList<stackElement> backTrace = new LinkedList<stackElement>();
        /// <summary>
        /// Shared by every reading helper; PutDataSize also uses it to read the size byte the
        /// writer is about to overwrite.
        /// </summary>
        private static BinaryReader br;
        /// <summary>
        /// Opened only by OpenFile with readOnly false; every writing helper needs it open.
        /// </summary>
        private static BinaryWriter bw;
        /// <summary>
        /// Tag names, values, file names and chapter titles are all read and written as UTF-8.
        /// </summary>
        private static UTF8Encoding encoding = new UTF8Encoding();
		#endregion
		#region Helper Functions

		/// <summary>
		/// Reads the SeekID payload as a big-endian number; for example, the bytes 15 49 A9 66 give
		/// 0x1549A966, which SeekPosition then matches. It must come before SeekPosition inside a
		/// Seek.
		/// </summary>
		private static void SeekID (long len)
		{
			lastSeekID = ReadNumber(len);
		}

		/// <summary>
		/// Seek positions count from the start of the Segment's data, so the absolute offset adds
		/// segmentDataOffset. Example: position 4096 with segmentDataOffset 52 gives 4148. The
		/// target is chosen by the SeekID read just before; unknown IDs are ignored.
		/// </summary>
		private static void SeekPosition (long len)
		{
            if (segmentDataOffset == -1)
                RaiseCustomException("Seek found before Segment Element");
			long pos = ReadNumber(len) + segmentDataOffset;
			// lastSeekID is 0 when the Seek had no SeekID, and 0 matches no case.
			switch (lastSeekID)
			{
				case 0x1043A770:
                    chaptersOffset = pos;
					break;
				case 0x1549A966:
                    segmentInfoOffset = pos;
					break;
				case 0x1654AE6B:
                    tracksOffset = pos;
					break;
				case 0x1941A469:
                    attachmentsOffset = pos;
					break;
				case 0x1254C367:
                    tagsOffset = pos;
					break;
				case 0x114D9B74:
					// A secondary SeekHead, read by OpenFile after the main loop.
                    secondarySeekHeadOffset = pos;
					break;
				case 0x1C53BB6B:
                    cuesOffset = pos;
					break;
				case 0x1F43B675:
                    clustersOffset = pos;
					break;
			}
		}

		/// <summary>
		/// The first Cluster ends the metadata this code reads, and the primary SeekHead must come
		/// before it. The Cluster payload is not read; setting readComplete stops every loop before
		/// the stream is used again.
		/// </summary>
		private static void Cluster (long len)
		{
            if (seekHeadOffset == -1)
                RaiseCustomException("No SeekHead before first cluster");

            // Don't need to continue.
            readComplete = true;
		}

		/// <summary>
		/// Info is only stepped into, to reach TimecodeScale and Duration.
		/// </summary>
		private static void Info (long len)
		{
			ProcessSubElements(len);
		}
		private static void TimecodeScale (long len)
		{
			timecodeScale = ReadNumber(len);
		}
		/// <summary>
		/// Reads len bytes: 4 as a float, 8 as a double. They are big-endian, so they are reversed
		/// for BitConverter, which reads host order and is little-endian on usual .NET hosts.
		/// </summary>
		private static void Duration (long len)
		{
            byte[] bytes = br.ReadBytes((int)len);
            Array.Reverse(bytes);

            // A double is narrowed to float, so the stored value keeps about 7 significant digits.
            duration = len == 8 ? (float)BitConverter.ToDouble(bytes, 0) : BitConverter.ToSingle(bytes, 0);
        }

		/// <summary>
		/// Only the first Segment is recorded. segmentDataOffset is the position right after the
		/// Segment's size field and is the base of all Seek positions. segmentOffset is the
		/// position of the Segment's ID, taken from its own backTrace entry; IncreaseSegmentSize
		/// rewrites the size from there.
		/// </summary>
		private static void Segment (long len)
		{
            if (segmentDataOffset == -1)
            {
                segmentDataOffset = br.BaseStream.Position;
                segmentOffset = backTrace.Last.Value.offset;
            }
            ProcessSubElements(len);
		}

		/// <summary>
		/// Only the first SeekHead met counts as the primary; later ones are still walked, and
		/// their Seeks overwrite offsets.
		/// </summary>
		private static void SeekHead (long len)
		{
            if (seekHeadOffset == -1)
                seekHeadOffset = backTrace.Last.Value.offset;

            ProcessSubElements(len);
		}

		/// <summary>
		/// Each Seek starts with no ID, so a SeekPosition cannot reuse the previous Seek's ID.
		/// </summary>
		private static void Seek (long len)
		{
			// Reset the lastSeekID.
			lastSeekID = 0;
			ProcessSubElements(len);
		}

        /// <summary>
        /// Always throws; callers rely on that to stop at the check.
        /// </summary>
        private static void RaiseCustomException (String message)
        {
            throw new MKVLibException(message);
        }

        /// <summary>
        /// Writes Tags, then cover art, then chapters, adds up the bytes appended at the end of the
        /// file and adds that total to the Segment's size. It then rebuilds the SeekHead from the
        /// new offsets. The Written flags are cleared first, so the rebuild starts from nothing.
        /// </summary>
        private static void WriteData(MKVTags tags)
        {
            // First, set the written bools.
            tagsWritten = chaptersWritten = clustersWritten = segmentInfoWritten = tracksWritten = attachmentsWritten = cuesWritten = NoSecondarySeekNeeded = false;

            // Call them in order of current position to sort of prevent overwriting data later on.

            long adjust = 0;
            // The Tags block is rebuilt on every write, from the toggled fields only, even when
            // none are set.
            byte[] data = CreateTags(tags);
            // With tagsOffset -1, the block is appended and tagsOffset gets its new position. The
            // return value is the number of bytes added at the end of the file, or 0 when the
            // block fits in place.
            adjust += ReplaceBlock(ref tagsOffset, data);

            // Three cases: data given and a block exists (replace), no data and a block exists
            // (blank it), data given and no block exists (append).
            if (tags.coverArtToggle)
            {
                if (attachmentsOffset != -1)
                {
                    if (tags.coverArt.data != null)
                    {
                        data = CreateAttachments(tags.coverArt);
                        adjust += ReplaceBlock(ref attachmentsOffset, data);
                    }
                    else
                    {
                        // Get the size of the block.
                        br.BaseStream.Seek(attachmentsOffset + 4, SeekOrigin.Begin);
                        // The +4 above skips the 4-byte Attachments ID, so the reader is at the
                        // size field. The total span is the ID, the size field and the payload.
                        // Example: a 1000-byte payload with a 2-byte size field gives 1006 bytes
                        // turned into Void.
                        int fieldLen;
                        long dataSize = GetDataSize(out fieldLen);
                        dataSize += 4 + fieldLen;
                        // Clear the space with Void.
                        CreateVoid(attachmentsOffset, dataSize);
                        // -1 keeps the removed block out of the rebuilt SeekHead.
                        attachmentsOffset = -1;
                    }
                }
                else
                {
                    if (tags.coverArt.data != null)
                    {
                        data = CreateAttachments(tags.coverArt);
                        adjust += ReplaceBlock(ref attachmentsOffset, data);
                    }
                }
            }
            // The same three cases apply to chapters, with null or empty chapters meaning removal.
            if (tags.chaptersToggle)
            {
                if (chaptersOffset != -1)
                {
                    if (tags.chapters == null || tags.chapters.Length == 0)
                    {
                        // Get the size of the block.
                        br.BaseStream.Seek(chaptersOffset + 4, SeekOrigin.Begin);
                        // Chapters also has a 4-byte ID, hence the +4 above.
                        int fieldLen;
                        long dataSize = GetDataSize(out fieldLen);
                        dataSize += 4 + fieldLen;
                        // Clear the space with Void.
                        CreateVoid(chaptersOffset, dataSize);
                        chaptersOffset = -1;
                    }
                    else
                    {
                        data = CreateChapters(tags.chapters);
                        adjust += ReplaceBlock(ref chaptersOffset, data);
                    }
                }
                else
                {
                    if (tags.chapters != null && tags.chapters.Length != 0)
                    {
                        data = CreateChapters(tags.chapters);
                        adjust += ReplaceBlock(ref chaptersOffset, data);
                    }
                }
            }

             // Void replacements use space already inside the Segment, so only appended bytes are
             // counted here.
             IncreaseSegmentSize(adjust);

            // Runs last, because the Seeks it writes use the offsets ReplaceBlock just updated.
            RewriteSeekHead();
        }

        /// <summary>
        /// Rebuilds the primary SeekHead inside its old space plus the Voids after it. When not
        /// every Seek fits there, it appends a secondary SeekHead at the end of the file. The
        /// primary's Seek to that secondary names the file length at build time, so nothing may be
        /// appended between CreatePrimarySeekHead and the ReplaceBlock call below.
        /// </summary>
        private static void RewriteSeekHead()
        {
            byte[] data;

            long seekAdjust = 0;

            if (seekHeadOffset != -1)
            {
                while (ExpandBlock(seekHeadOffset)) ;
                // After the expand loop, the SeekHead and the Voids after it form one Void, and
                // its size is the room available.
                long primaryLen = GetCollapsedBlockSize(seekHeadOffset);

                // Write the primary SeekHead.
                byte[] primary = CreatePrimarySeekHead(secondarySeekHeadOffset, primaryLen, true);

                if (primary == null)
                {
                }
                else
                {
                    bw.BaseStream.Seek(seekHeadOffset, SeekOrigin.Begin);
                    // The size is forced to 2 bytes to fill the two placeholder bytes at positions
                    // 4 and 5. CreateDataSizeField returns the low byte first, hence the swap.
                    // Example: 100 bytes give a payload of 94 and the field 0x405E, so primary[4]
                    // = 0x40 and primary[5] = 0x5E.
                    data = CreateDataSizeField(primary.Length - 6, 2);
                    primary[4] = data[1];
                    primary[5] = data[0];
                    bw.Write(primary);
                    // primaryLen now holds the room left after the new SeekHead, which becomes a
                    // Void starting where the writer stopped.
                    primaryLen -= primary.Length;
                    if (primaryLen > 0)
                        CreateVoid(bw.BaseStream.Position, primaryLen,true);
                    if (NoSecondarySeekNeeded == false)
                    {
                        // With an adjust of 0, no offset is moved.
                        byte[] secondary = CreateSecondarySeekHead(seekAdjust);

                        // Size needs to be 6 bytes long so that the primary SeekHead can be created independent of the secondary offset.
                        long sLen = secondary.Length - 6;
                        // The same forced 2-byte size and byte swap as for the primary.
                        data = CreateDataSizeField(sLen, 2);
                        secondary[4] = data[1];
                        secondary[5] = data[0];
                        // secondarySeekHeadOffset is -1 here, so ReplaceBlock appends at the end
                        // of the file, which is the position the primary's Seek already names; it
                        // returns the appended length.
                        sLen = ReplaceBlock(ref secondarySeekHeadOffset, secondary);
                        if (segmentOffset != -1)
                        {
                            IncreaseSegmentSize(sLen);
                        }
                    }
                }
            }
            else
            {
                RaiseCustomException("No SeekHead Element");
            }
            // Flushes so everything written reaches the file before the streams are closed.
            bw.Flush();
        }

        /// <summary>
        /// Decides, after each Seek is added, whether building can go on. If data is exactly
        /// maxSize, building stops and the Seek is kept. If data leaves only 1 or 2 bytes or
        /// overshoots, it is cut back to len (before this Seek), the Seek is marked unwritten and
        /// building stops. Otherwise len moves to the new length, the Seek counts as written and
        /// building continues. Any gap is thus 0 or at least 3 bytes, enough room for the Void that
        /// fills it. Example: with maxSize 60, 58 bytes cuts and 57 continues.
        /// </summary>
        private static bool CheckSeekLength(ref bool written, ref List<byte> data, long maxSize, ref int len)
        {
            if (data.Count == maxSize)
            {
                written = true;
                return true;
            }
            else if (data.Count > maxSize-3)
            {
                data.RemoveRange(len, data.Count - len);
                written = false;
                return true;
            }
            else
            {
                len = data.Count;
                written = true;
                return false;
            }
        }
        /// <summary>
        /// Builds a primary SeekHead that fills maxSize exactly or leaves at least 3 bytes. The
        /// first pass holds the SeekHead ID, two placeholder size bytes and a Seek to a secondary
        /// SeekHead at the end of the file. It then adds Seeks for Tags, Attachments, Chapters,
        /// Info, Tracks, Cues and Cluster, each checked by CheckSeekLength. If all of them fit, a
        /// second pass without the secondary Seek is tried. If a pass stops early, saved lengths
        /// are popped until one fits, the Seeks after it are marked unwritten and the data is cut
        /// there.
        /// </summary>
        private static byte[] CreatePrimarySeekHead(long secondaryOffset, long maxSize, bool writing)
        {
            List<byte> data = new List<byte>();
            int seekInitLen, curpos;
            elemWrittenStackElement savedLength = new elemWrittenStackElement(0, 0);

            if (maxSize == 0)
            {
                NoSecondarySeekNeeded = true;
                maxSize = long.MaxValue;
            }

            NoSecondarySeekNeeded = false;
            Stack<elemWrittenStackElement> stack = new Stack<elemWrittenStackElement>();

            while (true)
            {
                data.Add(0x11);
                data.Add(0x4D);
                data.Add(0x9B);
                data.Add(0x74);
                data.Add(0);
                data.Add(0);

                if (NoSecondarySeekNeeded == false)
                {
                    seekInitLen = 0;
                    // Only when writing: the old secondary SeekHead becomes a Void and is
                    // forgotten, so a fresh one can be appended later.
                    if (secondarySeekHeadOffset != -1 && writing)
                    {
                        CreateVoid(secondarySeekHeadOffset, GetCollapsedBlockSize(secondaryOffset));
                        secondarySeekHeadOffset = -1;
                    }
                    // The end of the file, where RewriteSeekHead appends the new secondary.
                    secondaryOffset = br.BaseStream.Length;
                    CreateSeek(ref data, 0x114D9B74, secondaryOffset);
                    // The 6 header bytes plus the 21-byte Seek give 27.
                    curpos = data.Count - seekInitLen;
                    // On this pass the bound is raised by the bytes that come before the first
                    // element Seek; it is lowered again before the cut-back below.
                    maxSize += curpos;
                }
                else
                {
                    secondaryOffset = -1;
                    curpos = 0;
                }

                // Compare our data's length with the required length.
                if (data.Count == maxSize)
                    return data.ToArray();
                else if (data.Count > maxSize - 3)
                {
                    // Reached when the data overshoots the current bound or leaves only 1 or 2
                    // bytes of it.
                    return null;
                }

                // Absent elements count as written, so neither the cut-back nor the secondary
                // SeekHead lists them.
                if (tagsOffset == -1)
                {
                    tagsWritten = true;
                }
                if (attachmentsOffset == -1)
                {
                    attachmentsWritten = true;
                }
                if (chaptersOffset == -1)
                {
                    chaptersWritten = true;
                }
                if (segmentInfoOffset == -1)
                {
                    segmentInfoWritten = true;
                }
                if (tracksOffset == -1)
                {
                    tracksWritten = true;
                }
                if (cuesOffset == -1)
                {
                    cuesWritten = true;
                }
                if (clustersOffset == -1)
                {
                    clustersWritten = true;
                }
                // The first saved length comes before any element Seek and has elemID 0, which
                // matches no case when popped.
                seekInitLen = data.Count;
                stack.Push(new elemWrittenStackElement(seekInitLen, 0));

                // Create seek for tags.
                if (tagsOffset != -1)
                    CreateSeek(ref data, 0x1254C367, tagsOffset);
                if (CheckSeekLength(ref tagsWritten, ref data, maxSize, ref seekInitLen))
                {
                    break;
                }
                stack.Push(new elemWrittenStackElement(seekInitLen, 0x1254C367));

                if (attachmentsOffset != -1)
                    CreateSeek(ref data, 0x1941A469, attachmentsOffset);
                if (CheckSeekLength(ref attachmentsWritten, ref data, maxSize, ref seekInitLen))
                {
                    break;
                }
                stack.Push(new elemWrittenStackElement(seekInitLen, 0x1941A469));

                if (chaptersOffset != -1)
                    CreateSeek(ref data, 0x1043A770, chaptersOffset);
                if (CheckSeekLength(ref chaptersWritten, ref data, maxSize, ref seekInitLen))
                {
                    break;
                }
                stack.Push(new elemWrittenStackElement(seekInitLen, 0x1043A770));

                if (segmentInfoOffset != -1)
                    CreateSeek(ref data, 0x1549A966, segmentInfoOffset);
                if (CheckSeekLength(ref segmentInfoWritten, ref data, maxSize, ref seekInitLen))
                {
                    break;
                }
                stack.Push(new elemWrittenStackElement(seekInitLen, 0x1549A966));

                if (tracksOffset != -1)
                    CreateSeek(ref data, 0x1654AE6B, tracksOffset);
                if (CheckSeekLength(ref tracksWritten, ref data, maxSize, ref seekInitLen))
                {
                    break;
                }
                stack.Push(new elemWrittenStackElement(seekInitLen, 0x1654AE6B));

                if (cuesOffset != -1)
                    CreateSeek(ref data, 0x1C53BB6B, cuesOffset);
                if (CheckSeekLength(ref cuesWritten, ref data, maxSize, ref seekInitLen))
                {
                    break;
                }
                stack.Push(new elemWrittenStackElement(seekInitLen, 0x1C53BB6B));

                if (clustersOffset != -1)
                    CreateSeek(ref data, 0x1F43B675, clustersOffset);
                if (CheckSeekLength(ref clustersWritten, ref data, maxSize, ref seekInitLen))
                {
                    break;
                }
                // The second pass fitted every Seek without the secondary Seek, so no secondary
                // SeekHead is needed.
                if (NoSecondarySeekNeeded)
                    return data.ToArray();
                else
                {
                    // Every Seek fitted on the first pass, so the secondary Seek is dropped and
                    // the build is retried with the bound as given.
                    maxSize -= curpos;
                    NoSecondarySeekNeeded = true;
                    data = new List<byte>();
                }
            }

            maxSize -= curpos;
            // Pops back to the last saved length that fills the bound exactly or leaves more than
            // 3 bytes, marking each Seek passed over as unwritten.
            while (stack.Count > 0)
            {
                savedLength = stack.Pop();
                if (savedLength.len == maxSize || savedLength.len < maxSize-3)
                {
                    break;
                }
                switch (savedLength.elemID)
                {
                    case 0x1043A770:
                        chaptersWritten = false;
                        break;
                    case 0x1549A966:
                        segmentInfoWritten = false;
                        break;
                    case 0x1654AE6B:
                        tracksWritten = false;
                        break;
                    case 0x1941A469:
                        attachmentsWritten = false;
                        break;
                    case 0x1C53BB6B:
                        cuesWritten = false;
                        break;
                    case 0x1254C367:
                        tagsWritten = false;
                        break;
                }
            }

            if (data.Count == 0)
                RaiseCustomException("Couldn't fit data into Primary SeekHead");

            // Cuts the data to the length found; the Seeks after it go to the secondary SeekHead.
            data.RemoveRange(savedLength.len, data.Count - savedLength.len);
            
            return data.ToArray();
        }

        /// <summary>
        /// Builds the secondary SeekHead from the SeekHead ID, two size bytes that RewriteSeekHead
        /// fills in, and a Seek for each present element whose flag says it did not fit in the
        /// primary. A positive adjust is first subtracted from each such offset, which changes the
        /// stored offset as well. When no element qualifies, only the 6-byte header is returned.
        /// </summary>
        private static byte[] CreateSecondarySeekHead(long adjust)
        {
            List<byte> data = new List<byte>();
            data.Add(0x11);
            data.Add(0x4D);
            data.Add(0x9B);
            data.Add(0x74);
            data.Add(0);
            data.Add(0);
            if (tagsOffset != -1 && tagsWritten == false)
            {
                if (adjust > 0)
                    tagsOffset -= adjust;
                CreateSeek(ref data, 0x1254C367, tagsOffset);
            }
            if (segmentInfoOffset != -1 && segmentInfoWritten == false)
            {
                if (adjust > 0)
                    segmentInfoOffset -= adjust;
                CreateSeek(ref data, 0x1549A966, segmentInfoOffset);
            }
            if (tracksOffset != -1 && tracksWritten == false)
            {
                if (adjust > 0)
                    tracksOffset -= adjust;
                CreateSeek(ref data, 0x1654AE6B, tracksOffset);
            }
            if (cuesOffset != -1 && cuesWritten == false)
            {
                if (adjust > 0)
                    cuesOffset -= adjust;
                CreateSeek(ref data, 0x1C53BB6B, cuesOffset);
            }
            if (attachmentsOffset != -1 && attachmentsWritten == false)
            {
                if (adjust > 0)
                    attachmentsOffset -= adjust;
                CreateSeek(ref data, 0x1941A469, attachmentsOffset);
            }
            if (clustersOffset != -1 && clustersWritten == false)
            {
                if (adjust > 0)
                    clustersOffset -= adjust;
                CreateSeek(ref data, 0x1F43B675, clustersOffset);
            }
            if (chaptersOffset != -1 && chaptersWritten == false)
            {
                if (adjust > 0)
                    chaptersOffset -= adjust;
                CreateSeek(ref data, 0x1043A770, chaptersOffset);
            }
            return data.ToArray();
        }

        /// <summary>
        /// Appends one 21-byte Seek. It starts with ID 4DBB and the one-byte size 0x92 (18). Next
        /// come SeekID 53AB with size 0x84 and the 4-byte element ID, and SeekPosition 53AC with
        /// size 0x88 and the 8-byte position. The fixed widths give every Seek the same length,
        /// which the SeekHead fitting counts on.
        /// </summary>
        private static void CreateSeek(ref List<byte> data, int ID, long position)
        {
            data.Add(0x4D);
            data.Add(0xBB);
            data.Add(0x92);
            data.Add(0x53);
            data.Add(0xAB);
            data.Add(0x84);
            AddIntToList(ref data,ID);
            data.Add(0x53);
            data.Add(0xAC);
            data.Add(0x88);
            // Stored relative to the Segment's data; for example, an offset of 10052 with
            // segmentDataOffset 52 is stored as 10000.
            AddLongToList(ref data, position - segmentDataOffset);
        }

		#endregion

        #region Attachment Functions
        /// <summary>
        /// Reads the first attached file of the Attachments element. The loop first runs to the end
        /// of Attachments. On an AttachedFile it narrows the end to that element and steps into it
        /// instead of skipping it. Its FileName, FileMimeType and FileData children are read, and
        /// the loop ends after it.
        /// </summary>
        private static coverData GetCoverArt()
		{
            MKID id;
			long Len;
            coverData cd = new coverData();
            int fieldLen;
            if (attachmentsOffset == -1) // Nothing there.
            {
                // Returns a default coverData with all fields null.
                return cd;
            }

            // Read Cover data.  Assumed at start of record.  Default position anyway.
            br.BaseStream.Seek(attachmentsOffset + 4,SeekOrigin.Begin);
            // The +4 above skips the 4-byte Attachments ID to reach its size field.
            Len=GetDataSize(out fieldLen);
			Len += br.BaseStream.Position;
			while (br.BaseStream.Position < Len)
			{
                id = GetID();
				switch (id.ID)
				{
					case "61A7":	// AttachedFile
                        Len = br.BaseStream.Position + id.len;
						break;
					case "466E":	// File Name
						cd.filename = ReadString(id.len);
						break;
					case "4660":	// File Mime Type
						cd.mimeType = ReadString(id.len);
						break;
					case "465C":	// Image Data
						// CheckedLength rejects a size larger than what is left of the file before
						// any buffer is allocated.
						cd.data = br.ReadBytes(CheckedLength(id.len));
						break;
					default:
                        br.BaseStream.Seek(id.len, SeekOrigin.Current);
						break;
				}
			}
            return cd;
		}

        /// <summary>
        /// Builds a complete Attachments element holding one AttachedFile with FileName,
        /// FileMimeType and FileData. Sizes are worked out from the inside. The AttachedFile
        /// payload is three 2-byte child IDs plus their size fields and contents, and Attachments
        /// adds the 2-byte AttachedFile ID and its size field. Example: a 5-byte name, "image/jpeg"
        /// and 1000 bytes of data give 1025, then 1029, and an array of 1035 bytes.
        /// </summary>
        private static byte[] CreateAttachments(coverData cd)
        {
            byte[] fileNameBytes = encoding.GetBytes(cd.filename);
            byte[] fLen = CreateDataSizeField(fileNameBytes.Length);
            byte[] mLen = CreateDataSizeField(cd.mimeType.Length);
            byte[] dLen = CreateDataSizeField(cd.data.Length);

            // Lengths are done backwards.

            int totalLen = 6 + fileNameBytes.Length + cd.mimeType.Length + cd.data.Length +
                fLen.Length + mLen.Length + dLen.Length;
            byte[] pLen = CreateDataSizeField(totalLen);
            totalLen += 2 + pLen.Length;
            byte[] attachLen = CreateDataSizeField(totalLen);

            byte[] attachment = new byte[totalLen + 4 + attachLen.Length];
            attachment[0] = 0x19;
            attachment[1] = 0x41;
            attachment[2] = 0xA4;
            attachment[3] = 0x69;
            int offset = 4;
            // Size fields come back low byte first from CreateDataSizeField, so each is copied
            // from its last byte to write it big-endian.
            for (int i = attachLen.Length - 1; i >= 0; i--)
            {
                attachment[offset++] = attachLen[i];
            }
            attachment[offset++] = 0x61;
            attachment[offset++] = 0xA7;
            for (int i = pLen.Length - 1; i >= 0; i--)
            {
                attachment[offset++] = pLen[i];
            }

            attachment[offset++] = 0x46;
            attachment[offset++] = 0x6E;
            for (int i = fLen.Length - 1; i >= 0; i--)
            {
                attachment[offset++] = fLen[i];
            }
            for (int i = 0; i < fileNameBytes.Length; i++)
            {
                attachment[offset++] = fileNameBytes[i];
            }
            attachment[offset++] = 0x46;
            attachment[offset++] = 0x60;
            for (int i = mLen.Length - 1; i >= 0; i--)
            {
                attachment[offset++] = mLen[i];
            }
            byte[] bytes = encoding.GetBytes(cd.mimeType);
            for (int i = 0; i < bytes.Length; i++)
            {
                attachment[offset++] = bytes[i];
            }
            attachment[offset++] = 0x46;
            attachment[offset++] = 0x5C;
            for (int i = dLen.Length - 1; i >= 0; i--)
            {
                attachment[offset++] = dLen[i];
            }
            for (int i = 0; i < cd.data.Length; i++)
            {
                attachment[offset++] = cd.data[i];
            }
            return attachment;
        }

        /// <summary>
        /// Builds a Chapters element with one EditionEntry holding a ChapterAtom for each chapter
        /// with a non-null title. Each atom has a ChapterTimeStart, a ChapterTimeEnd and a
        /// ChapterDisplay with the ChapString. A first loop adds up the sizes and a second writes
        /// the bytes. Both loops must work out each atom the same way, or the array length and the
        /// bytes written disagree.
        /// </summary>
        private static byte[] CreateChapters(chapData[] chapters)
        {
            byte[] temp, eLen,cdLen,stLen,enLen,cnLen,name,edLen;
            int length,len;

            int chTotalLen=0;
            for (int i = 0; i < chapters.Length; i++)
            {
                if (chapters[i].title != null)
                {
                    // A uint times an int is a long in C#, so the nanosecond value cannot overflow
                    // 32 bits.
                    long st = chapters[i].startTime * 1000000;
                    long en = chapters[i].endTime * 1000000;

                    name = encoding.GetBytes(chapters[i].title);
                    cnLen = CreateDataSizeField(name.Length);
                    // The ChapterDisplay payload is ChapString's one-byte ID, its size field and
                    // the title bytes.
                    cdLen = CreateDataSizeField(name.Length + cnLen.Length+1);
                    // The time is stored in GetDataSizeLength(st) bytes, which uses 7 bits a byte
                    // and so always leaves enough room. Example: 5000 ms is 5,000,000,000 ns,
                    // which needs 5 bytes, and stLen is the single byte 0x85.
                    stLen = CreateDataSizeField(GetDataSizeLength(st));
                    enLen = CreateDataSizeField(GetDataSizeLength(en));

                    // The 4 counts the one-byte IDs of ChapterTimeStart, ChapterTimeEnd,
                    // ChapterDisplay and ChapString.
                    length = 4 + cnLen.Length + cdLen.Length + stLen.Length + GetDataSizeLength(st) + enLen.Length +
                        GetDataSizeLength(en) + name.Length;
                    edLen = CreateDataSizeField(length);
                    // Each atom adds its one-byte ID, its size field and its payload.
                    chTotalLen += 1 + length + edLen.Length;
                }
            }
            eLen = CreateDataSizeField(chTotalLen);
            // The Chapters payload is the 2-byte EditionEntry ID, its size field and all atoms;
            // the array adds 4 more bytes for the Chapters ID.
            len = chTotalLen + eLen.Length + 2;
            byte[] chaptersLen = CreateDataSizeField(len);
            byte[] chaptersData = new byte[chTotalLen + eLen.Length + chaptersLen.Length + 6 ];
            chaptersData[0] = 0x10;
            chaptersData[1] = 0x43;
            chaptersData[2] = 0xA7;
            chaptersData[3] = 0x70;
            int offset = 4;
            for (int i = chaptersLen.Length - 1; i >= 0; i--)
            {
                chaptersData[offset++] = chaptersLen[i];
            }
            chaptersData[offset++] = 0x45;
            chaptersData[offset++] = 0xB9;
            for (int i = eLen.Length - 1; i >= 0; i--)
            {
                chaptersData[offset++] = eLen[i];
            }
            for (int i = 0; i < chapters.Length; i++)
            {
                if (chapters[i].title != null)
                {
                    long st = chapters[i].startTime * 1000000;
                    long en = chapters[i].endTime * 1000000;

                    name = encoding.GetBytes(chapters[i].title);
                    cnLen = CreateDataSizeField(name.Length);
                    cdLen = CreateDataSizeField(name.Length + cnLen.Length+ 1);
                    stLen = CreateDataSizeField(GetDataSizeLength(st));
                    enLen = CreateDataSizeField(GetDataSizeLength(en));

                    length = 4 + cnLen.Length + cdLen.Length + stLen.Length + GetDataSizeLength(st) + enLen.Length +
                        GetDataSizeLength(en) + name.Length;
                    edLen = CreateDataSizeField(length);
                    chaptersData[offset++] = 0xB6;
                    for (int j = edLen.Length - 1; j >= 0; j--)
                    {
                        chaptersData[offset++] = edLen[j];
                    }
                    chaptersData[offset++] = 0x91;
                    for (int j = stLen.Length - 1; j >= 0; j--)
                    {
                        chaptersData[offset++] = stLen[j];
                    }
                    // BitConverter gives the bytes low first on usual .NET hosts, so copying the
                    // lowest len bytes backwards writes the value big-endian.
                    temp = BitConverter.GetBytes(st);
                    len = GetDataSizeLength(st);
                    for (int j = len - 1; j >= 0; j--)
                    {
                        chaptersData[offset++] = temp[j];
                    }
                    chaptersData[offset++] = 0x92;
                    for (int j = enLen.Length - 1; j >= 0; j--)
                    {
                        chaptersData[offset++] = enLen[j];
                    }
                    temp = BitConverter.GetBytes(en);
                    len = GetDataSizeLength(en);
                    for (int j = len - 1; j >= 0; j--)
                    {
                        chaptersData[offset++] = temp[j];
                    }
                    chaptersData[offset++] = 0x80;
                    for (int j = cdLen.Length - 1; j >= 0; j--)
                    {
                        chaptersData[offset++] = cdLen[j];
                    }
                    chaptersData[offset++] = 0x85;
                    for (int j = cnLen.Length - 1; j >= 0; j--)
                    {
                        chaptersData[offset++] = cnLen[j];
                    }
                    for (int j = 0; j < name.Length; j++)
                    {
                        chaptersData[offset++] = name[j];
                    }
                }
            }
            return chaptersData;
        }

        /// <summary>
        /// Reads chapters from the first EditionEntry into a flat list. The loop steps into
        /// EditionEntry, ChapterAtom and ChapterDisplay instead of skipping them, so their children
        /// come in order. Each ChapterAtom ID closes the chapter collected so far and starts a new
        /// one. Returns null when no chapter has a title.
        /// </summary>
        private static chapData[] GetChapters()
        {
            List<chapData> lcd = new List<chapData>();
            if (chaptersOffset == -1) // Nothing there.
            {
                return null;
            }
            chapData temp = new chapData();
            // "" marks a chapter with no ChapString yet; such chapters are not added.
            temp.title = "";
            // Read chapter data.  Assumed at start of record.  Default position anyway.
            br.BaseStream.Seek(chaptersOffset + 4, SeekOrigin.Begin);
            int fieldLen;
            long Len= GetDataSize(out fieldLen);
            Len += br.BaseStream.Position;
            while (br.BaseStream.Position < Len)
            {
                MKID id = GetID();
                switch (id.ID)
                {
                    case "45B9":	// EditionEntry
                        // Narrows the end to this edition, so later editions are not read.
                        Len = br.BaseStream.Position + id.len;
                        break;
                    case "B6":	// ChapterAtom
                        if (temp.title != "")
                        {
                            lcd.Add(temp);
                        }
                        temp = new chapData();
                        temp.title = "";
                        break;
                    case "91":	// ChapterTimeStart
                        // Example: 5,000,000,000 ns becomes 5000 ms; the division truncates, so
                        // 1,999,999 ns becomes 1 ms.
                        temp.startTime = (uint)(ReadNumber(id.len) / 1000000);
                        break;
                    case "92":	// ChapterTimeEnd
                        temp.endTime = (uint)(ReadNumber(id.len) / 1000000);
                        break;
                    case "80":	// ChapterDisplay
                        // Do Nothing
                        break;
                    // With several ChapterDisplays in one atom, the last title read is kept.
                    case "85":	// ChapString
				        temp.title = ReadString(id.len);
                        break;
                    default:
                        br.BaseStream.Seek(id.len, SeekOrigin.Current);
                        break;
                }
            }
            // The last chapter has no following ChapterAtom to close it.
            if (temp.title != "")
            {
                lcd.Add(temp);
            }
            if (lcd.Count != 0)
                return lcd.ToArray();
            else
                return null;
        }
        #endregion

        #region Tag Functions
        /// <summary>
        /// Collects one SimpleTag for each toggled, non-empty field. artist, releaseDate and
        /// description are each written under two names, and DecodeTag maps both names back to the
        /// one field.
        /// </summary>
        private static byte[] CreateSimpleTags(MKVTags tags)
        {
            List<byte> bytearray = new List<byte>();
            
            if (tags.nameToggle)
                CreateNameValue(ref bytearray, "TITLE", tags.name);
            if (tags.artistToggle)
                CreateNameValue(ref bytearray, "ARTIST", tags.artist);
            if (tags.artistToggle)
                CreateNameValue(ref bytearray, "ACTOR", tags.artist);
            if (tags.directorToggle)
                CreateNameValue(ref bytearray, "DIRECTOR", tags.director);
            if (tags.producerToggle)
                CreateNameValue(ref bytearray, "PRODUCER", tags.producer);
            if (tags.screenwriterToggle)
                CreateNameValue(ref bytearray, "SCREENPLAY_BY", tags.screenWriter);
            if (tags.studioToggle)
                CreateNameValue(ref bytearray, "PRODUCTION_STUDIO", tags.studio);
            if (tags.commentToggle)
                CreateNameValue(ref bytearray, "COMMENT", tags.comment);
            if (tags.genreToggle)
                CreateNameValue(ref bytearray, "GENRE", tags.genre);
            if (tags.releaseDateToggle)
                CreateNameValue(ref bytearray, "DATE_RELEASED", tags.releaseDate);
            if (tags.releaseDateToggle)
                CreateNameValue(ref bytearray, "DATE_RELEASE", tags.releaseDate);
            if (tags.kindToggle)
                CreateNameValue(ref bytearray, "CONTENT_TYPE", tags.kind);
            if (tags.descriptionToggle)
                CreateNameValue(ref bytearray, "DESCRIPTION", tags.description);
            if (tags.descriptionToggle)
                CreateNameValue(ref bytearray, "SUMMARY", tags.description);
            if (tags.longDescriptionToggle)
                CreateNameValue(ref bytearray, "SYNOPSIS", tags.longDescription);
            if (tags.contentRatingToggle)
                CreateNameValue(ref bytearray, "LAW_RATING", tags.contentRating);
            if (tags.sortNameToggle)
                CreateNameValue(ref bytearray, "SORT_WITH", tags.sortName);
            if (tags.copyrightToggle)
                CreateNameValue(ref bytearray, "COPYRIGHT", tags.copyright);
            if (tags.encodingToolToggle)
                CreateNameValue(ref bytearray, "ENCODER", tags.encodingTool);
            if (tags.encodedByToggle)
                CreateNameValue(ref bytearray, "ENCODED_BY", tags.encodedBy);
            if (tags.keywordsToggle)
                CreateNameValue(ref bytearray, "KEYWORDS", tags.keywords);
            
            return bytearray.ToArray();
        }

        /// <summary>
        /// Appends a SimpleTag (ID 67C8) holding a TagName (45A3) and a TagString (4487); null or
        /// empty values add nothing. The name length uses name.Length, which matches the UTF-8 byte
        /// count for the ASCII names CreateSimpleTags passes. Example: GENRE with the value Drama
        /// gives 8 + 8 = 16 payload bytes, the size byte 0x90 and 19 bytes in all.
        /// </summary>
        private static void CreateNameValue(ref List<byte> byteArray, String name, String value)
        {
            if (value == null || value=="")
                return;
            byteArray.Add(0x67);
            byteArray.Add(0xC8);

            // Get the string values.
            byte[] n = encoding.GetBytes(value);
            // Output variables.
            byte[] nLen = CreateDataSizeField(name.Length);
            byte[] vLen = CreateDataSizeField(n.Length);
            // Each child counts its 2-byte ID, its size field and its content.
            long tLen = name.Length + nLen.Length + 2;
            tLen += n.Length + vLen.Length + 2;
            byte[] tLenLen = CreateDataSizeField(tLen);

            for (int i = tLenLen.Length - 1; i >= 0; i--)
            {
                byteArray.Add(tLenLen[i]);
            }
            byteArray.Add(0x45);
            byteArray.Add(0xA3);
            for (int i = nLen.Length - 1; i >= 0; i--)
            {
                byteArray.Add(nLen[i]);
            }
            // n is reused for the name bytes after the value's length has been taken from it.
            n = encoding.GetBytes(name);
            for (int i = 0; i < n.Length; i++)
                byteArray.Add(n[i]);
            
            byteArray.Add(0x44);
            byteArray.Add(0x87);
            for (int i = vLen.Length - 1; i >= 0; i--)
            {
                byteArray.Add(vLen[i]);
            }
            n = encoding.GetBytes(value);
            for (int i = 0; i < n.Length; i++)
                byteArray.Add(n[i]);
        }

        /// <summary>
        /// Wraps the SimpleTags in one Tag (7373) inside a Tags element (1254C367), with no
        /// Targets. The fixed 6 is the 4-byte Tags ID plus the 2-byte Tag ID. Example: 19 bytes of
        /// SimpleTags give a Tag payload of 19, a Tags payload of 22 and a 27-byte block.
        /// </summary>
        private static byte[] CreateTags(MKVTags tags)
        {
            byte[] simpleData = CreateSimpleTags(tags);
            byte[] simpleDSLen = CreateDataSizeField(simpleData.Length);

            int tagTotalLen = simpleData.Length + simpleDSLen.Length + 2;
            byte[] tagDSLen = CreateDataSizeField(tagTotalLen);
            byte[] retData = new byte[6 + simpleDSLen.Length + tagDSLen.Length +
                simpleData.Length];
            retData[0] = 0x12;
            retData[1] = 0x54;
            retData[2] = 0xC3;
            retData[3] = 0x67;

            int retPos = 4;
            for (int j = tagDSLen.Length - 1; j >= 0; j--)
            {
                retData[retPos++] = tagDSLen[j];
            }
            retData[retPos++] = 0x73;
            retData[retPos++] = 0x73;
            for (int j = simpleDSLen.Length - 1; j >= 0; j--)
            {
                retData[retPos++] = simpleDSLen[j];
            }
            for (int j = 0; j < simpleData.Length; j++)
            {
                retData[retPos++] = simpleData[j];
            }
            return retData;
        }
        #endregion

        #region Main Tag Reading Functions
        /// <summary>
        /// FillTags gets tag data from the tags, attachment and chapters parts of the Mkv.
        /// </summary>
        /// <returns>The tags read from the file.</returns>
        private static MKVTags FillTags()
        {
            MKVTags tags = new MKVTags();
            // If we read tags, read them.  Tags first.
            if (tagsOffset != -1)
            {
                long Len;
                // The +4 skips the 4-byte Tags ID; tagsOffset comes only from a Seek entry.
                br.BaseStream.Seek(tagsOffset + 4,SeekOrigin.Begin);
                // Handle blank header of 4 bytes.
                int fld;
                Len = GetDataSize(out fld);
                long position = br.BaseStream.Position;
                // Each Tag is read by ReadTag and other children are skipped, so values from later
                // Tags overwrite earlier ones for the same field.
                while (br.BaseStream.Position < position + Len)
                {
                    MKID id = GetID();
			        switch (id.ID)
			        {
                        case "7373":	// Tag
                            ReadTag(id.len, ref tags);
                            break;
                        default:
                            br.BaseStream.Seek(id.len,SeekOrigin.Current);
                            break;
			        }
                }
            }
            // Seems a bit convoluted, but the tagcreator assigns number from start time and stop time
            // in samples, which are then binary blobs.  Not what I want at all, so I just fall back
            // to my own methods.

            tags.coverArt = GetCoverArt();
            tags.chapters = GetChapters();
            // duration is in ticks and timecodeScale in nanoseconds per tick, so dividing by
            // 1000000 gives milliseconds. Example: 5000.0 ticks at the default scale give 5000 ms.
            tags.duration = (long)((duration * timecodeScale) / 1000000);

            return tags;
        }

        /// <summary>
        /// Maps one tag name, matched case-sensitively, to its field; names not listed are ignored.
        /// Several names share a field, and whichever comes last in the file wins.
        /// </summary>
        private static void DecodeTag(ref MKVTags tags, String tagName, String tagValue)
        {
            switch (tagName)
            {
                case "NAME":
                    tags.name = tagValue;
                    break;
                case "TITLE":
                    tags.name = tagValue;
                    break;
                case "ARTIST":
                    tags.artist = tagValue;
                    break;
                case "ACTOR":
                    tags.artist = tagValue;
                    break;
                case "DIRECTOR":
                    tags.director = tagValue;
                    break;
                case "PRODUCER":
                    tags.producer = tagValue;
                    break;
                case "SCREENPLAY_BY":
                    tags.screenWriter = tagValue;
                    break;
                case "PRODUCTION_STUDIO":
                    tags.studio = tagValue;
                    break;
                case "COMMENT":
                    tags.comment = tagValue;
                    break;
                case "GENRE":
                    tags.genre = tagValue;
                    break;
                case "DATE_RELEASED":
                    tags.releaseDate = tagValue;
                    break;
                case "DATE_RELEASE":
                    tags.releaseDate = tagValue;
                    break;
                case "CONTENT_TYPE":
                    tags.kind = tagValue;
                    break;
                case "SUMMARY":
                    tags.description = tagValue;
                    break;
                case "DESCRIPTION":
                    tags.description = tagValue;
                    break;
                case "SYNOPSIS":
                    tags.longDescription = tagValue;
                    break;
                case "LAW_RATING":
                    tags.contentRating = tagValue;
                    break;
                case "SORT_WITH":
                    tags.sortName = tagValue;
                    break;
                case "COPYRIGHT":
                    tags.copyright = tagValue;
                    break;
                case "ENCODER":
                    tags.encodingTool = tagValue;
                    break;
                case "ENCODED_BY":
                    tags.encodedBy = tagValue;
                    break;
                case "KEYWORDS":
                    tags.keywords = tagValue;
                    break;
            }
        }

        /// <summary>
        /// Reads one Tag's SimpleTags. Targets is skipped, so tags aimed at a single track or
        /// chapter go into the same fields. A SimpleTag is stepped into rather than skipped, and
        /// each SimpleTag ID closes the name and value pair collected so far. That pair goes to
        /// DecodeTag if the name is not empty. A pair without a TagString is decoded with an empty
        /// value.
        /// </summary>
        private static void ReadTag(long len, ref MKVTags tags)
        {
            MKID id;
            string name, val;
            long endPos = br.BaseStream.Position + len;

            name = val = "";
            while (br.BaseStream.Position < endPos)
            {
                id = GetID();
                switch (id.ID)
                {
                    case "63C0":	// targets
                        br.BaseStream.Seek(id.len, SeekOrigin.Current);
                        break;

                    case "67C8":	// SimpleTag
                        if (name != "")
                        {
                            DecodeTag(ref tags, name, val);
                        }
                        name = val = "";
                        break;

                    case "45A3":	// TagName
                        name = ReadString(id.len);
                        break;
                    case "4487":	// TagValue
                        val = ReadString(id.len);
                        break;
                    default:
                        br.BaseStream.Seek(id.len, SeekOrigin.Current);
                        break;
                }
            }
            // The last pair has no following SimpleTag to close it.
            if (name != "")
            {
                DecodeTag(ref tags, name, val);
            }
        }
        #endregion

        #region Low-Level File Reading Functions
        /// <summary>
        /// Adds len to the Segment's size field, keeping the field's width, and throws if the new
        /// size needs more bytes than the field has. Example: a size of 1000000 in an 8-byte field
        /// plus 2000 becomes 1002000 in the same 8 bytes.
        /// </summary>
        private static void IncreaseSegmentSize(long len)
        {
            if (len == 0)
                return;
            // The +4 skips the 4-byte Segment ID.
            br.BaseStream.Seek(segmentOffset + 4, SeekOrigin.Begin);
            long sLen;
            int fieldLen;
            sLen=GetDataSize(out fieldLen);
            // PutDataSize reads the old field width through br at the writer's position, so both
            // must point at the size field.
            bw.BaseStream.Seek(segmentOffset+4, SeekOrigin.Begin);
            sLen += len;
            if (!PutDataSize(sLen))
            {
                RaiseCustomException("Can't increase size of Segment Element");
            }
            bw.Flush();
        }

        #region Variable Length space

        /// <summary>
        /// Writes the header of a Void element (the ID EC and a size) so that the whole Void spans
        /// blockLength bytes; the bytes inside are left as they were. If the payload fits a smaller
        /// size field once that field is taken out, the payload grows by one to use the spare byte.
        /// Example: 128 bytes leave 127 after the ID; a 2-byte field would leave 125, which needs
        /// only 1 byte, so the payload is 126, and EC FE plus 126 bytes fill exactly 128. With
        /// skipSeek set, the header goes at the writer's current position and offset is ignored.
        /// </summary>
        private static void CreateVoid(long offset, long blockLength, bool skipSeek=false)
        {
            if (skipSeek==false)
                bw.BaseStream.Seek(offset, SeekOrigin.Begin);
            blockLength--;  // Minimum size is 1 for the void ID.
            int subLen = GetDataSizeLength(blockLength);
            blockLength -= subLen;
            if (subLen > GetDataSizeLength(blockLength))
            {
                blockLength++;
            }
            bw.Write((byte)0xEC);
            PutDataSize(blockLength,true);
        }

        /// <summary>
        /// Returns the size of the element at offset plus every Void that follows it directly. It
        /// reads the element's header, skips its payload and recurses while the next byte is the
        /// Void ID, stopping at the end of the file. Example: a 120-byte SeekHead followed by Voids
        /// of 30 and 4000 bytes gives 4150.
        /// </summary>
        private static long GetCollapsedBlockSize(long offset)
        {
            br.BaseStream.Seek(offset, SeekOrigin.Begin);
            long bLen;
            byte b;

            MKID id = GetID();
            bLen = id.IDLen + id.dsLen + id.len;
            br.BaseStream.Seek(id.len, SeekOrigin.Current);
            if (br.BaseStream.Position < br.BaseStream.Length)
            {
                b = br.ReadByte();
                if (b == 0xEC)
                    bLen += GetCollapsedBlockSize(offset + bLen);
            }
            return bLen;
        }

        /// <summary>
        /// Turns the element at offset into a Void over the same bytes, merged with the Void after
        /// it if there is one. It returns true only when it merged, so callers loop until no Void
        /// follows. Merged or converted Voids get an 8-byte size field and so a 9-byte header; at
        /// the end of the file the old size width is kept. The element's ID is lost, so the caller
        /// must write new content over it.
        /// </summary>
        private static bool ExpandBlock(long offset)
        {
            br.BaseStream.Seek(offset, SeekOrigin.Begin);
            MKID id = GetID();
            byte b;
            long biglen;
            // The bytes of this element's ID and size field together.
            long idLen = br.BaseStream.Position - offset;
            br.BaseStream.Seek(id.len, SeekOrigin.Current);
            int vLen;
            byte[] len;
            if (br.BaseStream.Position >= br.BaseStream.Length)
            {
                bw.BaseStream.Seek(offset, SeekOrigin.Begin);
                bw.Write((byte)0xEC);
                // The old size width is kept, and the payload grows by the ID bytes minus the one
                // byte of the Void ID, so the span stays the same.
                len = CreateDataSizeField(id.len + id.IDLen - 1, id.dsLen);
                for (int j = len.Length - 1; j >= 0; j--)
                    bw.Write(len[j]);
                bw.Flush();
                return false;
            }
            b = br.ReadByte();
            if (b == 0xEC)
            {
                biglen = GetDataSize(out vLen);
                // The new payload is this element's header and payload, plus the next Void's size
                // field and payload, minus the 8 bytes of the new size field; the next Void's
                // 1-byte ID pays for the new Void's own ID. Example: a 6-byte header, 100-byte
                // payload and a next Void with a 1-byte field and 50-byte payload give
                // 100+50+1+6-8 = 149, and 1+8+149 = 158 = 106 + 52.
                id.len += biglen + vLen + idLen - 8;
                bw.BaseStream.Position = offset;
                bw.Write((byte)0xEC);
                len = CreateDataSizeField(id.len, 8);
                for (int j = len.Length - 1; j >= 0; j--)
                    bw.Write(len[j]);
                bw.Flush();
                return true;
            }
            else
            {
                // An element that is already a Void is left unchanged.
                if (id.ID != "EC")
                {
                    // Half the hex ID length, rounded up, is used as the ID byte count. The
                    // payload then gains the ID and size bytes minus the 9 bytes of the new
                    // header.
                    id.len += (int)Math.Ceiling((double)id.ID.Length / 2) - 9 + id.dsLen;
                    len = CreateDataSizeField(id.len, 8);
                    bw.BaseStream.Position = offset;
                    bw.Write((byte)0xEC);
                    for (int j = len.Length - 1; j >= 0; j--)
                        bw.Write(len[j]);
                    bw.Flush();
                }
                return false;
            }
        }

        /// <summary>
        /// ReplaceBlock() writes a block of memory either to a Void space in the file or at the end of the file.
        /// If data fits in Void space, it returns 0, otherwise it returns the extra added to the end of the file.
        /// This can then be added to the Segment element.
        /// </summary>
        /// <param name="offset"></param>
        /// <param name="data"></param>
        /// <returns>Length added to end of file.</returns>
        private static long ReplaceBlock(ref long offset, byte[] data)
        {
            long blockLength = 0;
            if (offset != -1)
            {
                while (ExpandBlock(offset)) ;
                // After the expand loop, the block at offset is one Void; skipping its 1-byte ID
                // and adding its size field and payload gives the whole span.
                br.BaseStream.Seek(offset + 1, SeekOrigin.Begin);
                int vLen;
                blockLength=GetDataSize(out vLen);
                blockLength += vLen;
                blockLength++;
            }
            // The data is written in place when it fills the span exactly or leaves at least 3
            // bytes for a Void; a 1- or 2-byte leftover sends it to the end instead. Example: a
            // span of 500 with 480 bytes is written in place with a 20-byte Void; with 499 bytes
            // it is appended and the 500 bytes become a Void.
            if (offset != -1 && (blockLength >= data.Length + 3 || blockLength == data.Length))
            {
                // Fits in space that was allocated:
                bw.BaseStream.Seek(offset, SeekOrigin.Begin);
                bw.Write(data);
                if (blockLength != data.Length)
                {
                    blockLength -= data.Length;
                    // The writer is right after the data, so skipSeek places the Void there.
                    CreateVoid(0, blockLength, true);
                }
                blockLength = 0;
            }
            else
            {
                if (offset != -1)
                {
                    // The old span becomes one Void, so readers step over it.
                    CreateVoid(offset, blockLength, false);
                }
                bw.BaseStream.Seek(0, SeekOrigin.End);
                // The caller's offset now points at the appended block, which the SeekHead rebuild
                // then names.
                offset = bw.BaseStream.Position;
                bw.Write(data);
                bw.Flush();
                blockLength = data.Length;
            }
            return blockLength;
        }
        #endregion
		#endregion

		#region Low-Level Byte Reading Functions

		/// <summary>
		/// GetID () gets the Element ID from the current position in the file.
		/// </summary>
		/// <returns>MKID (ID string, Element length)</returns>
		private static MKID GetID ()
		{
			// Leaves the stream at the element's payload. The ID is built byte by byte with "X",
			// which drops a leading zero, so a byte below 0x10 gives one hex digit. Every key in
			// Elements and in the switch statements uses bytes of 0x10 or more.
			MKID temp = new MKID();
			int len, fullLen;
			string hexID;
			long oPos = br.BaseStream.Position;

            byte b;
            b = br.ReadByte();
			// The first byte's leading bits give the ID width, from 1 to 4 bytes.
			fullLen = IDLength(b);

            hexID = b.ToString("X");
			len = 0;

			while (len < fullLen-1)
			{
                b = br.ReadByte();
                hexID += b.ToString("X");
				len++;
			}
			temp.ID = hexID;
			temp.offset = oPos;
			temp.IDLen = (int)(br.BaseStream.Position - oPos);

            temp.len = GetDataSize(out temp.dsLen);
			
			return temp;
		}

		/// <summary>
		/// Counts leading zero bits in the high nibble: 0x80 and above gives 1 byte, 0x40 to 0x7F
		/// gives 2, 0x20 to 0x3F gives 3, and anything lower gives 4. Example: 0x1A, the first byte
		/// of the EBML header ID, gives 4.
		/// </summary>
		private static int IDLength (byte b)
		{
			b>>=4;
			if (b >= 8)
				return 1;
			else if (b >= 4)
				return 2;
			else if (b >= 2)
				return 3;
			else
				return 4;
		}

		/// <summary>
		/// Works out the width of a size field from its first byte: one more than its leading zero
		/// bits, from 1 to 8. With a zero high nibble, the low nibble is shifted up, counted the
		/// same way and 4 is added. Examples: 0x42 gives 2, 0x08 gives 5 and 0x01 gives 8.
		/// </summary>
		private static int DataSizeLength (byte b)
        {
            byte temp = (byte)(b >> 4);
            if (temp == 0)
            {
                b = (byte)(b << 4);
                return (IDLength(b)+4);
            }
            else
            {
                return IDLength(b);
            }
        }

        /// <summary>
        /// Gets data size of element at current position.  Can be 'unknown' (not supported!) so maybe I need to
        /// know the default or known variable...
        /// </summary>
        /// <param name="fieldLen"></param>
        /// <returns></returns>
        private static long GetDataSize(out int fieldLen)
		{
			// Sets fieldLen to the width, clears the marker bit and shifts the following bytes in
			// big-endian. Examples: 0x85 gives 5 with fieldLen 1, and 0x40 0x5E gives 94 with
			// fieldLen 2.
			long len=0;
			int i;

            byte b=br.ReadByte();
			if (b == 255)
			{
				RaiseCustomException("Unknown length not supported.");
			}
			fieldLen = DataSizeLength(b);
            if (fieldLen == 1)
                return b & 0x7f;
            // For width 8 the first byte, 0x01, holds only the marker, so len starts at 0.
            if (fieldLen < 8)
                len = b ^ (1 << (8 - fieldLen));
			for (i=0;i<fieldLen-1;i++)
			{
				b=br.ReadByte();
				len <<= 8;
				len += b;
			}
			return len;
		}

        /// <summary>
        /// Gives the smallest width for an EBML size at 7 value bits a byte; in each width the
        /// value with all bits set is left out because it is reserved. Examples: 126 gives 1, 127
        /// gives 2 and 16383 gives 3. CreateChapters also uses it as a byte count for plain
        /// integers.
        /// </summary>
        private static int GetDataSizeLength(long len)
        {
            if (len < 127)
                return 1;
            else if (len < 16383)
                return 2;
            else if (len < 2097151)
                return 3;
            else if (len < 268435455)
                return 4;
            else if (len < 34359738367)
                return 5;
            else if (len < 4398046511103)
                return 6;
            else if (len < 562949953421311)
                return 7;
            else
                return 8;
        }

        /// <summary>
        /// ReadNumber reads len bytes from the file, in Endian.Big format.
        /// </summary>
        /// <param name="len">Number of bytes to read.</param>
        /// <returns></returns>
        private static long ReadNumber(long len)
		{
			// len 0 gives 0, and each byte shifts the total up by 8 bits; example: 0F 42 40 gives
			// 1000000.
			byte b;
            long ret = 0;
			for (int pos=0; pos<len; pos++)
			{
				ret <<= 8;
                b = br.ReadByte();
                ret += b;
			}
			return ret;
		}

        /// <summary>
        /// Writes len as a size field at the writer's position. A new block gets the smallest
        /// width. Otherwise the width of the field already there is kept, read through br at the
        /// same position, so nothing after it moves. Returns false, writing nothing, when the value
        /// needs more bytes than that width.
        /// </summary>
        private static bool PutDataSize(long len, bool newBlock=false)
        {
            byte[] bytes;
            byte fv;
            int fl;

            int datasizeLength = GetDataSizeLength(len);
            if (newBlock == true)
            {
                fl = datasizeLength;
            }
            else
            {
                br.BaseStream.Position = bw.BaseStream.Position;
                fv = br.ReadByte();
                fl = DataSizeLength(fv);
            }
            if (datasizeLength > fl)
            {
                return false;
            }
            else
            {
                bytes = CreateDataSizeField(len, fl);
                for (int i = bytes.Length-1; i >=0; i--)
                    bw.Write(bytes[i]);
                return true;
            }
        }

        /// <summary>
        /// Returns the encoded size field low byte first; callers write it in reverse. Width n adds
        /// 2^(7n), which sets the marker bit at the top of the field. Example: 94 in width 2 is
        /// 16384 + 94 = 0x405E, returned as 5E 40. A forced width outside 1 to 8 gives null.
        /// </summary>
        private static byte[] CreateDataSizeField(long blockLength, int forceLen = 0)
        {
            if (forceLen == 0)
                forceLen = GetDataSizeLength(blockLength);

            long data;
            switch (forceLen)
            {
                case 1:
                    data = 128 + blockLength;
                    break;
                case 2:
                    data = 16384 + blockLength;
                    break;
                case 3:
                    data = 2097152 + blockLength;
                    break;
                case 4:
                    data = 268435456 + blockLength;
                    break;
                case 5:
                    data = 34359738368 + blockLength;
                    break;
                case 6:
                    data = 4398046511104 + blockLength;
                    break;
                case 7:
                    data = 562949953421312 + blockLength;
                    break;
                case 8:
                    data = 72057594037927936 + blockLength;
                    break;
                default:
                    return null;
            }
            byte[] bytes = new byte[forceLen];
            for (int i = 0; i < forceLen; i++)
            {
                bytes[i] = (byte)((data >> (8 * i)) & 0xFF);
            }
            return bytes;
        }

        /// <summary>
        /// Appends the 4 bytes of data high byte first, reversing BitConverter's output, which is
        /// low byte first on usual .NET hosts.
        /// </summary>
        private static void AddIntToList(ref List<byte> listData, int data)
        {
            byte[] dBytes = BitConverter.GetBytes(data);
            for (int i = dBytes.Length - 1; i >= 0; i--)
                listData.Add(dBytes[i]);
        }

        /// <summary>
        /// Does the same for the 8 bytes of a long.
        /// </summary>
        private static void AddLongToList(ref List<byte> listData, long data)
        {
            byte[] dBytes = BitConverter.GetBytes(data);
            for (int i = dBytes.Length - 1; i >= 0; i--)
                listData.Add(dBytes[i]);
        }

        /// <summary>
        /// Rejects a negative length, a length over int.MaxValue or one reaching past the end of
        /// the file, before ReadBytes is given it.
        /// </summary>
        private static int CheckedLength(long len)
        {
            if (len < 0 || len > int.MaxValue || len > br.BaseStream.Length - br.BaseStream.Position)
                RaiseCustomException("Element length exceeds file size.");
            return (int)len;
        }

        /// <summary>
        /// Decodes len bytes as UTF-8 once the length check has passed.
        /// </summary>
        private static string ReadString (long len)
		{
			return encoding.GetString(br.ReadBytes(CheckedLength(len)));
        }
		#endregion
    }
}
