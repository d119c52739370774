/*
 * Parses a text list of IPv4 addresses and address/prefix subnets into network-and-mask pairs,
 * then answers membership tests and writes the list back with dotted masks. Each address is
 * handled as a 32-bit unsigned number with the first octet in the top bits, so a subnet test is
 * one AND and one compare. TryParse stops at the first bad entry and reports it in error.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;

namespace GalnoNo.Common.Net
{
    /// <summary>IPv4 address list: single addresses and CIDR subnets (192.168.0.0/24).</summary>
    public sealed class AddressList
    {
        readonly List<Range> _items = new List<Range>();

        public int Count { get { return _items.Count; } }

        public static bool TryParse(string text, out AddressList list, out string error)
        {
            list = new AddressList();
            error = null;
            if (string.IsNullOrWhiteSpace(text))
            {
                error = L.T("Список пуст", "The list is empty");
                return false;
            }

            string[] parts = text.Split(new[] { ',', ';', ' ' }, StringSplitOptions.RemoveEmptyEntries);
            foreach (string part in parts)
            {
                string raw = part.Trim();
                // Without a slash the entry is a single host, /32.
                int prefix = 32;
                string addressPart = raw;

                int slash = raw.IndexOf('/');
                if (slash >= 0)
                {
                    addressPart = raw.Substring(0, slash);
                    // Prefix 0 is rejected along with anything outside 1–32 or not a number, so
                    // one entry can never cover the whole address space.
                    if (!int.TryParse(raw.Substring(slash + 1), out prefix) || prefix < 1 || prefix > 32)
                    {
                        error = L.F("Неверная маска: {0}", "Invalid prefix: {0}", raw);
                        return false;
                    }
                }

                IPAddress ip;
                if (!IPAddress.TryParse(addressPart, out ip) || ip.AddressFamily != AddressFamily.InterNetwork)
                {
                    error = L.F("Неверный адрес: {0}", "Invalid address: {0}", raw);
                    return false;
                }

                // /32 is handled apart because C# masks a 32-bit shift count to 5 bits, so 1u <<
                // 32 would be 1 and give mask 0. For /24: (1 << 8) - 1 = 0xFF, inverted
                // 0xFFFFFF00.
                uint mask = prefix == 32 ? 0xFFFFFFFFu : ~((1u << (32 - prefix)) - 1);
                uint value = ToUInt(ip);
                list._items.Add(new Range { Net = value & mask, Mask = mask, Prefix = prefix });
            }
            return true;
        }

        public bool Contains(IPAddress ip)
        {
            // IPv6 addresses never match, including IPv4-mapped ones, whose family is
            // InterNetworkV6.
            if (ip == null || ip.AddressFamily != AddressFamily.InterNetwork) return false;
            uint value = ToUInt(ip);
            foreach (Range r in _items)
            {
                // An empty list matches nothing; otherwise the first matching range ends the
                // search.
                if ((value & r.Mask) == r.Net) return true;
            }
            return false;
        }

        public string ToFirewallString()
        {
            List<string> parts = new List<string>();
            foreach (Range r in _items)
            {
                string a = FromUInt(r.Net).ToString();
                parts.Add(r.Prefix == 32 ? a : a + "/" + FromUInt(r.Mask));
            }
            return string.Join(",", parts);
        }

        public static uint ToUInt(IPAddress ip)
        {
            byte[] b = ip.GetAddressBytes();
            // Big-endian: the first octet becomes the top byte.
            return ((uint)b[0] << 24) | ((uint)b[1] << 16) | ((uint)b[2] << 8) | b[3];
        }

        public static IPAddress FromUInt(uint v)
        {
            return new IPAddress(new[] { (byte)(v >> 24), (byte)(v >> 16), (byte)(v >> 8), (byte)v });
        }

        struct Range { public uint Net; public uint Mask; public int Prefix; }
    }
}
