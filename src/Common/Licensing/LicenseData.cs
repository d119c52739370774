/*
 * Holds an installation license as a JSON data contract and works out its readable meaning from
 * the raw fields: whether the seat count is unlimited, the parsed expiry date, whether that date
 * has passed, and display text for seats and expiry.
 */
using System;
using System.Globalization;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;
using System.Security.Cryptography;

namespace GalnoNo.Common.Licensing
{
    /// <summary>Customer installation license data.</summary>
    [DataContract]
    public sealed class LicenseData
    {
        [DataMember(Name = "v", Order = 1)]
        public int Version = 1;

        [DataMember(Name = "id", Order = 2)]
        public string Id;

        [DataMember(Name = "owner", Order = 3)]
        public string Owner;

        [DataMember(Name = "seats", Order = 4)]
        public int Seats;            // 0 = unlimited

        [DataMember(Name = "until", Order = 5)]
        public string Until;         // yyyy-MM-dd, "" = no expiry

        [DataMember(Name = "issued", Order = 6)]
        public string Issued;

        public bool Unlimited { get { return Seats <= 0; } }

        public DateTime? UntilDate
        {
            get
            {
                DateTime d;
                // Any text not exactly in yyyy-MM-dd form, including null or empty, gives null, so
                // an unreadable date counts as no expiry.
                return DateTime.TryParseExact(Until ?? "", "yyyy-MM-dd", CultureInfo.InvariantCulture,
                                              DateTimeStyles.None, out d) ? (DateTime?)d : null;
            }
        }

        public bool Expired
        {
            get
            {
                DateTime? d = UntilDate;
                // Compares against today's local date with >, so the license stays valid through
                // the whole Until day and is expired only from the next day on.
                return d.HasValue && DateTime.Today > d.Value;
            }
        }

        /// <summary>
        /// Zero and negative seat counts both count as unlimited.
        /// </summary>
        public string SeatsText { get { return Unlimited ? L.T("без ограничений", "unlimited") : Seats.ToString(); } }
        public string UntilText { get { return UntilDate.HasValue ? UntilDate.Value.ToString("d") : L.T("бессрочно", "perpetual"); } }
    }
}
