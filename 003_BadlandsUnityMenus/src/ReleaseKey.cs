using System;
using System.Numerics;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Badlands.Client;

namespace Badlands.Unity.Menus
{
    /// <summary>
    /// The operator's RSA public key. A channel's manifest is checked against it
    /// to decide whether the operator signed it.
    ///
    /// Signatures are PKCS#1 v1.5 over SHA-256. They are verified with
    /// <c>System.Numerics</c> arithmetic rather than a platform RSA provider.
    /// </summary>
    public sealed class ReleaseKey
    {
        /// <summary>
        /// The operator's public key. The modulus and the exponent are each the
        /// base64 of an unsigned big-endian integer.
        /// </summary>
        public const string EmbeddedModulus = "v4R0M2yNDNEuWmkzHPF4uMbSAP+PnP9z/1L6Xpe8PJcJdpBUjUQafg8QV2e8DAQ9FxzCxhFTZpNITX7UgYBGSdD9XGPPSEeoptjFRHcXn9z/3BKcz8od8BuDntlEO9Mp+0rTGB4aStGBx+XYNkRnJIl36tmPLe0dKmB5TCK1UYMWwUw3lDV2zQtkPrhhMgSOA04bjrMjCanm6HPoXAzYlsBKeiAy4FJLOx5JgkabfaKLggVbvkwaiE+GWZUxVcYSmI5fDuaEFxIZPyN0IXmOryOAr5UZIJQDSx0rEg2s/aVweg6Eng452gNP7JtGMNhc4CdCz7zIQHvRYWr1VJtf9cVc52xzPXgMV6ZyI0fcgoJ++ohfpmK+sVxoaL9QFFUfY4XeulJS8y7DyS9cA9luTgdR4PNLUMO/KlyGC8OhjS1UYjFpBNkvOlsJmwnT5t6SdtpJ+6GX7SMeF94ybULb6A85RaMJacbZQUsF2otCgrX2OQ3P3KraKKI9fbjqgKxN";
        public const string EmbeddedExponent = "AQAB";

        // The key's two integers, and the modulus's width in bytes, which is the
        // width of every valid signature.
        readonly BigInteger modulus, exponent;
        readonly int length;

        /// <summary>A key built from two unsigned big-endian integers.</summary>
        public ReleaseKey(byte[] modulus, byte[] exponent)
        {
            if (modulus == null || exponent == null)
                throw new ArgumentNullException(modulus == null ? "modulus" : "exponent");
            this.modulus = Unsigned(modulus);
            this.exponent = Unsigned(exponent);
            if (this.modulus.IsZero || this.exponent.IsZero)
                throw new ArgumentException("an RSA public key has a modulus and an exponent");
            // The modulus's width with leading zero bytes dropped. A 384-byte modulus gives 384,
            // and every signature must be exactly that long.
            length = BigEndian(this.modulus, 0).Length;
        }

        /// <summary>The operator's key as it ships, decoded from the constants above.</summary>
        public static ReleaseKey Embedded { get; } =
            new ReleaseKey(System.Convert.FromBase64String(EmbeddedModulus), System.Convert.FromBase64String(EmbeddedExponent));

        /// <summary>
        /// The payload of a channel's envelope opened under this key. Returns null
        /// for an envelope that cannot be read, or whose signature is not made by
        /// the key.
        /// </summary>
        public byte[] Open(byte[] envelope)
        {
            byte[] payload, signature;
            try
            {
                // Malformed JSON throws here and is caught below, so a bad envelope yields null
                // instead of an exception.
                using var json = JsonDocument.Parse(envelope);
                var root = json.RootElement;
                if (root.ValueKind != JsonValueKind.Object
                    || !root.TryGetProperty("payload", out var p) || p.ValueKind != JsonValueKind.String
                    || !root.TryGetProperty("signature", out var s) || s.ValueKind != JsonValueKind.String)
                    return null;
                // Invalid base64 throws a FormatException, which the catch below turns into null.
                payload = System.Convert.FromBase64String(p.GetString());
                signature = System.Convert.FromBase64String(s.GetString());
            }
            catch (Exception)
            {
                // A torn file or a payload that is not base64 is treated the same
                // way: it is not what was signed.
                return null;
            }
            return Verifies(payload, signature) ? payload : null;
        }

