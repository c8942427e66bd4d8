using System;
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using Badlands.WebClient;

namespace Badlands.Unity.Menus
{
    /// <summary>
    /// The Player's login session, kept on the device between launches.
    ///
    /// Without it every launch of the client asks for the Player's sign in again. The vault keeps
    /// the session's token and expiry between them, encrypted, and the client reads them back the
    /// next time it opens; a vault that will not open is treated as no session at all, so a replaced
    /// or corrupted record simply means signing in once more.
    ///
    /// The session is a secret until it expires, because anyone holding its token is the Player for
    /// its whole life: the encryption keeps the record from being read off the device directly.
    /// </summary>
    public sealed class SessionVault
    {
        /// <summary>The record's version: a record written by another shape is not read as this one.</summary>
        public const byte Version = 1;

        /// <summary>
        /// How many times the device's identifier is stretched before the keys are taken from it.
        /// </summary>
        public const int Iterations = 100000;

        /// <summary>The record's layout: version, salt, IV, tag, ciphertext.</summary>
        const int SaltLength = 16;
        /// <summary>
        /// The IV is 16 bytes, one AES block.
        /// </summary>
        const int IvLength = 16;
        /// <summary>
        /// The tag is 32 bytes, the size of an HMAC-SHA256 output. The key is 32 bytes, which makes
        /// AES-256.
        /// </summary>
        const int MacLength = 32;
        const int KeyLength = 32;

        readonly string deviceIdentifier;

        /// <param name="deviceIdentifier">
        /// A stable identifier of the device, by which the session is bound to it: a record copied
        /// to another machine does not open there.
        /// </param>
        public SessionVault(string deviceIdentifier)
        {
            // The identifier is the only secret the keys come from, so an empty one is refused
            // here rather than producing a key anyone could derive.
            if (string.IsNullOrEmpty(deviceIdentifier))
            {
                throw new ArgumentException("a session vault needs a device identifier to derive its key from", nameof(deviceIdentifier));
            }
            this.deviceIdentifier = deviceIdentifier;
        }

        /// <summary>Encrypts a session into a record the device alone can read back, as text.</summary>
        public string Seal(WebSession session)
        {
            if (session == null) throw new ArgumentNullException(nameof(session));

            // A new salt and IV on every seal means sealing the same session twice gives two
            // different records.
            var salt = Random(SaltLength);
            var iv = Random(IvLength);
            var plain = Encoding.UTF8.GetBytes(
                session.ExpiresAt.ToString("O", CultureInfo.InvariantCulture) + "\n" + session.Token);

            byte[] cipher;
            byte[] macKey;
            using (var derived = Derive(salt))
            {
                // Both keys come from one derivation stream, read in order: first the encryption
                // key, then the mac key. Open must read them in the same order.
                var encryptionKey = derived.GetBytes(KeyLength);
                macKey = derived.GetBytes(KeyLength);
                using (var aes = Aes.Create())
                using (var encryptor = aes.CreateEncryptor(encryptionKey, iv))
                {
                    cipher = encryptor.TransformFinalBlock(plain, 0, plain.Length);
                }
                Array.Clear(encryptionKey, 0, encryptionKey.Length);
            }
            Array.Clear(plain, 0, plain.Length);

            // Layout: [0] version, [1..16] salt, [17..32] IV, [33..64] tag, [65..] ciphertext. For
            // example, a 48-byte ciphertext gives a 113-byte record.
            var blob = new byte[1 + SaltLength + IvLength + MacLength + cipher.Length];
            blob[0] = Version;
            Buffer.BlockCopy(salt, 0, blob, 1, SaltLength);
            Buffer.BlockCopy(iv, 0, blob, 1 + SaltLength, IvLength);
            // The tag's place is still all zeroes at this point, and that is what the mac is taken
            // over.
            Buffer.BlockCopy(cipher, 0, blob, 1 + SaltLength + IvLength + MacLength, cipher.Length);
            // The mac covers everything either side of itself, so a changed version, salt, IV or
            // ciphertext is detected rather than amounting to a different session by accident.
            Buffer.BlockCopy(Mac(macKey, blob, cipher.Length), 0, blob, 1 + SaltLength + IvLength, MacLength);
            Array.Clear(macKey, 0, macKey.Length);

            return Convert.ToBase64String(blob);
        }

