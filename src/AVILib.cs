using System;
using System.Text;
using System.IO;


namespace AVILibrary
{
    /// <summary>
    /// Static helper that reads and writes AVI INFO tags; all state is held in static fields, so
    /// only one file can be processed at a time and calls must not overlap.
    /// </summary>
    public class AVILib
    {
         private static int version = 1;
        public struct AVITags
        {
            public string name;
            public string artist;
            public string cast;
            public string producer;
            public string screenwriter;
            public string studio;
            public string comment;
            public string genre;
            public string releaseDate;
            public string contentRating;
            public string copyright;
            public string encodingTool;
            public string encodedBy;
            public string keywords;
            /// Determine if tags are meant to be written (from a JSON document or null if the end user is specifically setting a value)
            public bool nameToggle;
            public bool artistToggle;
            public bool castToggle;
            public bool producerToggle;
            public bool screenwriterToggle;
            public bool studioToggle;
            public bool commentToggle;
            public bool genreToggle;
            public bool releaseDateToggle;
            public bool contentRatingToggle;
            public bool copyrightToggle;
            public bool encodingToolToggle;
            public bool encodedByToggle;
            public bool keywordsToggle;
        }

        private struct INFOStruct
        {
            public string fourCC;
            public string value;
        }

        /// <summary>
        /// Filled by ReadAVI and returned or merged by the public methods; reset to empty at the
        /// start of every read.
        /// </summary>
        private static AVITags tags;
        private static FileStream fs;
        private static BinaryReader br;
        private static BinaryWriter bw;
        /// <summary>
        /// Both are -1 until ReadAVI finds an INFO list or a usable JUNK chunk; each offset points
        /// at the chunk's four-character id, 8 bytes before its data.
        /// </summary>
        private static long infoOffset = -1, JunkOffset = -1;
        // This is used in conjunction with JunkOffset to calculate the size of the first LIST to contain the JUNK
        // This is because of a quirk in Adobe Premiere editing the size of the first LIST to contain the JUNK block
        // instead of moving it upwards to make space for the INFO block
        // -1 when the JUNK is a top-level chunk, which has no parent LIST to shrink.
        private static long JunkListSizeOffset;
        /// <summary>
        /// Size field of the LIST whose last child is the JUNK chunk; shrunk by the JUNK's total
        /// size when that JUNK is turned into a LIST.
        /// </summary>
        private static long JunkListSize;

        //Used to restore old values if something goes horribly wrong so the program doesn't
        //unnecessarily fail and break the file
        private static long restoreOffset,restoreLen;


        public static AVITags ReadAVITags(string filename)
        {
            ReadAVI(filename, false);
            return tags;
        }

        /// <summary>
        /// Opens the file, merges any existing tags into newTags, then writes one INFO list in
        /// place; throws AVILibException when no space can be found.
        /// </summary>
        public static bool WriteAVI(string filename, AVITags newTags)
        {
            ReadAVI(filename, true);
            // Merge must follow ReadAVI, because ReadAVI refills the static tags with what the
            // file already holds.
            MergeTags(ref newTags, tags);
            bw = new BinaryWriter(fs);
            byte[] data = CreateInfoBlock(newTags);
            try
            {
                if (!ReplaceInfoBlock(data))
                {
                   RaiseCustomException("Failed replacing info block");
                }
            }
            finally
            {
                br.Close();
                bw.Close();
            }
            return true;
        }

        // Check version of library
        public static int GetVersion()
        {
            return version;
        }

        // Function to handle exceptions we raise
        private static void RaiseCustomException(string message)
        {
            throw new AVILibException(message);
        }

