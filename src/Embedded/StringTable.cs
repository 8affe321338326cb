/*
 * Reads an embedded resource once into a shared byte array and serves strings out of it by byte
 * offset. The static constructor loads the bytes before any call to GetString, which reads a
 * length prefix at the offset and then decodes that many bytes as UTF-16.
 */
using System;
using System.IO;
using System.Reflection;
using System.Text;

namespace Embedded
{
    internal class StringTable
    {
        /// <summary>
        /// Filled once by the static constructor. Every GetString offset indexes into this array.
        /// </summary>
        internal static readonly byte[] ResourceBytes;

        static StringTable()
        {
            if (ResourceBytes == null)
            {
                string resourceName = "RGF0YWJhc2VTeW5jaHJvbml6ZXIk";
                byte[] nameBytes = Convert.FromBase64String(resourceName);
                resourceName = Encoding.UTF8.GetString(nameBytes, 0, nameBytes.Length);
                // The stream and the key 97L go to Embedded.ResourceBytes.Decrypt, and its
                // returned array becomes the table.
                Stream stream = Assembly.GetExecutingAssembly().GetManifestResourceStream(resourceName);
                ResourceBytes = Embedded.ResourceBytes.Decrypt(97L, stream);
            }
        }

        /// <summary>
        /// The lead byte picks the prefix size: 0xxxxxxx holds a length of 0 to 127 in one byte,
        /// 10xxxxxx holds a 14-bit length in two bytes, and 11xxxxxx holds a 30-bit length in four
        /// bytes. For example, bytes 0x81 0x02 give (0x01&lt;&lt;8)|0x02 = 258 bytes, which is 129
        /// UTF-16 characters, starting at offset+2.
        /// </summary>
        internal static string GetString(int offset)
        {
            int length;
            int lead = ResourceBytes[offset];
            if ((lead & 0x80) == 0)
            {
                length = lead;
                offset += 1;
            }
            else if ((lead & 0x40) == 0)
            {
                length = ((lead & 0x7F) << 8) | ResourceBytes[offset + 1];
                offset += 2;
            }
            else
            {
                length = ((lead & 0x3F) << 24)
                    | (ResourceBytes[offset + 1] << 16)
                    | (ResourceBytes[offset + 2] << 8)
                    | ResourceBytes[offset + 3];
                offset += 4;
            }
            if (length < 1)
            {
                return string.Empty;
            }
            string value = Encoding.Unicode.GetString(ResourceBytes, offset, length);
            // Interning makes repeated lookups of equal text return one shared instance.
            return string.Intern(value);
        }
    }
}
