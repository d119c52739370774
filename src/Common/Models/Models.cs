/*
 * Defines the JSON data contracts for the settings: AccessProfile bundles VPN, target PC, RDP
 * options and optional pairing, and ServerConfig holds the server side with optional mail,
 * pairing, a ClientSeed to build a client from, and UI data. JSON member names come from each
 * DataMember Name rather than the field names, and Order fixes their sequence. Members with
 * EmitDefaultValue = false are left out of the JSON while null. Wipe and WipeSecrets null secret
 * fields in place, and VpnProtocol normalises the protocol string stored in VpnSettings.
 */
using System.Runtime.Serialization;

namespace GalnoNo.Common.Models
{
    [DataContract]
    public sealed class AccessProfile
    {
        [DataMember(Name = "version", Order = 1)]
        public int Version = 2;

        [DataMember(Name = "label", Order = 2)]
        public string Label;

        [DataMember(Name = "createdUtc", Order = 3)]
        public string CreatedUtc;

        /// <summary>
        /// This instance exists only for profiles built in code; a deserialised JSON without vpn
        /// leaves Vpn null, which is why Wipe checks each part for null.
        /// </summary>
        [DataMember(Name = "vpn", Order = 4)]
        public VpnSettings Vpn = new VpnSettings();

        [DataMember(Name = "target", Order = 5)]
        public TargetSettings Target = new TargetSettings();

        [DataMember(Name = "rdp", Order = 6)]
        public RdpSettings Rdp = new RdpSettings();

        /// <summary>Pairing with the control server; optional.</summary>
        [DataMember(Name = "pairing", Order = 7, EmitDefaultValue = false)]
        public ClientPairing Pairing;

        /// <summary>Wipe all secrets after the file has been accepted.</summary>
        public void Wipe()
        {
            // Only the VPN PSK and password, the RDP password and the pairing token are cleared;
            // user names, servers and ServerKey stay.
            if (Vpn != null) { Vpn.Psk = null; Vpn.Password = null; }
            if (Rdp != null) { Rdp.Password = null; }
            if (Pairing != null) { Pairing.Token = null; }
        }
    }

    [DataContract]
    public sealed class ClientPairing
    {
        [DataMember(Name = "token", Order = 1)]
        public string Token;

        [DataMember(Name = "serverKey", Order = 2)]
        public string ServerKey;
    }

    [DataContract]
    public sealed class VpnSettings
    {
        [DataMember(Name = "server", Order = 1)]
        public string Server;

        [DataMember(Name = "psk", Order = 2)]
        public string Psk;           // L2TP only

        [DataMember(Name = "user", Order = 3)]
        public string User;

        [DataMember(Name = "password", Order = 4)]
        public string Password;

        /// <summary>
        /// Left out of the JSON while null; null or any value VpnProtocol.Norm does not know is
        /// treated as L2TP.
        /// </summary>
        [DataMember(Name = "protocol", Order = 5, EmitDefaultValue = false)]
        public string Protocol;      // VpnProtocol.*; anything else = L2TP
    }

    /// <summary>VPN protocol names. Kept as plain strings so the JSON stays readable.</summary>
    public static class VpnProtocol
    {
        public const string L2tp = "l2tp";
        public const string Ikev2 = "ikev2";
        public const string Sstp = "sstp";

        /// <summary>
        /// The comparison is exact and case-sensitive: "ikev2" stays ikev2, but "IKEv2" normalises
        /// to l2tp.
        /// </summary>
        public static string Norm(string p) { return p == Ikev2 || p == Sstp ? p : L2tp; }
        /// <summary>
        /// Only L2TP uses the pre-shared key held in VpnSettings.Psk.
        /// </summary>
        public static bool NeedsPsk(string p) { return Norm(p) == L2tp; }

        /// <summary>
        /// Every stored value gets a title; unknown or null values show as L2TP/IPsec.
        /// </summary>
        public static string Title(string p)
        {
            if (Norm(p) == Ikev2) return "IKEv2";
            if (Norm(p) == Sstp) return "SSTP";
            return "L2TP/IPsec";
        }
    }

    [DataContract]
    public sealed class TargetSettings
    {
        [DataMember(Name = "host", Order = 1)]
        public string Host;          // Private address of the office PC

        /// <summary>
        /// Standard RDP port; like other initialisers it is not applied when deserialising, so a
        /// missing port reads as 0.
        /// </summary>
        [DataMember(Name = "port", Order = 2)]
        public int Port = 3389;

