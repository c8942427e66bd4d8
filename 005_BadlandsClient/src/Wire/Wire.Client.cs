using System;
using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Badlands.Client.Wire
{
    #nullable enable

    /// <summary>
    /// Request body for a session call.
    /// </summary>
    /// <remarks>
    /// <para>Required properties: <c>Version</c>, <c>Call</c>.</para>
    /// </remarks>
    internal sealed record SessionRequest
    {
        /// <summary>
        /// Wire version number.
        /// </summary>
        /// <remarks>This property is required.</remarks>
        [JsonPropertyName("Version")]
        public required int Version { get; init; }

        /// <summary>
        /// Call discriminator.
        /// </summary>
        /// <remarks>This property is required.</remarks>
        [JsonPropertyName("Call")]
        public required SessionCall Call { get; init; }
    }
}
