/*
 * Parses a base64 licence into a data block and a signature, then unpacks the data block into
 * type, count, expiry and fingerprint. Any failure, including an expiry that DateTime.Parse
 * rejects, leaves the constructor as an InvalidLicenceException, so a constructed instance has
 * every property set. ToString gives back the original text.
 */
using System;
using System.IO;
using System.Text;

namespace Solrotia.MIPPluginCommons.Licence {
    /// <summary>
    /// A licence as base64 text. Its bytes (little-endian lengths):
    /// [int data length][data][int signature length][signature], where data is
    /// [int licence type][int number of licences][int n][expiry date, n ASCII bytes][int m][fingerprint, m UTF-8 bytes].
    /// The signature covers the data (<see cref="DataHash"/>).
    /// </summary>
    public class Base64Licence {
        private readonly byte[] _bytes;

        public LicenceType LicenceType { get; }
        public int NumLicences { get; }
        public byte[] ExpiryDate { get; }
        public byte[] Fingerprint { get; }
        /// <summary>
        /// Holds the raw data block itself, the first block read, and not a digest of it; no
        /// hashing happens in this class.
        /// </summary>
        public byte[] DataHash { get; }
        public byte[] Signature { get; }

        public DateTime ExpiryDateDateTime {
            get {
                return DateTime.Parse(Encoding.ASCII.GetString(ExpiryDate));
            }
        }

        public string FingerprintAsString {
            get {
                return Encoding.UTF8.GetString(Fingerprint);
            }
        }

        public Base64Licence(string base64) {
            try {
                _bytes = Convert.FromBase64String(base64);
                using (BinaryReader reader = new BinaryReader(new MemoryStream(_bytes))) {
                    DataHash = ReadBlock(reader);
                    Signature = ReadBlock(reader);
                }
                using (BinaryReader reader = new BinaryReader(new MemoryStream(DataHash))) {
                    LicenceType = (LicenceType)reader.ReadInt32();
                    NumLicences = reader.ReadInt32();
                    ExpiryDate = ReadBlock(reader);
                    Fingerprint = ReadBlock(reader);
                }
                // Reads the expiry once so that a date DateTime.Parse cannot read fails here,
                // during construction, and not later when the expiry is used.
                _ = ExpiryDateDateTime;
            }
            catch (Exception e) when (!(e is InvalidLicenceException)) {
                // Wraps other failures, such as bad base64 or the stream ending inside a length
                // field; because of the filter, ReadBlock's own InvalidLicenceException passes
                // through unwrapped.
                throw new InvalidLicenceException("Malformed licence: " + e.Message);
            }
        }

        private static byte[] ReadBlock(BinaryReader reader) {
            int length = reader.ReadInt32();
            byte[] block = reader.ReadBytes(length);
            // ReadBytes returns fewer bytes at the end of the stream instead of throwing, so a
            // declared length of 100 with only 40 bytes left is caught here.
            if (length < 0 || block.Length != length) {
                throw new InvalidLicenceException("Malformed licence!");
            }
            return block;
        }

        public override string ToString() {
            return Convert.ToBase64String(_bytes);
        }
    }
}