        /// <summary>
        /// Whether a signature over a payload is PKCS#1 v1.5 SHA-256 under this
        /// key. The signature must be less than the modulus. Raised to the public
        /// exponent, it must equal the encoding of the payload's digest, padding
        /// bytes included, byte for byte.
        /// </summary>
        public bool Verifies(byte[] payload, byte[] signature)
        {
            // A signature must be exactly the modulus's width. One whose leading zero bytes were
            // stripped is rejected rather than padded.
            if (payload == null || signature == null || signature.Length != length)
                return false;
            var s = Unsigned(signature);
            // Rejecting values at or above the modulus stops s and s + modulus from both passing
            // for the same payload.
            if (s >= modulus)
                return false;
            // ModPow's result is below the modulus, so padding it on the left to the width lines
            // its bytes up with the expected encoding.
            var recovered = BigEndian(BigInteger.ModPow(s, exponent, modulus), length);
            var expected = Encoded(Sha256(payload));
            if (expected == null)
                return false;
            // Every byte is compared without an early exit, so the time taken does not depend on
            // where the first differing byte is.
            int difference = 0;
            for (int i = 0; i < length; i++)
                difference |= recovered[i] ^ expected[i];
            return difference == 0;
        }

        byte[] Encoded(byte[] digest)
        {
            var infoLength = Sha256DigestInfo.Length + digest.Length;
            // The 11 bytes are 00 01 … 00, plus at least eight 0xff bytes. With SHA-256,
            // infoLength is 19 + 32 = 51, so the modulus must be at least 62 bytes wide.
            if (length < infoLength + 11)
                return null;

            // 00 01 ff ... ff 00 || DigestInfo
            var encoded = new byte[length];
            // Byte 0 stays zero, which keeps the encoded value below the modulus.
            encoded[1] = 1;
            // The 0xff run stops one byte short of DigestInfo, so the byte at length - infoLength
            // - 1 stays the zero separator.
            for (int i = 2; i < length - infoLength - 1; i++)
                encoded[i] = 0xff;
            System.Buffer.BlockCopy(Sha256DigestInfo, 0, encoded, length - infoLength, Sha256DigestInfo.Length);
            // The digest fills the last 32 bytes, directly after the 19 DigestInfo bytes.
            System.Buffer.BlockCopy(digest, 0, encoded, length - digest.Length, digest.Length);
            return encoded;
        }

        /// <summary>DER of 'DigestInfo' for SHA-256.</summary>
        static readonly byte[] Sha256DigestInfo =
        {
            0x30, 0x31, 0x30, 0x0d, 0x06, 0x09, 0x60, 0x86, 0x48, 0x01, 0x65, 0x03, 0x04, 0x02, 0x01, 0x05, 0x00, 0x04, 0x20
        };

        static byte[] Sha256(byte[] bytes)
        {
            using IncrementalHash hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
            hash.AppendData(bytes);
            return hash.GetHashAndReset();
        }

        // 'BigInteger' is two's complement and little-endian. An unsigned
        // quantity is therefore its bytes reversed, with a zero high byte added
        // so that the value is never negative.
        static BigInteger Unsigned(byte[] bigEndian)
        {
            // The extra last element stays zero and becomes the high byte, so the value is never
            // negative.
            var littleEndian = new byte[bigEndian.Length + 1];
            for (int i = 0; i < bigEndian.Length; i++)
                littleEndian[i] = bigEndian[bigEndian.Length - 1 - i];
            return new BigInteger(littleEndian);
        }

        // The unsigned big-endian bytes of a value, without the sign byte,
        // padded on the left with zeroes to at least the given width.
        static byte[] BigEndian(BigInteger value, int width)
        {
            var littleEndian = value.ToByteArray();
            int count = littleEndian.Length;
            while (count > 0 && littleEndian[count - 1] == 0) count--;
            var be = new byte[Math.Max(width, count)];
            for (int i = 0; i < count; i++)
                be[be.Length - 1 - i] = littleEndian[i];
            return be;
        }
    }
}
