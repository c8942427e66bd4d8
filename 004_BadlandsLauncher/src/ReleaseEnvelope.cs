using System.IO;
using System.Reflection;
using System.Security.Cryptography;            // RSA, RSACng, HashAlgorithmName
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Badlands.Launcher
{
    /// <summary>The signed release announcement, and the key it is signed with.</summary>
    /// <remarks>
    /// Pure: no file, no network, no registry, so the launcher's trust decision is
    /// the test's to make - including with a public key that is not the shipping
    /// one, since this assembly cannot carry a second copy of that one.
    /// </remarks>
    internal static class ReleaseEnvelope
    {
        public const string PublicKeyResource = "release-key.public.xml";

        /// <summary>The payload's bytes; null for anything not signed with this key.</summary>
        /// <remarks>
        /// Parsed with Newtonsoft, because the arithmetic is the whole point: the
        /// bytes signed here must be the bytes the feed reader sees - which
        /// System.Text.Json's raw offsets are not, once the file is indented and
        /// the two disagree on escaping.
        /// </remarks>
        public static byte[] Open(byte[] envelope, RSA key)
        {
            byte[] data, signature;
            try
            {
                // The decoder is strict UTF-8 and throws on bad bytes. That exception is caught
                // below and treated as "not an envelope".
                var parsed = JObject.Parse(new UTF8Encoding(false, true).GetString(envelope));
                // Both fields must be JSON strings. A number, an object or a missing field returns
                // null rather than throwing.
                if (!(parsed["payload"] is JValue { Type: JTokenType.String } raw) ||
                    !(parsed["signature"] is JValue { Type: JTokenType.String } carried))
                    return null;                                              /* not an envelope */

                data = System.Convert.FromBase64String((string)raw.Value);
                signature = System.Convert.FromBase64String((string)carried.Value);
            }
            catch (System.Exception ex) when (ex is JsonException || ex is System.FormatException || ex is DecoderFallbackException)
            {
                return null;                                                  /* not an envelope */
            }

            // Verification runs over the decoded payload bytes themselves, so the payload returned
            // is exactly what was signed: SHA-256 with PKCS#1 v1.5 padding.
            return key.VerifyData(data, signature, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1) ? data : null;
        }

        /// <summary>The key this launcher was built with.</summary>
        public static RSA EmbeddedKey()
        {
            // The lookup is by the exact manifest name. Any namespace prefix the build adds would
            // make this return null.
            using (var resource = typeof(ReleaseEnvelope).Assembly.GetManifestResourceStream(PublicKeyResource))
            {
                if (resource == null)
                    throw new System.InvalidOperationException("the launcher was built without " + PublicKeyResource);
                using (var reader = new StreamReader(resource, Encoding.UTF8))
                    return FromXml(reader.ReadToEnd());
            }
        }

        public static RSA FromXml(string xml)
        {
            // The caller owns the returned key and is responsible for disposing it.
            var key = new RSACng();
            key.FromXmlString(xml);
            return key;
        }
    }
}
