/*
 * Detects an MP4 by peeking at the first eight bytes for an ftyp box header and then restoring the
 * stream position, so the caller can keep reading from where it was; streams that cannot seek
 * return false.
 */
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;

namespace DLPlayer
{
    // http://mospaper.com/file-format-mp4/
    public static class MP4File
    {
        public static bool IsMP4File(Stream stream)
        {
            if (stream.CanSeek)
            {
                long pos = stream.Position;
                byte[] test_head = { 0, 0, 0, 0, (byte)'f', (byte)'t', (byte)'y', (byte)'p' };
                byte[] head = new byte[8];
                int size = stream.Read(head, 0, test_head.Length);
                stream.Seek(pos, SeekOrigin.Begin);
                // A short read fails; bytes 0 to 2 must be zero and bytes 4 to 7 must spell ftyp,
                // while byte 3, the low byte of the box size, may be anything.
                if (       size == test_head.Length
                    && head[0] == test_head[0]
                    && head[1] == test_head[1]
                    && head[2] == test_head[2]
                    && head[4] == test_head[4]
                    && head[5] == test_head[5]
                    && head[6] == test_head[6]
                    && head[7] == test_head[7]
                   )
                {
                    return true;
                }
            }
            return false;
        }
    }
}
