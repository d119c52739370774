/*
 * Holds fixed licensing constants and no logic: two base64 key strings, a licence server endpoint,
 * a purchase page and three integer counts for seats and days that other code reads.
 */
using System.Security;
using GalnoNo.Common.Crypto;

namespace GalnoNo.Common.Licensing
{
    public static class LicenseConfig
    {
        public const string PublicKey = "FUeNht3AaY+CBw2MjC67M+5jYmha3h3riI/FjO4aG+opDUr3DM0pfl0j8jj4cdwsqBVGHUDNYgcs3AQMmljLgA==";

        public const string ServerKey = "9zspHxzTN1EhLb7k8hVLk4lCAqMg0X2W9Z6A6QYmtaPfZSDUP8lyEzGC+Nc1Dk2eGWiZAi5m4cu71v2IOG/rkA==";
        public const string ServerUrl = "https://vendor.example/api/galnono/license.php";
        public const string BuyUrl = "https://vendor.example";

        public const int FreeSeats = 2;
        public const int GraceSeats = 2;
        public const int ReleaseDays = 14;
    }
}
