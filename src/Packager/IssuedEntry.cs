using System.Runtime.Serialization;

namespace GalnoNo.Packager
{
    /// <summary>One line of the issue log: who was given access and when.</summary>
    [DataContract]
    public sealed class IssuedEntry
    {
        /// <summary>Round-trip "o" string of the moment the package was made.</summary>
        [DataMember(Name = "dateUtc", Order = 1)]
        public string DateUtc;

        [DataMember(Name = "label", Order = 2)]
        public string Label;

        [DataMember(Name = "host", Order = 3)]
        public string Host;

        [DataMember(Name = "vpnUser", Order = 4)]
        public string VpnUser;

        [DataMember(Name = "mail", Order = 5)]
        public string Mail;

        /// <summary>Only old logs carry notes; StripNotes sets it to null and it leaves the file.</summary>
        [DataMember(Name = "note", Order = 6, EmitDefaultValue = false)]
        public string Note;

        /// <summary>
        /// The employee's key: seats, notes and HasEmployee compare labels through it, so case
        /// and blanks around the name do not make another employee.
        /// </summary>
        public static string Key(string label)
        {
            return (label ?? "").Trim().ToLowerInvariant();
        }
    }
}