        /// <summary>
        /// Unknown FourCCs are ignored, so reading then writing drops any INFO entries not listed
        /// here.
        /// </summary>
        private static void DecodeTag(ref AVITags tags, string tagName, string tagValue)
        {

            switch (tagName)
            {
                case "INAM": tags.name = tagValue; break;
                case "IART": tags.artist = tagValue; break;
                case "ISTR": tags.cast = tagValue; break;
                case "IPRO": tags.producer = tagValue; break;
                case "IWRI": tags.screenwriter = tagValue; break;
                case "ISTD": tags.studio = tagValue; break;
                case "ICMT": tags.comment = tagValue; break;
                case "IGNR": tags.genre = tagValue; break;
                case "ICRD": tags.releaseDate = tagValue; break;
                case "IRTD": tags.contentRating = tagValue; break;
                case "ICOP": tags.copyright = tagValue; break;
                case "ISFT": tags.encodingTool = tagValue; break;
                case "ITCH": tags.encodedBy = tagValue; break;
                case "IKEY": tags.keywords = tagValue; break;
            }
        }

        private static void ReadAVI(string filename, bool keepOpen)
        {
            infoOffset = JunkOffset = JunkListSizeOffset = -1;
            tags = new AVITags();

            // Open the file in the read mode, and for writing too when it stays open for WriteAVI
            fs =File.Open(filename,FileMode.Open,keepOpen ? FileAccess.ReadWrite : FileAccess.Read,FileShare.ReadWrite);

            br = new BinaryReader(fs);
            try
            {
                // Read the 4FCC of the file
                string fourcc = ReadFourCC();
                // Check if this is a valid AVI file
                if (fourcc != "RIFF")
                {
                    RaiseCustomException("Not a valid AVI file");
                    return;
                }

                // The RIFF size counts from just after the size field, so adding it to the
                // position gives the end of the file's data.
                long FileEndPos = br.BaseStream.Position;
                FileEndPos += br.ReadInt32();
                fourcc = ReadFourCC();
                if (fourcc != "AVI ")
                {
                    RaiseCustomException("Not a valid AVI file.");
                    return;
                }

                while (br.BaseStream.Position < FileEndPos)
                {
                    // RIFF chunks are word aligned; an odd-length chunk is followed by one pad
                    // byte that is not included in its size.
                    if (br.BaseStream.Position % 2 != 0)
                        br.BaseStream.Position += 1;
                    fourcc = ReadFourCC();
                    long len = br.ReadInt32();
                    switch (fourcc)
                    {
                        case "LIST":
                            ReadList(len, true);
                            break;
                        case "JUNK":
                            // only interested in top level JUNK blocks
                            if(JunkOffset==-1) JunkOffset = br.BaseStream.Position - 8;
                            br.BaseStream.Seek(len, SeekOrigin.Current);
                            break;
                        default:
                            // Move long len bytes from current position
                            // to seek unwanted chunks
                            br.BaseStream.Seek(len, SeekOrigin.Current);
                            break;
                    }
                }
            }
            catch (Exception e)
            {
                br.Close();
                RaiseCustomException(e.Message);
            }

            // Without an INFO list or spare JUNK there is nowhere to write tags in place.
            if (infoOffset == -1 && JunkOffset==-1) { br.Close(); RaiseCustomException("No INFO or JUNK block, can not be tagged."); }
            if(!keepOpen) br.Close();
        }

        /// <summary>
        /// On entry the stream is just past the list size; len includes the 4-byte list type that
        /// follows.
        /// </summary>
        private static void ReadList(long len, bool topLevel=false)
        {

            long newLen;
            // Offset of this list's size field, used later to shrink the list if its trailing JUNK
            // becomes the INFO list.
            long LastListSizeOffset = br.BaseStream.Position-4;
            long LastListSize = len;
            // This gets run on all lists in a file, not just the first
            long endPos = br.BaseStream.Position + (len);
            while (br.BaseStream.Position < endPos)
            {
                // Sometimes, there is padding and it may not be word-aligned
                if (br.BaseStream.Position % 2 != 0)
                    br.BaseStream.Position += 1;
                string fourcc = ReadFourCC();
                switch (fourcc)
                {
                    case "LIST":
                        newLen = br.ReadInt32();
                        ReadList(newLen);
                        break;
                    // infoOffset points at "LIST", 12 bytes back: 4 id, 4 size, 4 "INFO".
                    case "INFO":
                        // If we find an INFO block we can just use that
                        if(infoOffset == -1) infoOffset = br.BaseStream.Position-12;
                        // len includes the 4-byte "INFO" type already read, so only len-4 bytes of
                        // entries remain.
                        ReadInfo(len-4);
                        break;
                    default:
                        // A list type other than LIST or INFO: its remaining len-4 bytes hold
                        // sub-chunks.
                        ReadSubListItems(br.BaseStream.Position+len-4, LastListSizeOffset, LastListSize, topLevel);
                        break;
                }
            }
        }

