/*
 * Encrypts and decrypts strings with AES-256 in CBC mode, using a key bound to the running
 * machine. The key comes from PBKDF2 over a fixed passphrase, salted with a string built from six
 * BIOS properties read through WMI. That BIOS string is read once, on first use of the type, and
 * kept in hddId, so Encrypt and Decrypt on one machine share a key. Text encrypted on one machine
 * cannot be read back on another whose BIOS data differ.
 */
using System;
using System.Text;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Windows.Forms;
using System.Collections.Concurrent;
using System.Management;


namespace DatabaseSynchronizer
{
    public class Activation
    {
        private static readonly string EncryptionKey = "<encryption-key>";
        /// <summary>
        /// Static initializers run in textual order, so this WMI query runs during type
        /// initialization; an exception from the query surfaces as a TypeInitializationException on
        /// first use of the class.
        /// </summary>
        private static readonly string hddId = biosId();
        private static readonly string EncryptAndDecryptSalt = "<iv-placeholder>";


        /// <summary>
        /// Returns the property of the first instance whose read does not throw, with a null value
        /// read as an empty string; with no instances, or with every read throwing, the result is
        /// empty.
        /// </summary>
        public static string identifier(string wmiClass, string wmiProperty)
        {
            string result = "";
            System.Management.ManagementClass mc = new System.Management.ManagementClass(wmiClass);
            System.Management.ManagementObjectCollection moc = mc.GetInstances();
            foreach (System.Management.ManagementObject mo in moc)
            {
                if (result == "")
                {
                    try
                    {
                        result = (mo[wmiProperty] ?? "").ToString();
                        break;
                    }
                    catch
                    {
                    }
                }
            }
            return result;
        }

        //Main Methods
        public static string biosId()
        {
            // The values are joined without separators, so "AB" + "C" and "A" + "BC" give the same
            // string, and the same key.
            return identifier("Win32_BIOS", "Manufacturer")
                    + identifier("Win32_BIOS", "Name")
                    + identifier("Win32_BIOS", "IdentificationCode")
                    + identifier("Win32_BIOS", "SerialNumber")
                    + identifier("Win32_BIOS", "ReleaseDate")
                    + identifier("Win32_BIOS", "Version");
        }

        public static string Encrypt(string plainText)
        {
            byte[] plainTextBytes = Encoding.UTF8.GetBytes(plainText);
            // Rfc2898DeriveBytes needs a salt of at least 8 bytes, so a BIOS string shorter than
            // that makes this throw; 32 bytes selects a 256-bit key, and the IV bytes must match
            // the 16-byte block size.
            byte[] keyBytes = new Rfc2898DeriveBytes(EncryptionKey, Encoding.ASCII.GetBytes(hddId)).GetBytes(32);
            // Zero padding fills the last block with zero bytes and adds none when the input
            // already fills whole blocks: a 20-byte plaintext becomes 32 cipher bytes, which is 44
            // Base64 characters.
            var symmetricKey = new RijndaelManaged { Mode = CipherMode.CBC, Padding = PaddingMode.Zeros };
            var encryptor = symmetricKey.CreateEncryptor(keyBytes, Encoding.ASCII.GetBytes(EncryptAndDecryptSalt));
            byte[] cipherTextBytes;

            using (var memoryStream = new MemoryStream())
            {
                using (var cryptoStream = new CryptoStream(memoryStream, encryptor, CryptoStreamMode.Write))
                {
                    cryptoStream.Write(plainTextBytes, 0, plainTextBytes.Length);
                    cryptoStream.FlushFinalBlock();
                    cipherTextBytes = memoryStream.ToArray();
                    cryptoStream.Close();
                }
                memoryStream.Close();
            }
            return Convert.ToBase64String(cipherTextBytes);
        }


        public static string Decrypt(string encryptedText)
        {
            byte[] cipherTextBytes = Convert.FromBase64String(encryptedText);
            byte[] KeyBytes = new Rfc2898DeriveBytes(EncryptionKey, Encoding.ASCII.GetBytes(hddId)).GetBytes(32);
            // Padding None is needed because Encrypt padded with zeros, which a padding check
            // would reject; the TrimEnd below strips those zeros, so a plaintext that itself ended
            // in NUL characters comes back shorter. A wrong key yields garbage rather than an
            // exception.
            var symmetricKey = new RijndaelManaged() { Mode = CipherMode.CBC, Padding = PaddingMode.None };
            var decryptor = symmetricKey.CreateDecryptor(KeyBytes, Encoding.ASCII.GetBytes(EncryptAndDecryptSalt));
            var memoryStream = new MemoryStream(cipherTextBytes);
            var cryptoStream = new CryptoStream(memoryStream, decryptor, CryptoStreamMode.Read);
            // Decrypted bytes never outnumber cipher bytes, so a buffer of the cipher length is
            // enough.
            byte[] plainTextBytes = new byte[cipherTextBytes.Length];

            int decryptedByteCount = cryptoStream.Read(plainTextBytes, 0, plainTextBytes.Length);
            memoryStream.Close();
            cryptoStream.Close();

            return Encoding.UTF8.GetString(plainTextBytes, 0, decryptedByteCount).TrimEnd("\0".ToCharArray());


        }
    }
}