        [DataMember(Name = "pcName", Order = 3, EmitDefaultValue = false)]
        public string PcName;        // Optional
    }

    [DataContract]
    public sealed class RdpSettings
    {
        [DataMember(Name = "user", Order = 1)]
        public string User;          // Office Windows account

        [DataMember(Name = "password", Order = 2)]
        public string Password;

        /// <summary>
        /// True only for objects made in code; a JSON without fullScreen reads false.
        /// </summary>
        [DataMember(Name = "fullScreen", Order = 3)]
        public bool FullScreen = true;

        [DataMember(Name = "multiMonitor", Order = 4)]
        public bool MultiMonitor;

        [DataMember(Name = "clipboard", Order = 5)]
        public bool Clipboard = true;

        [DataMember(Name = "localDrives", Order = 6)]
        public bool LocalDrives;

        [DataMember(Name = "printers", Order = 7)]
        public bool Printers;
    }

    /// <summary>Server configuration.</summary>
    [DataContract]
    public sealed class ServerConfig
    {
        [DataMember(Name = "version", Order = 1)]
        public int Version = 2;

        [DataMember(Name = "label", Order = 2)]
        public string Label;         // e.g. "Office PC"

        /// <summary>IP addresses or address/prefix ranges (e.g. 10.42.0.0/24) allowed to connect.</summary>
        [DataMember(Name = "vpnSubnet", Order = 3)]
        public string VpnSources;

        [DataMember(Name = "rdpUser", Order = 4)]
        public string RdpUser;

        [DataMember(Name = "mail", Order = 5, EmitDefaultValue = false)]
        public MailSettings Mail;

        /// <summary>Pairing with the control server; optional.</summary>
        [DataMember(Name = "pairing", Order = 6, EmitDefaultValue = false)]
        public ServerPairing Pairing;

        /// <summary>Credentials for a newly built client.</summary>
        [DataMember(Name = "client", Order = 7, EmitDefaultValue = false)]
        public ClientSeed Client;

        /// <summary>UI settings.</summary>
        [DataMember(Name = "ui", Order = 8, EmitDefaultValue = false)]
        public PublicInfo Ui;

        /// <summary>Credentials must not outlive the build.</summary>
        public void WipeSecrets()
        {
            // The PSK and VPN password are nulled before the seed is dropped; setting Client to
            // null then removes the whole seed, RDP settings included, and leaves it out of the
            // next serialisation.
            if (Client != null && Client.Vpn != null) { Client.Vpn.Psk = null; Client.Vpn.Password = null; }
            Client = null;
        }
    }

    /// <summary>What a newly generated client should contain.</summary>
    [DataContract]
    public sealed class ClientSeed
    {
        [DataMember(Name = "vpn", Order = 1)]
        public VpnSettings Vpn = new VpnSettings();

        [DataMember(Name = "rdp", Order = 2)]
        public RdpSettings Rdp = new RdpSettings();
    }

    [DataContract]
    public sealed class ServerPairing
    {
        [DataMember(Name = "tokenHash", Order = 1)]
        public string TokenHash;

        /// <summary>
        /// Written under the same JSON key, serverKey, as ClientPairing.ServerKey, but read here
        /// into ServerPrivateKey.
        /// </summary>
        [DataMember(Name = "serverKey", Order = 2)]
        public string ServerPrivateKey;

        [DataMember(Name = "observeOnly", Order = 3)]
        public bool ObserveOnly;
    }

    [DataContract]
    public sealed class MailSettings
    {
        [DataMember(Name = "to", Order = 1)]
        public string To;            // Where the connection letter goes

        [DataMember(Name = "smtpHost", Order = 2)]
        public string SmtpHost;

        /// <summary>
        /// Port 587 with Ssl on is the combination Mailer.Send advises; 465 is refused there.
        /// </summary>
        [DataMember(Name = "smtpPort", Order = 3)]
        public int SmtpPort = 587;

        [DataMember(Name = "ssl", Order = 4)]
        public bool Ssl = true;

        [DataMember(Name = "smtpUser", Order = 5)]
        public string SmtpUser;

        [DataMember(Name = "smtpPassword", Order = 6)]
        public string SmtpPassword;

        /// <summary>The letter's sender. Empty = the mailbox login.</summary>
        [DataMember(Name = "from", Order = 7)]
        public string From;
    }

}
