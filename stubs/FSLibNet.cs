// Stand-in for the maker's FSLibNet library, which cannot be had: writes a named data stream of a
// file. On NTFS that is the alternate data stream "file:stream"; on this machine it is a file of
// that name beside the file.

#region Using directives

using System.IO;

#endregion

namespace FSLibNet
{
    /// <summary>Named data streams of a file.</summary>
    public static class AlternativeDataStreams
    {
        public static void WriteStream(string fileName, string streamName, string data)
        {
            File.WriteAllText(fileName + ":" + streamName, data);
        }
    }
}
