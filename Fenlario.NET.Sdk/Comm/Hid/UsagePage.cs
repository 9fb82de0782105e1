/*
 * Identifies a HID usage page by numeric id, with a display name that equality and hashing ignore.
 * Named constants cover the standard pages used here and vendor pages from 0xFF00 to 0xFF50. Get
 * returns the matching constant or a new page named by its hex id; Get(0xFF60) gives a page named
 * "0xFF60".
 */
using System;
using System.Linq;

namespace Fenlario.NET.Sdk.Comm.Hid
{
    public sealed class UsagePage : IEquatable<UsagePage>
    {
        public static readonly UsagePage Led = new UsagePage(0x08, "LED");
        public static readonly UsagePage Button = new UsagePage(0x09, "Button");
        public static readonly UsagePage Telephony = new UsagePage(0x0B, "Telephony");
        public static readonly UsagePage Consumer = new UsagePage(0x0C, "Consumer");
        public static readonly UsagePage GnProtocol = new UsagePage(0xFF00, "GN Protocol");
        public static readonly UsagePage GnConsumer = new UsagePage(0xFF20, "GN Consumer");
        public static readonly UsagePage GnTelephony = new UsagePage(0xFF30, "GN Telephony");
        public static readonly UsagePage GnLed = new UsagePage(0xFF40, "GN LED");
        public static readonly UsagePage GnExtButtons = new UsagePage(0xFF50, "GN ext. buttons");

        /// <summary>
        /// Declared after the constants because static initializers run in text order; placed above
        /// them it would hold nulls. GnExtButtons is listed, though no Usage table uses that page.
        /// </summary>
        static readonly UsagePage[] All =
        {
            Led,
            Button,
            Telephony,
            Consumer,
            GnProtocol,
            GnConsumer,
            GnTelephony,
            GnLed,
            GnExtButtons
        };

        public UsagePage(int id,
                         string name)
        {
            Id = id;
            Name = name;
        }


        public UsagePage(int id)
            : this(id,
                   $"0x{id:X4}")
        { }

        /// <summary>
        /// Returns the shared constant for a known id, so Get(0x0C) is Consumer itself.
        /// </summary>
        public static UsagePage Get(int usagePageId)
            => All.FirstOrDefault(p => p.Id == usagePageId) ?? new UsagePage(usagePageId);

        public int Id { get; }

        public string Name { get; }

        public override bool Equals(Object obj)
            => Equals(obj as UsagePage);

        /// <summary>
        /// Compares id only, so new UsagePage(0x0B), named "0x000B", equals Telephony.
        /// </summary>
        public bool Equals(UsagePage other)
            => other != null &&
               Id == other.Id;


        public static bool operator ==(UsagePage a,
                                       UsagePage b)
        {
            if(a is not null)
                return a.Equals(b);
            return b is null;
        }


        public static bool operator !=(UsagePage a,
                                       UsagePage b)
            => !(a == b);

        /// <summary>
        /// Hashes only the id, matching Equals.
        /// </summary>
        public override int GetHashCode()
            => Id.GetHashCode();
    }
}
