// Stand-in for the decoder of the embedded string table. The encoding of the product's strings is
// not in the sources, and the project ships a blank placeholder resource in its place, so this
// returns the stream's bytes unchanged and every entry reads as the empty string.
using System.IO;

namespace Embedded
{
    internal static class ResourceBytes
    {
        internal static byte[] Decrypt(long key, Stream stream)
        {
            using (MemoryStream buffer = new MemoryStream())
            {
                stream.CopyTo(buffer);
                return buffer.ToArray();
            }
        }
    }
}
