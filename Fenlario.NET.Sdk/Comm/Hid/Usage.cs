/*
 * Identifies a HID usage by its usage page and numeric id, with a display name that plays no part
 * in equality or hashing. Nested static tables hold the named usages for each supported page: the
 * standard pages, and GN counterparts that reuse the same ids on vendor pages. The first Get
 * builds one combined array from those tables and scans it for a page id and usage id. When
 * nothing matches, Get returns a new Usage named by hex, so callers always get a non-null value
 * that still compares equal by numbers.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Fenlario.NET.Sdk.Comm.Hid
{
    public sealed class Usage : IEquatable<Usage>
    {
        /// <summary>
        /// The lookup table for Get, filled from the nested tables on the first Get. Filling it when
        /// the class is first used fails when a nested table is touched first: creating its first
        /// usage runs this class's static constructor while that table's own All is still null.
        /// </summary>
        static readonly Lazy<Usage[]> All;
        /// <summary>
        /// Name is for display only; two usages with the same page and id are equal whatever their
        /// names.
        /// </summary>
        public Usage(UsagePage usagePage,
                     int id,
                     string name)
        {
            UsagePage = usagePage;
            Id = id;
            Name = name;
        }

        /// <summary>
        /// Used for usages outside the tables: id 0x99 gets the name "0x0099", and ids above 0xFFFF
        /// print with more digits.
        /// </summary>
        public Usage(UsagePage usagePage,
                     int id)
            : this(usagePage,
                   id,
                   $"0x{id:X4}")
        { }

        /// <summary>
        /// Scans all 79 tabled usages in turn. Example: Get(0x0B, 0x20) returns
        /// Telephony.HookSwitch, Get(0x0B, 0x99) returns a new usage printing as
        /// "Telephony.0x0099", and Get(0x1234, 5) prints as "0x1234.0x0005". The GN ext. buttons
        /// page has no table, so its usages always come back unnamed.
        /// </summary>
        public static Usage Get(int usagePageId,
                                int usageId)
        {
            var result = All.Value.FirstOrDefault(usage => usage.UsagePage.Id == usagePageId
                                                  && usage.Id == usageId);
            // The fallback is a new instance on each call, so callers must compare with == or
            // Equals, not by reference. UsagePage.Get still supplies the named page when the page
            // id is known.
            return result ?? new Usage(UsagePage.Get(usagePageId),
                                       usageId);
        }

        public UsagePage UsagePage { get; }

        public int Id { get; }

        public string Name { get; }

        /// <summary>
        /// Any object that is not a Usage, including null, becomes null through as and compares
        /// unequal.
        /// </summary>
        public override bool Equals(Object obj)
            => Equals(obj as Usage);

        public bool Equals(Usage other)
            => other != null &&
               UsagePage == other.UsagePage &&
               Id == other.Id;


        public static bool operator ==(Usage a,
                                       Usage b)
        {
            // is not null avoids the overloaded operator, which would call back into == without
            // end.
            if(a is not null)
                return a.Equals(b);
            return b is null;
        }


        /// <summary>
        /// Defined through ==, so the two operators always agree.
        /// </summary>
        public static bool operator !=(Usage a,
                                       Usage b)
            => !(a == b);

        /// <summary>
        /// The page hashes by its id, so equal usages give equal hashes, which usage-keyed
        /// dictionaries such as HidChannel's cache depend on.
        /// </summary>
        public override int GetHashCode()
            => (UsagePage, Id).GetHashCode();

        /// <summary>
        /// Example: Consumer.VolumeUp prints as "Consumer.Volume up".
        /// </summary>
        public override string ToString()
            => $"{UsagePage.Name}.{Name}";

        static Usage()
        {
            // Lazy's default mode is thread safe, so concurrent first calls to Get build the array
            // once. A usage declared in a nested class but left out of that class's All array is
            // not found by Get and comes back unnamed.
            All = new Lazy<Usage[]>(() =>
            {
                var all = new List<Usage>();
                // The order of these AddRange calls sets only the array order; no page and id pair
                // repeats across the tables, so Get finds the same usage whatever the order.
                all.AddRange(Button.All);
                all.AddRange(Consumer.All);
                all.AddRange(GnConsumer.All);
                all.AddRange(GnProtocol.All);
                all.AddRange(Led.All);
                all.AddRange(GnLed.All);
                all.AddRange(Telephony.All);
                all.AddRange(GnTelephony.All);

                return all.ToArray();
            });
        }

        public static class Button
        {
            public static readonly Usage PhoneKeyClear = new Usage(UsagePage.Button,7,"Phone key clear");
            /// <summary>
            /// All must stay below the fields it lists in every nested class: static initializers
            /// run in text order, so an array declared above them would hold nulls.
            /// </summary>
            internal static readonly Usage[] All = {PhoneKeyClear};
        }

        public static class Consumer
        {
            /// <summary>
            /// Standard consumer page usages. They never equal the GnConsumer ones with the same
            /// ids because the pages differ.
            /// </summary>
            public static readonly Usage Mute = new Usage(UsagePage.Consumer, 0xE2, "Mute");
            public static readonly Usage VolumeUp = new Usage(UsagePage.Consumer, 0xE9, "Volume up");
            public static readonly Usage VolumeDown = new Usage(UsagePage.Consumer, 0xEA, "Volume down");
            public static readonly Usage FireAlarm = new Usage(UsagePage.Consumer, 0x107, "Fire alarm");

            internal static readonly Usage[] All = {Mute, VolumeUp, VolumeDown, FireAlarm};
        }

        /// <summary>
        /// Mirrors Consumer on page 0xFF20 with the same ids and names, so ToString tells them
        /// apart only by page name, "GN Consumer.Mute" against "Consumer.Mute".
        /// </summary>
        public static class GnConsumer
        {
            public static readonly Usage Mute = new Usage(UsagePage.GnConsumer, 0xE2, "Mute");
            public static readonly Usage VolumeUp = new Usage(UsagePage.GnConsumer, 0xE9, "Volume up");
            public static readonly Usage VolumeDown = new Usage(UsagePage.GnConsumer, 0xEA, "Volume down");
            public static readonly Usage FireAlarm = new Usage(UsagePage.GnConsumer, 0x107, "Fire alarm");

            internal static readonly Usage[] All = {Mute, VolumeUp, VolumeDown, FireAlarm};
        }

        public static class GnProtocol
        {
            public static readonly Usage GnData = new Usage(UsagePage.GnProtocol, 1, "GN Data");
            /// <summary>
            /// Shares id 0xFFFF with Telephony.ProprietaryTelephonyControl; they differ only by
            /// page, so Get resolves each to its own entry.
            /// </summary>
            public static readonly Usage ProprietaryTelephonyControl = new Usage(UsagePage.GnProtocol, 0xFFFF, "Proprietary telephony control");

            internal static readonly Usage[] All = {GnData, ProprietaryTelephonyControl};
        }

        public static class Led
        {
            public static readonly Usage Mute = new Usage(UsagePage.Led, 0x9, "Mute");
            public static readonly Usage OffHook = new Usage(UsagePage.Led, 0x17, "Off hook");
            public static readonly Usage Ring = new Usage(UsagePage.Led, 0x18, "Ring");
            public static readonly Usage Speaker = new Usage(UsagePage.Led, 0x1E, "Speaker");
            public static readonly Usage Hold = new Usage(UsagePage.Led, 0x20, "Hold");
            public static readonly Usage MicMute = new Usage(UsagePage.Led, 0x21, "Mic mute");
            public static readonly Usage Online = new Usage(UsagePage.Led, 0x2A, "Online");
            public static readonly Usage PseudoHookSwitch = new Usage(UsagePage.Led, 0xFFFB, "Pseudo hook switch");

            internal static readonly Usage[] All =
            {
                Mute,
                OffHook,
                Ring,
                Speaker,
                Hold,
                MicMute,
                Online,
                PseudoHookSwitch
            };
        }

        /// <summary>
        /// Mirrors Led id for id on page 0xFF40; Led.Mute is (0x08, 0x09) and GnLed.Mute is
        /// (0xFF40, 0x09).
        /// </summary>
        public static class GnLed
        {
            public static readonly Usage Mute = new Usage(UsagePage.GnLed, 0x9, "Mute");
            public static readonly Usage OffHook = new Usage(UsagePage.GnLed, 0x17, "Off hook");
            public static readonly Usage Ring = new Usage(UsagePage.GnLed, 0x18, "Ring");
            public static readonly Usage Speaker = new Usage(UsagePage.GnLed, 0x1E, "Speaker");
            public static readonly Usage Hold = new Usage(UsagePage.GnLed, 0x20, "Hold");
            public static readonly Usage MicMute = new Usage(UsagePage.GnLed, 0x21, "Mic mute");
            public static readonly Usage Online = new Usage(UsagePage.GnLed, 0x2A, "Online");
            public static readonly Usage PseudoHookSwitch = new Usage(UsagePage.GnLed, 0xFFFB, "Pseudo hook switch");

            internal static readonly Usage[] All =
            {
                Mute,
                OffHook,
                Ring,
                Speaker,
                Hold,
                MicMute,
                Online,
                PseudoHookSwitch
            };
        }

        public static class Telephony
        {
            public static readonly Usage HookSwitch = new Usage(UsagePage.Telephony, 0x20, "Hook switch");
            public static readonly Usage Flash = new Usage(UsagePage.Telephony, 0x21, "Flash");
            public static readonly Usage Redial = new Usage(UsagePage.Telephony, 0x24, "Redial");
            public static readonly Usage SpeedDial = new Usage(UsagePage.Telephony, 0x50, "Speed dial");
            public static readonly Usage Online = new Usage(UsagePage.Telephony, 0x2A, "Online");
            public static readonly Usage SpeakerPhone = new Usage(UsagePage.Telephony, 0x2B, "Speaker phone");
            public static readonly Usage PhoneMute = new Usage(UsagePage.Telephony, 0x2F, "Phone mute");
            public static readonly Usage VoiceMail = new Usage(UsagePage.Telephony, 0x70, "Voice mail");
            public static readonly Usage LineBusy = new Usage(UsagePage.Telephony, 0x97, "Line busy");
            public static readonly Usage Ringer = new Usage(UsagePage.Telephony, 0x9E, "Ringer");
            public static readonly Usage PseudoHookSwitch = new Usage(UsagePage.Telephony, 0xFFFB, "Pseudo hook switch");
            public static readonly Usage OutOfRange = new Usage(UsagePage.Telephony, 0xFFFC, "Out of range");
            public static readonly Usage RejectCall = new Usage(UsagePage.Telephony, 0xFFFD, "Reject call");
            public static readonly Usage ProprietaryTelephonyControl = new Usage(UsagePage.Telephony, 0xFFFF, "Proprietary telephony control");
            public static readonly Usage PhoneKey0 = new Usage(UsagePage.Telephony, 0xB0, "Phone key 0");
            public static readonly Usage PhoneKey1 = new Usage(UsagePage.Telephony, 0xB1, "Phone key 1");
            public static readonly Usage PhoneKey2 = new Usage(UsagePage.Telephony, 0xB2, "Phone key 2");
            public static readonly Usage PhoneKey3 = new Usage(UsagePage.Telephony, 0xB3, "Phone key 3");
            public static readonly Usage PhoneKey4 = new Usage(UsagePage.Telephony, 0xB4, "Phone key 4");
            public static readonly Usage PhoneKey5 = new Usage(UsagePage.Telephony, 0xB5, "Phone key 5");
            public static readonly Usage PhoneKey6 = new Usage(UsagePage.Telephony, 0xB6, "Phone key 6");
            public static readonly Usage PhoneKey7 = new Usage(UsagePage.Telephony, 0xB7, "Phone key 7");
            public static readonly Usage PhoneKey8 = new Usage(UsagePage.Telephony, 0xB8, "Phone key 8");
            public static readonly Usage PhoneKey9 = new Usage(UsagePage.Telephony, 0xB9, "Phone key 9");
            public static readonly Usage PhoneKeyStar = new Usage(UsagePage.Telephony, 0xBA, "Phone key *");
            public static readonly Usage PhoneKeyPound = new Usage(UsagePage.Telephony, 0xBB, "Phone key #");

            /// <summary>
            /// Has 26 entries, one for each field above.
            /// </summary>
            internal static readonly Usage[] All =
            {
                HookSwitch,
                Flash,
                Redial,
                SpeedDial,
                Online,
                SpeakerPhone,
                PhoneMute,
                VoiceMail,
                LineBusy,
                Ringer,
                PseudoHookSwitch,
                OutOfRange,
                RejectCall,
                ProprietaryTelephonyControl,
                PhoneKey0,
                PhoneKey1,
                PhoneKey2,
                PhoneKey3,
                PhoneKey4,
                PhoneKey5,
                PhoneKey6,
                PhoneKey7,
                PhoneKey8,
                PhoneKey9,
                PhoneKeyStar,
                PhoneKeyPound
            };
        }

        /// <summary>
        /// Mirrors Telephony id for id on page 0xFF30, with the same 26 entries in its All array.
        /// </summary>
        public static class GnTelephony
        {
            public static readonly Usage HookSwitch = new Usage(UsagePage.GnTelephony, 0x20, "Hook switch");
            public static readonly Usage Flash = new Usage(UsagePage.GnTelephony, 0x21, "Flash");
            public static readonly Usage Redial = new Usage(UsagePage.GnTelephony, 0x24, "Redial");
            public static readonly Usage SpeedDial = new Usage(UsagePage.GnTelephony, 0x50, "Speed dial");
            public static readonly Usage Online = new Usage(UsagePage.GnTelephony, 0x2A, "Online");
            public static readonly Usage SpeakerPhone = new Usage(UsagePage.GnTelephony, 0x2B, "Speaker phone");
            public static readonly Usage PhoneMute = new Usage(UsagePage.GnTelephony, 0x2F, "Phone mute");
            public static readonly Usage VoiceMail = new Usage(UsagePage.GnTelephony, 0x70, "Voice mail");
            public static readonly Usage LineBusy = new Usage(UsagePage.GnTelephony, 0x97, "Line busy");
            public static readonly Usage Ringer = new Usage(UsagePage.GnTelephony, 0x9E, "Ringer");
            public static readonly Usage PseudoHookSwitch = new Usage(UsagePage.GnTelephony, 0xFFFB, "Pseudo hook switch");
            public static readonly Usage OutOfRange = new Usage(UsagePage.GnTelephony, 0xFFFC, "Out of range");
            public static readonly Usage RejectCall = new Usage(UsagePage.GnTelephony, 0xFFFD, "Reject call");
            public static readonly Usage ProprietaryTelephonyControl = new Usage(UsagePage.GnTelephony, 0xFFFF, "Proprietary telephony control");
            public static readonly Usage PhoneKey0 = new Usage(UsagePage.GnTelephony, 0xB0, "Phone key 0");
            public static readonly Usage PhoneKey1 = new Usage(UsagePage.GnTelephony, 0xB1, "Phone key 1");
            public static readonly Usage PhoneKey2 = new Usage(UsagePage.GnTelephony, 0xB2, "Phone key 2");
            public static readonly Usage PhoneKey3 = new Usage(UsagePage.GnTelephony, 0xB3, "Phone key 3");
            public static readonly Usage PhoneKey4 = new Usage(UsagePage.GnTelephony, 0xB4, "Phone key 4");
            public static readonly Usage PhoneKey5 = new Usage(UsagePage.GnTelephony, 0xB5, "Phone key 5");
            public static readonly Usage PhoneKey6 = new Usage(UsagePage.GnTelephony, 0xB6, "Phone key 6");
            public static readonly Usage PhoneKey7 = new Usage(UsagePage.GnTelephony, 0xB7, "Phone key 7");
            public static readonly Usage PhoneKey8 = new Usage(UsagePage.GnTelephony, 0xB8, "Phone key 8");
            public static readonly Usage PhoneKey9 = new Usage(UsagePage.GnTelephony, 0xB9, "Phone key 9");
            public static readonly Usage PhoneKeyStar = new Usage(UsagePage.GnTelephony, 0xBA, "Phone key *");
            public static readonly Usage PhoneKeyPound = new Usage(UsagePage.GnTelephony, 0xBB, "Phone key #");

            internal static readonly Usage[] All =
            {
                HookSwitch,
                Flash,
                Redial,
                SpeedDial,
                Online,
                SpeakerPhone,
                PhoneMute,
                VoiceMail,
                LineBusy,
                Ringer,
                PseudoHookSwitch,
                OutOfRange,
                RejectCall,
                ProprietaryTelephonyControl,
                PhoneKey0,
                PhoneKey1,
                PhoneKey2,
                PhoneKey3,
                PhoneKey4,
                PhoneKey5,
                PhoneKey6,
                PhoneKey7,
                PhoneKey8,
                PhoneKey9,
                PhoneKeyStar,
                PhoneKeyPound
            };
        }
    }
}
