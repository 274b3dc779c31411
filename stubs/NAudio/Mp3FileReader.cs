// Stands in for NAudio's Mp3FileReader (the real one needs Windows' msacm32.dll). Only the members
// the drive services' AppendMp3Files call: open a file, its ID3v2 tag, its frames one by one.
// The parsing is NAudio.Core's Id3v2Tag.ReadTag and Mp3Frame.LoadFromStream.
using System;
using System.IO;

namespace NAudio.Wave
{
    public class Mp3FileReader : IDisposable
    {
        private Stream stream;

        public Mp3FileReader(string mp3FileName)
        {
            stream = File.OpenRead(mp3FileName);
            Id3v2Tag = Id3v2Tag.ReadTag(stream);
            if (Id3v2Tag == null)
                stream.Position = 0;
        }

        public Id3v2Tag Id3v2Tag { get; private set; }

        /// <summary>The next MPEG frame, or null at the end of the file.</summary>
        public Mp3Frame ReadNextFrame()
        {
            return Mp3Frame.LoadFromStream(stream);
        }

        public void Dispose()
        {
            if (stream != null)
            {
                stream.Dispose();
                stream = null;
            }
        }
    }
}