        private static void ReadInfo(long len)
        {
			long endPos = br.BaseStream.Position + len;
            while (br.BaseStream.Position < endPos)
            {
                string fourCC = ReadFourCC();
                long newLen = br.ReadInt32();
				// Entry sizes exclude the pad byte, so an odd size is rounded up before computing
				// the next entry's start; e.g. size 5 gives next entry 6 bytes on.
				if(newLen%2!=0) newLen++;
				newLen += br.BaseStream.Position;
				string value = ReadZString(newLen);
				DecodeTag(ref tags, fourCC, value);
				// Seek to the computed end even when the string stopped early at a null
				// terminator.
				br.BaseStream.Seek(newLen, SeekOrigin.Begin);
            }
        }

		private static string ReadZString(long endPos)
		{
			// Read and decode chars until we hit a null terminator, or are at the end of our data
			System.Collections.Generic.List<char> charList = new System.Collections.Generic.List<char>();
			while(br.BaseStream.Position < endPos)
			{
				char newChar = br.ReadChar();
				if(newChar == 0) break;
				charList.Add(newChar);
			}
			return new string(charList.ToArray());
		}

        private static void ReadSubListItems(long endPos, long lastListSizeOffset, long lastListSize, bool topLevel=false)
        {
            while (br.BaseStream.Position < endPos)
            {
                // Sometimes, there is padding and it may not be word-aligned
                if (br.BaseStream.Position % 2 != 0) br.BaseStream.Position += 1;

                string fourcc = ReadFourCC();
                long newLen = br.ReadInt32();
                if (fourcc == "LIST") ReadList(newLen);
                else if (fourcc == "JUNK") {
                    // only interested in the JUNK if it's at the end of a list at the top level of the file
                    if(topLevel && (br.BaseStream.Position + newLen)>=endPos) {
                        JunkListSizeOffset = lastListSizeOffset;
                        JunkListSize = lastListSize;
                        JunkOffset = br.BaseStream.Position - 8;
                    }
                    br.BaseStream.Seek(newLen, SeekOrigin.Current);
                }
                else br.BaseStream.Seek(newLen, SeekOrigin.Current);
            }
        }

        // read and write 4 bytes (little endian)
        private static string ReadFourCC()
        {
            return new string(br.ReadChars(4));
        }

        private static void WriteFourCC(string fourcc)
        {

            foreach (char c in fourcc)
                bw.Write(c);
        }

        /// <summary>
        /// Convert.ToByte throws for characters above 255, so FourCCs must be single-byte.
        /// </summary>
        private static void PutFourCC(string fourcc, ref System.Collections.Generic.List<byte> data)
        {
            foreach (char c in fourcc)
                data.Add(Convert.ToByte(c));
        }
		
		private static void PutZString(string s, ref System.Collections.Generic.List<byte> data)
		{
            //Hack to make sure we don't mix up the encoding here
            s = Encoding.ASCII.GetString(Encoding.ASCII.GetBytes(s));
			char[] charArray = s.ToCharArray();
            
			// Text of even length gets an extra null char so length plus terminator is even; e.g.
			// "abcd" is stored as 6 bytes with size 6, "abc" as 4 bytes with size 4.
			if(charArray.Length%2==0) Array.Resize(ref charArray, charArray.Length+1);
				
			// Stored size counts the trailing null added below.
			byte[] byteArray = BitConverter.GetBytes(charArray.Length+1);
			foreach(byte b in byteArray)
				data.Add(b);
			foreach(char c in charArray)
				data.Add(Convert.ToByte(c));
			data.Add(0);
		}

