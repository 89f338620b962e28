using LogWrapper;
using System;
using System.IO;
using System.Reflection.PortableExecutable;
using System.Security.Cryptography.Pkcs;

namespace utilities
{
    public static class Utils
    {
        /// <summary>
        /// True when this library was built in the Release configuration, false in Debug.
        /// </summary>
        public static bool IsReleaseBuild()
        {
#if DEBUG
            return false;
#else
            return true;
#endif
        }

        /// <summary>
        /// True only when the file carries an Authenticode signature, valid over its signed data,
        /// whose signer certificate's subject names Torritix. An unsigned, unreadable or missing
        /// file gives false.
        /// </summary>
        /// <param name="file"></param>
        public static bool IsSignedByTorritix(string file)
        {
            try
            {
                byte[] image = File.ReadAllBytes(file);
                using (PEReader peReader = new PEReader(new MemoryStream(image)))
                {
                    // The certificate table's address is a file offset. Its first entry is a
                    // WIN_CERTIFICATE: a 4-byte length that counts the 8-byte header, then the
                    // PKCS#7 signed data.
                    DirectoryEntry certificateTable = peReader.PEHeaders.PEHeader.CertificateTableDirectory;
                    if (certificateTable.Size <= 8)
                    {
                        Logger.Error(file + " has no Authenticode signature");
                        return false;
                    }
                    int start = certificateTable.RelativeVirtualAddress;
                    SignedCms signature = new SignedCms();
                    signature.Decode(image[(start + 8)..(start + BitConverter.ToInt32(image, start))]);
                    signature.CheckSignature(true);
                    return signature.SignerInfos[0].Certificate.Subject.Contains("Torritix");
                }
            }
            catch (Exception ex)
            {
                Logger.Error("Signature check of " + file + " failed with exception: " + ex.Message);
                return false;
            }
        }
    }
}
