using System;
using System.Text;
using System.Security.Cryptography;
using System.IO;


namespace CSEncryptDecrypt
{
    /// <summary>
    /// Encrypts and decrypts files with DES. One Latin1 key string supplies the bytes for both the
    /// key and the IV.
    /// </summary>
    static class EncryptDecrypt
    {
        /// <summary>
        /// The ZeroMemory API sets the memory to 0. This is much better and secure than setting the value to null.
        /// </summary>
        /// <param name="Destination">Char pointer to be set to zero</param>
        /// <param name="Length">How many chars should be set to zero</param>
        [System.Runtime.InteropServices.DllImport("KERNEL32.DLL", EntryPoint = "RtlZeroMemory")]
        public static extern bool ZeroMemory(IntPtr Destination, int Length);

        /// <summary>
        /// To encrypt and decrypt a key
        /// </summary>
        /// <returns>Key</returns>
        public static string GenerateKey()
        {
            // Latin1 maps each byte 0-255 to exactly one char and back, so the key bytes survive
            // the trip through a string unchanged.
            Encoding textConverter = Encoding.Latin1;
            DESCryptoServiceProvider desCrypto = (DESCryptoServiceProvider)DESCryptoServiceProvider.Create();

            // DES keys are 8 bytes, so the returned string is always 8 chars long and is meant to
            // be passed back as sKey.
            return textConverter.GetString(desCrypto.Key);
        }

        /// <summary>
        /// To encrypt a File
        /// </summary>
        /// <param name="sInputFilename">File path to be encrypted</param>
        /// <param name="sOutputFilename">Encrypted file path </param>
        /// <param name="sKey">Key for encryption</param>
        public static void EncryptFile(string sInputFilename, string sOutputFilename, string sKey)
        {
            using FileStream fsInput = new FileStream(sInputFilename,
                                      FileMode.Open,
                                      FileAccess.Read);

            using FileStream fsEncrypted = new FileStream(sOutputFilename,
                                              FileMode.Create,
                                              FileAccess.Write);
            // sKey must encode to exactly 8 bytes under Latin1. Otherwise setting Key or IV below
            // throws.
            DESCryptoServiceProvider DES = new DESCryptoServiceProvider();

            //A 64 bit key and IV is required for this provider.
            //Set secret key For DES algorithm.
            DES.Key = Encoding.Latin1.GetBytes(sKey);

            //Set initialization vector.
            DES.IV = Encoding.Latin1.GetBytes(sKey);

            //Create DES encryptor from this instance
            ICryptoTransform desencrypt = DES.CreateEncryptor();

            //Create crypto stream set to read and do encryption
            CryptoStream cryptostream = new CryptoStream(fsEncrypted,
                                                        desencrypt,
                                                        CryptoStreamMode.Write);

            // The whole input file is held in memory at once, in a buffer sized to the file
            // length.
            byte[] bytearrayinput = new byte[fsInput.Length];
            fsInput.Read(bytearrayinput, 0, bytearrayinput.Length);
            // The final padded block is written only when cryptostream is closed below. That close
            // must therefore come before the output file is closed, or the output is cut short.
            cryptostream.Write(bytearrayinput, 0, bytearrayinput.Length);

            //Must close both files
            cryptostream.Close();
            fsInput.Close();
            fsEncrypted.Close();
        }

        /// <summary>
        /// To decrypt a file.
        /// </summary>
        /// <param name="sInputFilename">Encrypted file location</param>
        /// <param name="sKey">Key to decrypt the file</param>
        public static MemoryStream DecryptFile(string sInputFilename, string sKey)
        {
            // The key must be the same 8-char string used by EncryptFile, because it also rebuilds
            // the IV.
            DESCryptoServiceProvider DES = new DESCryptoServiceProvider();
            //Set Key
            DES.Key = Encoding.Latin1.GetBytes(sKey);

            //set initialization vector
            DES.IV = Encoding.Latin1.GetBytes(sKey);

            // This sets the starting capacity at 800,000 bytes. The stream still grows past it
            // when needed.
            MemoryStream memoryOutput = new MemoryStream(800 * 1000);

            //Create File Stream object instance for reading the file
            using FileStream fsRead = new FileStream(sInputFilename,
                                               FileMode.Open,
                                               FileAccess.Read);
            //Create DES Decryptor instant from this instance
            ICryptoTransform desdecrypt = DES.CreateDecryptor();

            //set up to stream-read the encrypted file
            using CryptoStream decrystream = new CryptoStream(fsRead,
                                                        desdecrypt,
                                                        CryptoStreamMode.Read);

            //convert Stream object to StreamReader object

            StreamWriter swWriter = new StreamWriter(memoryOutput);
            // The plaintext is decoded as text and re-encoded by StreamWriter, so this is meant
            // for text files. A wrong key or corrupt data usually throws here while the padding is
            // removed.
            swWriter.Write(new StreamReader(decrystream).ReadToEnd());
            // Flush is needed first so every written byte is in memoryOutput before the rewind.
            swWriter.Flush();

            // Rewind so the caller reads from the start. The caller owns the returned stream and
            // must dispose it.
            memoryOutput.Seek(0, SeekOrigin.Begin);
            return memoryOutput;
        }
        /// <summary>
        /// To decrypt a text file
        /// </summary>
        /// <param name="sInputFilename">Input file location</param>
        /// <param name="sOutputFilename">Decrypted file location</param>
        /// <param name="sKey">Key to decrypt the file</param>
        public static void DecryptFile(string sInputFilename, string sOutputFilename, string sKey)
        {
            // The key must match the one used for encryption. An existing output file is
            // overwritten.
            DESCryptoServiceProvider DES = new DESCryptoServiceProvider();
            //Set Key
            DES.Key = Encoding.Latin1.GetBytes(sKey);

            //set initialization vector
            DES.IV = Encoding.Latin1.GetBytes(sKey);

            //Create File Stream object instance for reading the file
            using FileStream fsRead = new FileStream(sInputFilename,
                                               FileMode.Open,
                                               FileAccess.Read);
            //Create DES Decryptor instant from this instance
            ICryptoTransform desdecrypt = DES.CreateDecryptor();

            //set up to stream-read the encrypted file
            using CryptoStream decrystream = new CryptoStream(fsRead,
                                                        desdecrypt,
                                                        CryptoStreamMode.Read);
            //convert Stream object to StreamReader object
            using StreamWriter fsDecrypted = new StreamWriter(sOutputFilename);
            // Decrypted bytes go through a text reader and writer, so only text content is
            // reproduced.
            fsDecrypted.Write(new StreamReader(decrystream).ReadToEnd());
            fsDecrypted.Flush();
            fsDecrypted.Close();
        }
    }
}