		private static byte[] CreateInfoBlock(AVITags tags)
		{
			System.Collections.Generic.List<byte> outputByteList = new System.Collections.Generic.List<byte>();
			PutFourCC("INFO",ref outputByteList);
			CreateTags(ref outputByteList, tags);
			
			return outputByteList.ToArray();
		}

        /// <summary>
        /// Grows the LIST at offset to absorb a JUNK chunk that directly follows it. Returns false
        /// when the next chunk is anything else.
        /// </summary>
        private static bool ExpandListBlock(long offset)
        {
            // Let's work out if this LIST contains anything else (i.e. the offset points to a LIST we created to contain an INFO block but we padded with JUNK)
            br.BaseStream.Seek(offset, SeekOrigin.Begin);
            string fourcc = ReadFourCC();
            if (fourcc != "LIST")
            {
                RaiseCustomException("ExpandListBlock called but infoOffset doesn't point to a LIST");
                return false;
            }
            long size = br.ReadInt32();
            br.BaseStream.Seek(size, SeekOrigin.Current);
            fourcc = ReadFourCC();
            if (fourcc == "JUNK")
            {
                // Adds the JUNK's data size plus its 8-byte header to the LIST size.
                size += br.ReadInt32() + 8;
                bw.BaseStream.Seek(offset + 4, SeekOrigin.Begin);
                bw.Write((System.Int32)size);
                bw.Flush();
                return true;
            }
            return false;
        }
		
