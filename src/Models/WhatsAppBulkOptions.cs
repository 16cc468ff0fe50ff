/*
 * Init-only settings for a bulk send, each with a default, so a bare instance is usable.
 */
using System;

namespace Ralratec.Sdk.Models
{
    public sealed record WhatsAppBulkOptions
    {
        /// <summary>Default <c>16</c>.</summary>
        public int Concurrency { get; init; } = 16;

        /// <summary>Default 15 minutes.</summary>
        public TimeSpan MaxWait { get; init; } = TimeSpan.FromMinutes(15);

        /// <summary>
        /// Defaults to "bulk".
        /// </summary>
        public string KeyPrefix { get; init; } = "bulk";
    }
}
