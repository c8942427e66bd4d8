/*
 * Tests ReleaseEnvelope.Open. It takes the bytes of a JSON envelope holding a base64 payload and a
 * base64 signature, and returns the payload's bytes only when the signature verifies under the
 * given RSA key. Otherwise it returns null. Signed builds such envelopes and is also used by the
 * feed and updater tests. The cases are the right key, an altered payload, another key, and inputs
 * that are not envelopes at all.
 */
using System;
using System.Security.Cryptography;
using System.Text;
using Badlands.Launcher;
using Xunit;

namespace Badlands.Launcher.Tests
{
    public class ReleaseEnvelopeTests
    {
        // One key per test class: classes run in parallel, and Mono's RSA is not to be shared across threads.
        private static readonly RSA Key = RSA.Create(2048);

        /// <summary>A release envelope over the payload, signed with the key.</summary>
        internal static byte[] Signed(string payload, RSA key)
        {
            var data = Encoding.UTF8.GetBytes(payload);
            // The signature covers the payload's raw UTF-8 bytes and not their base64 text, so
            // Open has to verify against the decoded bytes. It uses RSA PKCS#1 v1.5 over SHA-256.
            var signature = key.SignData(data, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
            // The envelope is written by hand with newlines and indentation, so Open must accept
            // ordinary formatted JSON.
            return Encoding.UTF8.GetBytes("{\n  \"payload\": \"" + Convert.ToBase64String(data) + "\",\n  \"signature\": \"" + Convert.ToBase64String(signature) + "\"\n}");
        }

        [Fact]
        public void OpensAnEnvelopeSignedWithTheKey()
        {
            var payload = Encoding.UTF8.GetString(ReleaseEnvelope.Open(Signed("{\"Assets\":[]}", Key), Key));
            Assert.Equal("{\"Assets\":[]}", payload);
        }

        [Fact]
        public void RefusesAChangedPayload()
        {
            var envelope = Encoding.UTF8.GetString(Signed("{\"Assets\":[]}", Key));
            // Replaces the base64 payload with another one but keeps the old signature, so the
            // signature no longer covers what is inside.
            var changed = envelope.Replace(Convert.ToBase64String(Encoding.UTF8.GetBytes("{\"Assets\":[]}")),
                                           Convert.ToBase64String(Encoding.UTF8.GetBytes("{\"Assets\":[{}]}")));
            Assert.Null(ReleaseEnvelope.Open(Encoding.UTF8.GetBytes(changed), Key));
        }

        [Fact]
        public void RefusesAnEnvelopeSignedWithAnotherKey()
        {
            using (var other = RSA.Create(2048))
                Assert.Null(ReleaseEnvelope.Open(Signed("{\"Assets\":[]}", other), Key));
        }

        /// <summary>
        /// The cases are a missing signature, a payload that is a number, a payload that is not
        /// base64, and text that is not JSON. Each of these makes Open return null instead of
        /// throwing.
        /// </summary>
        [Theory]
        [InlineData("{\"payload\":\"e30=\"}")]
        [InlineData("{\"payload\":1,\"signature\":\"AA==\"}")]
        [InlineData("{\"payload\":\"not base64\",\"signature\":\"AA==\"}")]
        [InlineData("not json")]
        public void WhatIsNotAnEnvelopeOpensToNothing(string envelope)
            => Assert.Null(ReleaseEnvelope.Open(Encoding.UTF8.GetBytes(envelope), Key));
    }
}