		/// <summary>
		/// Writes data as the body of the LIST at infoOffset, first making that LIST from the
		/// top-level JUNK if no INFO list exists. Leftover space becomes a new JUNK chunk.
		/// </summary>
		private static bool ReplaceInfoBlock(byte[] data)
		{
			long oldLen;
			// The JUNK's size before it became a LIST, and the INFO list turned into
			// JUNK on the first failure; both are put back if the JUNK has no room either.
			long junkLen = 0, oldInfoOffset = -1;
			bool triedExpanding = false;
            while (true)
			{
                // if for some reason we hit this with a null offset because we moved the INFO block we try again.
                // we don't use recursion here, so as to prevent the risk of an endless loop (can't see this happening
                // but lets just be safe)
                if (infoOffset == -1)
                {
                    if (JunkOffset == -1)
                    {
                        RaiseCustomException("No INFO or top level JUNK block, can not be tagged.");
                    }
                    br.BaseStream.Seek(JunkOffset+4, SeekOrigin.Begin);
                    oldLen = br.ReadInt32();
                    restoreOffset = JunkOffset;
                    restoreLen = junkLen = oldLen;
                    // 36 bytes is the minimum JUNK size accepted to hold an INFO list.
                    if (oldLen < 36)
                    {
                        // Can not fit our INFO in JUNK block
                        RaiseCustomException("No INFO block and first JUNK block too small");
                    }
                    else
                    {
                        // reduce the JUNK block size, we'll put the LIST in a bit later
                        try
                        {
                            // A JUNK that ends a top-level LIST is being removed from it, so that
                            // list shrinks by the JUNK's whole size, header included; a top-level
                            // JUNK has no parent list and the RIFF size stays.
                            if (JunkListSizeOffset != -1)
                            {
                                bw.BaseStream.Seek(JunkListSizeOffset, SeekOrigin.Begin);
                                JunkListSize -= (oldLen + 8);
                                bw.Write((System.Int32)JunkListSize);
                            }
                            bw.BaseStream.Position = JunkOffset;
                            // Only the id changes; the old JUNK size field is kept as the new
                            // LIST's size.
                            WriteFourCC("LIST");
                            // Try to expand the LIST
                            infoOffset = JunkOffset;
                            bw.Flush();
                        }
                        catch (Exception e)
                        {
                            // There was an exception, punch back the old values back in
                            bw.BaseStream.Seek(restoreOffset, SeekOrigin.Begin);
                            WriteFourCC("JUNK");
                            bw.Write((System.Int32)restoreLen);

                            RaiseCustomException("Failed trying to turn JUNK block into LIST, Error = " + e.Message);
                        }
                    }
                }
                while (ExpandListBlock(infoOffset)) ;
				br.BaseStream.Seek(infoOffset+4, SeekOrigin.Begin);
				oldLen = br.ReadInt32();
                restoreOffset = infoOffset;
                restoreLen = oldLen;
                try
                {
                    // The new INFO either fills the space exactly or leaves at least 9 bytes, room
                    // for an 8-byte JUNK header over the rest. Leftovers of 1 to 8 bytes cannot be
                    // marked and are rejected.
                    if (oldLen == data.Length || oldLen > (data.Length + 8))
                    {
                        // replace the info block header
                        bw.BaseStream.Position = br.BaseStream.Position - 4;
                        bw.Write((UInt32)data.Length);
                        bw.Write(data);
                        // Remaining bytes after the new data and the 8-byte JUNK header become the
                        // JUNK's data size; it is 0 or more only when the branch above allowed a
                        // JUNK.
                        oldLen -= (data.Length + 8);
                        if (oldLen >= 0)
                        {
                            WriteFourCC("JUNK");
                            bw.Write((System.Int32)oldLen);
                        }
                        bw.Flush();
                        return true;
                    }
                    else
                    {
                        // A LIST made from the JUNK goes back to being that JUNK in its parent
                        // list, and the INFO list turned into JUNK becomes a LIST again.
                        if (infoOffset == JunkOffset)
                        {
                            bw.BaseStream.Seek(JunkOffset, SeekOrigin.Begin);
                            WriteFourCC("JUNK");
                            bw.Write((System.Int32)junkLen);
                            if (JunkListSizeOffset != -1)
                            {
                                bw.BaseStream.Seek(JunkListSizeOffset, SeekOrigin.Begin);
                                JunkListSize += (junkLen + 8);
                                bw.Write((System.Int32)JunkListSize);
                            }
                            if (oldInfoOffset != -1)
                            {
                                bw.BaseStream.Seek(oldInfoOffset, SeekOrigin.Begin);
                                WriteFourCC("LIST");
                            }
                            bw.Flush();
                            return false;
                        }
                        // On the first failure an INFO list is turned into JUNK and the loop
                        // starts again from the top-level JUNK.
                        if (JunkOffset != -1 && !triedExpanding)
                        {
                            //If we have an existing junk block and we're out of room we should overwrite it with our INFO block still!
                            triedExpanding = true; // prevent an endless loop
                            // find and destroy the list header! Turn the list into a JUNK block :D
                            br.BaseStream.Seek(infoOffset, SeekOrigin.Begin);
                            string fourcc = ReadFourCC();
                            if (fourcc == "LIST")
                            {
                                bw.BaseStream.Seek(infoOffset, SeekOrigin.Begin);
                                WriteFourCC("JUNK");
                            }
                            oldInfoOffset = infoOffset;
                            infoOffset = -1; // toggle offset back to grow, loop round get us to a second attempt
                        }
                        else
                        {
                            // everything failed, bail out
                            return false;
                        }
                    }
                }
                catch (Exception e)
                {
                    // There was an exception, punch back the old values back in
                    bw.BaseStream.Seek(restoreOffset, SeekOrigin.Begin);
                    WriteFourCC("JUNK");
                    bw.Write((System.Int32)restoreLen);

                    RaiseCustomException("Failed trying to turn JUNK block into LIST, Error = " + e.Message);
                    break;
                }
            }
            return false;
		}
		