        /// <summary>The session a sealed record holds, or <c>null</c> when the record will not open.</summary>
        public WebSession Open(string blob)
        {
            if (string.IsNullOrEmpty(blob)) return null;

            byte[] record;
            try
            {
                record = Convert.FromBase64String(blob);
            }
            catch (FormatException)
            {
                return null;
            }

            var header = 1 + SaltLength + IvLength + MacLength;
            // A record no longer than the header has no ciphertext. A different version byte is
            // refused before any key is derived.
            if (record.Length <= header || record[0] != Version) return null;

            var salt = new byte[SaltLength];
            var iv = new byte[IvLength];
            var mac = new byte[MacLength];
            var cipher = new byte[record.Length - header];
            Buffer.BlockCopy(record, 1, salt, 0, SaltLength);
            Buffer.BlockCopy(record, 1 + SaltLength, iv, 0, IvLength);
            Buffer.BlockCopy(record, 1 + SaltLength + IvLength, mac, 0, MacLength);
            Buffer.BlockCopy(record, header, cipher, 0, cipher.Length);

            byte[] plain;
            using (var derived = Derive(salt))
            {
                var encryptionKey = derived.GetBytes(KeyLength);
                var macKey = derived.GetBytes(KeyLength);
                // The tag is taken over the record in the same form Seal wrote it: the tag's place
                // blanked, the salt, the IV and the ciphertext.
                Array.Clear(record, 1 + SaltLength + IvLength, MacLength);
                var expected = Mac(macKey, record, cipher.Length);
                Array.Clear(macKey, 0, macKey.Length);
                // A mismatch returns before any decryption, so a tampered ciphertext never reaches
                // the padding check.
                if (!SameBytes(mac, expected))
                {
                    Array.Clear(encryptionKey, 0, encryptionKey.Length);
                    return null;
                }

                try
                {
                    using (var aes = Aes.Create())
                    using (var decryptor = aes.CreateDecryptor(encryptionKey, iv))
                    {
                        plain = decryptor.TransformFinalBlock(cipher, 0, cipher.Length);
                    }
                }
                catch (CryptographicException)
                {
                    // A record that will not decrypt holds no session.
                    return null;
                }
                finally
                {
                    Array.Clear(encryptionKey, 0, encryptionKey.Length);
                }
            }

            var text = Encoding.UTF8.GetString(plain);
            Array.Clear(plain, 0, plain.Length);
            var divider = text.IndexOf('\n');
            // The first newline divides the expiry from the token. A record with no divider, an
            // empty expiry or an empty token is refused.
            if (divider <= 0 || divider == text.Length - 1) return null;

            // Expects the round-trip "O" format that Seal wrote. Anything that will not parse is
            // treated as no session.
            if (!DateTimeOffset.TryParse(text.Substring(0, divider), CultureInfo.InvariantCulture,
                DateTimeStyles.RoundtripKind, out var expiresAt)) return null;

            return new WebSession(text.Substring(divider + 1), expiresAt);
        }

        /// <summary>
        /// PBKDF2 with SHA-256 at 100000 iterations. Every Seal and Open pays this cost.
        /// </summary>
        Rfc2898DeriveBytes Derive(byte[] salt) =>
            new Rfc2898DeriveBytes(deviceIdentifier, salt, Iterations, HashAlgorithmName.SHA256);

        /// <summary>
        /// An HMAC over the record's header, salt, IV and ciphertext. The tag's own length is
        /// included as zeroes where the tag sits, so Seal and Open hash exactly the same bytes.
        /// </summary>
        static byte[] Mac(byte[] key, byte[] blobWithBlankTag, int cipherLength)
        {
            using (var hmac = new HMACSHA256(key))
            {
                return hmac.ComputeHash(blobWithBlankTag, 0, 1 + SaltLength + IvLength + MacLength + cipherLength);
            }
        }

        /// <summary>Compares two byte runs without stopping at the first byte that differs.</summary>
        static bool SameBytes(byte[] a, byte[] b)
        {
            // Sums the differences over every byte, so the time taken does not show how many
            // leading bytes matched.
            if (a.Length != b.Length) return false;
            var difference = 0;
            for (var i = 0; i < a.Length; i++)
            {
                difference |= a[i] ^ b[i];
            }
            return difference == 0;
        }

        static byte[] Random(int length)
        {
            var bytes = new byte[length];
            using (var generator = RandomNumberGenerator.Create())
            {
                generator.GetBytes(bytes);
            }
            return bytes;
        }
    }
}