		/// <summary>
		/// Fills each tag in newTags that the caller did not toggle with the value read from the file,
		/// so existing tags are kept unless overridden.
		/// </summary>
		private static void MergeTags(ref AVITags newTags, AVITags fileTags)
		{
			// toggle prevents bad merges (overwriting tags with null/blank strings)
            if (!newTags.nameToggle && fileTags.name != null) { newTags.name = fileTags.name; newTags.nameToggle = true; }
            if (!newTags.artistToggle && fileTags.artist != null) { newTags.artist = fileTags.artist; newTags.artistToggle = true; };
            if (!newTags.castToggle && fileTags.cast != null) { newTags.cast = fileTags.cast; newTags.castToggle = true; };
            if (!newTags.screenwriterToggle && fileTags.screenwriter != null) { newTags.screenwriter = fileTags.screenwriter; newTags.screenwriterToggle = true; };
            if (!newTags.producerToggle && fileTags.producer != null) { newTags.producer = fileTags.producer; newTags.producerToggle = true; };
            if (!newTags.studioToggle && fileTags.studio != null) { newTags.studio = fileTags.studio; newTags.studioToggle = true; };
            if (!newTags.commentToggle && fileTags.comment != null) { newTags.comment = fileTags.comment; newTags.commentToggle = true; };
            if (!newTags.genreToggle && fileTags.genre != null) { newTags.genre = fileTags.genre; newTags.genreToggle = true; };
            if (!newTags.releaseDateToggle && fileTags.releaseDate != null) { newTags.releaseDate = fileTags.releaseDate; newTags.releaseDateToggle = true; };
            if (!newTags.contentRatingToggle && fileTags.contentRating != null) { newTags.contentRating = fileTags.contentRating; newTags.contentRatingToggle = true; };
            if (!newTags.copyrightToggle && fileTags.copyright != null) { newTags.copyright = fileTags.copyright; newTags.copyrightToggle = true; };
            if (!newTags.encodingToolToggle && fileTags.encodingTool != null) { newTags.encodingTool = fileTags.encodingTool; newTags.encodingToolToggle = true; };
            if (!newTags.encodedByToggle && fileTags.encodedBy != null) { newTags.encodedBy = fileTags.encodedBy; newTags.encodedByToggle = true; };
            if (!newTags.keywordsToggle && fileTags.keywords != null) { newTags.keywords = fileTags.keywords; newTags.keywordsToggle = true; };
        }

		private static void CreateNameValue(ref System.Collections.Generic.List<byte> byteList, string tag, string value)
		{
			// Empty or null values are left out, so a toggled empty tag removes that entry from
			// the file.
			if(tag==null||tag=="") return;
			if(value==null||value=="") return;
			PutFourCC(tag, ref byteList);
			PutZString(value, ref byteList);
            // Keeps each entry starting on an even offset.
            if (byteList.Count % 2 != 0)
				byteList.Add(0);
		}
		
		private static byte[] CreateTags(ref System.Collections.Generic.List<byte> byteList, AVITags tags)
		{
            if (tags.nameToggle) CreateNameValue(ref byteList, "INAM", tags.name);
            if (tags.artistToggle) CreateNameValue(ref byteList, "IART", tags.artist);
            if (tags.castToggle) CreateNameValue(ref byteList, "ISTR", tags.cast);
            if (tags.screenwriterToggle) CreateNameValue(ref byteList, "IWRI", tags.screenwriter);
            if (tags.producerToggle) CreateNameValue(ref byteList, "IPRO", tags.producer);
            if (tags.studioToggle) CreateNameValue(ref byteList, "ISTD", tags.studio);
            if (tags.commentToggle) CreateNameValue(ref byteList, "ICMT", tags.comment);
            if (tags.genreToggle) CreateNameValue(ref byteList, "IGNR", tags.genre);
            if (tags.releaseDateToggle) CreateNameValue(ref byteList, "ICRD", tags.releaseDate);
            if (tags.contentRatingToggle) CreateNameValue(ref byteList, "IRTD", tags.contentRating);
            if (tags.copyrightToggle) CreateNameValue(ref byteList, "ICOP", tags.copyright);
            if (tags.encodingToolToggle) CreateNameValue(ref byteList, "ISFT", tags.encodingTool);
            if (tags.encodedByToggle) CreateNameValue(ref byteList, "ITCH", tags.encodedBy);
            if (tags.keywordsToggle) CreateNameValue(ref byteList, "IKEY", tags.keywords);
            
			return byteList.ToArray();
		}

    }
}
