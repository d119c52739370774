/*
 * Keeps the packager's license state and decides whether a connection may be issued to an employee
 * label. All state lives in the LicenseState held by PackagerSettings.License; the methods here
 * change that object in place and none of them writes it to disk. Every entry point goes through
 * S, which moves the legacy single Key into Keys first. Reserve answers from cached seats when it
 * can, falls back to the free seats when no unexpired key exists, and otherwise syncs credit seats
 * and then claims on the keys in expiry order. Every server round trip goes through Call, which
 * checks the reply's signature and echo fields and turns transport failures into
 * NoConnectionException, so callers can issue seats on credit.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Runtime.Serialization;
using System.Security.Cryptography;
using System.Text;
using GalnoNo.Common;
using GalnoNo.Common.Licensing;

namespace GalnoNo.Packager
{
    /// <summary>
    /// Состояние лицензирования: набор ключей и занятые места.
    /// Занятое место — ключ ярлыка сотрудника, а не соединение: повторная выдача тому же сотруднику
    /// место не тратит и проверяется без сервера. Без годных ключей есть два бесплатных места.
    /// Место на ключ — SeatKey; «В долг» — Pending. Начальное заполнение мест — EnsureMigrated.
    /// Несколько ключей — аддитивно: покупка нового не трогает имеющиеся места и сроки.
    /// </summary>
    [DataContract]
    public sealed class LicenseState
    {
        /// <summary>Устар.: один ключ. Переносится в Keys при первом же обращении.</summary>
        [DataMember(Name = "key", Order = 1, EmitDefaultValue = false)]
        public string Key;
        /// <summary>
        /// Labels holding a seat, as IssuedEntry.Key values. This covers free seats, credit seats
        /// and seats copied from the log. Used counts this list.
        /// </summary>
        [DataMember(Name = "seats", Order = 2)]
        public List<string> Seats = new List<string>();
        /// <summary>Места, выданные без связи ("В долг"). Сервер о них не знает — считаем по ним отдельно.</summary>
        [DataMember(Name = "pending", Order = 3)]
        public List<string> Pending = new List<string>();
        /// <summary>
        /// Round-trip ("o") time of the last successful Release. Release uses it to allow one
        /// release per ReleaseDays.
        /// </summary>
        [DataMember(Name = "lastReleaseUtc", Order = 4)]
        public string LastReleaseUtc;
        /// <summary>
        /// Server count for the legacy single key, -1 when unknown. S reads it only to copy it into
        /// ServerUsedByKey.
        /// </summary>
        [DataMember(Name = "serverUsed", Order = 5, EmitDefaultValue = false)]
        public int ServerUsed = -1;
        /// <summary>
        /// Set by Remember on every server reply, in round-trip format.
        /// </summary>
        [DataMember(Name = "checkedUtc", Order = 6)]
        public string CheckedUtc;
        /// <summary>
        /// Set by EnsureMigrated, so the journal is copied into Seats only once.
        /// </summary>
        [DataMember(Name = "migrated", Order = 7)]
        public bool Migrated;
        /// <summary>Все активированные ключи (полные строки).</summary>
        [DataMember(Name = "keys", Order = 8)]
        public List<string> Keys = new List<string>();
        /// <summary>Ярлык -> id ключа, откуда занято место.</summary>
        [DataMember(Name = "seatKey", Order = 9)]
        public Dictionary<string, string> SeatKey = new Dictionary<string, string>();
        /// <summary>Занято по каждому ключу, как его насчитал сервер.</summary>
        [DataMember(Name = "serverUsedByKey", Order = 10)]
        public Dictionary<string, int> ServerUsedByKey = new Dictionary<string, int>();

        /// <summary>
        /// Runs after deserialization so later code can use the collections without null checks,
        /// for example when an older file lacks the keys or seatKey members.
        /// </summary>
        [OnDeserialized]
        void Fix(StreamingContext c)
        {
            if (Seats == null) Seats = new List<string>();
            if (Pending == null) Pending = new List<string>();
            if (Keys == null) Keys = new List<string>();
            if (SeatKey == null) SeatKey = new Dictionary<string, string>();
            if (ServerUsedByKey == null) ServerUsedByKey = new Dictionary<string, int>();
        }
    }

    /// <summary>Ключ в работе с подсчётом занятых мест.</summary>
    public sealed class ActiveKey
    {
        /// <summary>
        /// Full key string as stored in LicenseState.Keys. It is sent to the server and used to
        /// derive seat ids.
        /// </summary>
        public string Text;
        /// <summary>
        /// Result of LicenseKey.Parse. Keys skips strings that fail to parse, so this is never null
        /// in its list.
        /// </summary>
        public LicenseData Data;
        /// <summary>Сколько мест по ключу занято на этой машине (SeatKey).</summary>
        public int UsedHere;
        /// <summary>Что насчитал сервер, -1 — не узнали.</summary>
        public int UsedServer;

        /// <summary>
        /// Takes the larger of the local and server counts, so an unknown server count of -1 leaves
        /// the local one. For example, here 3 and server 5 give 5.
        /// </summary>
        public int Used { get { return Math.Max(UsedHere, UsedServer); } }
        /// <summary>
        /// An unlimited key always has room. Otherwise, Seats 5 with Used 5 has none.
        /// </summary>
        public bool HasRoom { get { return Data.Unlimited || Used < Data.Seats; } }
    }

    /// <summary>Ответ сервера лицензий.</summary>
    [DataContract]
    internal sealed class ServerReply
    {
        [DataMember(Name = "ok")] public bool Ok;
        /// <summary>
        /// Reasons handled by name elsewhere: limit, expired, revoked, too_soon, not_found, server,
        /// rate.
        /// </summary>
        [DataMember(Name = "code")] public string Code;
        [DataMember(Name = "message")] public string Message;
        [DataMember(Name = "seats")] public int Seats;
        /// <summary>
        /// Starts at -1; Remember stores only values of 0 or more.
        /// </summary>
        [DataMember(Name = "used")] public int Used = -1;
        /// <summary>
        /// ISO time that NextRelease formats when the code is too_soon.
        /// </summary>
        [DataMember(Name = "next_release")] public string NextRelease;
        /// <summary>
        /// Action, Seat and Nonce echo the request; Call rejects a reply whose echoes differ from
        /// what it sent.
        /// </summary>
        [DataMember(Name = "action")] public string Action;
        [DataMember(Name = "seat")] public string Seat;
        [DataMember(Name = "nonce")] public string Nonce;
    }
    /// <summary>Связь не удалась (нет сети, таймаут, кривая подпись, сбой самого сервера) — проверку не прошли.</summary>
    internal sealed class NoConnectionException : Exception
    { public NoConnectionException(string m) : base(m) { } }

    /// <summary>Решение по выдаче. Если не разрешено — в Message причина.</summary>
    public sealed class LicenseVerdict
    {
        public bool Allowed;
        public string Message;
        /// <summary>
        /// Allowed can still carry a note, such as the on-credit notice from Reserve.
        /// </summary>
        public static LicenseVerdict Yes(string note = null) => new LicenseVerdict { Allowed = true, Message = note };
        public static LicenseVerdict No(string why) => new LicenseVerdict { Allowed = false, Message = why };
    }

    /// <summary>
    /// Holds no fields of its own. Everything it reads and changes sits in the PackagerSettings
    /// passed in.
    /// </summary>
    public static class LicenseManager
    {
        /// <summary>
        /// Used twice: as the number of seats when no unexpired key exists, and as the cap on
        /// credit seats issued without the server.
        /// </summary>
        const int FreeSeats = 2;
        /// <summary>
        /// Minimum gap between local seat releases; also shown in refusal messages.
        /// </summary>
        const int ReleaseDays = 14;
        const string Buy = "https://vendor.example";
        const string LicenseUrl = "https://vendor.example/api/galnono/license.php";
        /// <summary>
        /// Public key that LicenseKey.Verify checks every server reply signature against.
        /// </summary>
        const string LicensePublicKey = "9zspHxzTN1EhLb7k8hVLk4lCAqMg0X2W9Z6A6QYmtaPfZSDUP8lyEzGC+Nc1Dk2eGWiZAi5m4cu71v2IOG/rkA==";

        /// <summary>Состояние без устаревшего ключа: он сразу переносится в Keys.</summary>
        static LicenseState S(PackagerSettings s)
        {
            // Creates the state on first access and stores it in settings, so every caller works
            // on the same object.
            var st = s.License ?? (s.License = new LicenseState());
            if (!string.IsNullOrEmpty(st.Key))
            {
                string why;
                var d = LicenseKey.Parse(st.Key, out why);
                // Migrates only a legacy key that parses and is not already listed. In every case
                // the legacy field is cleared below, so an unparsable legacy key is dropped.
                if (d != null && !st.Keys.Contains(st.Key))
                {
                    st.Keys.Add(st.Key);
                    // Assigns the old seats to the legacy key's id, skipping credit seats because
                    // the server never recorded them.
                    foreach (var seat in st.Seats)
                        if (!st.Pending.Contains(seat) && !st.SeatKey.ContainsKey(seat)) st.SeatKey[seat] = d.Id;
                    if (st.ServerUsed >= 0) st.ServerUsedByKey[d.Id] = st.ServerUsed;
                }
                st.Key = null;                                  // Key нужен только для перехода.
            }
            return st;
        }

        /// <summary>Ключи в работе, раньше истекающий — первым.</summary>
        public static List<ActiveKey> Keys(PackagerSettings s)
        {
            // Sorting soonest-expiring first matters: Reserve and SyncPending claim on keys in
            // this order, so short-lived keys fill up first.
            var st = S(s);
            var list = new List<ActiveKey>();
            foreach (var text in st.Keys)
            {
                string why;
                // Strings that no longer parse are skipped silently and never appear as active
                // keys.
                var d = LicenseKey.Parse(text, out why); if (d == null) continue;
                // Local count: how many labels in SeatKey point at this key id.
                int here = 0; foreach (var v in st.SeatKey.Values) if (v == d.Id) here++;
                int server; var us = st.ServerUsedByKey.TryGetValue(d.Id, out server) ? server : -1;
                list.Add(new ActiveKey { Text = text, Data = d, UsedHere = here, UsedServer = us });
            }
            // A key with no end date sorts as DateTime.MaxValue, so it comes after every key with
            // an end date.
            list.Sort((a, b) => (a.Data.UntilDate ?? DateTime.MaxValue).CompareTo(b.Data.UntilDate ?? DateTime.MaxValue));
            return list;
        }

        /// <summary>
        /// Unexpired keys in expiry order. Keys are re-parsed on every call, so the result reflects
        /// the current state.
        /// </summary>
        static List<ActiveKey> Valid(PackagerSettings s) => Keys(s).FindAll(k => !k.Data.Expired);

        /// <summary>Кому выдана, для окна. Нет ключа — null.</summary>
        public static string Owner(PackagerSettings s)
        {
            var keys = Keys(s);
            // Prefers the first unexpired key. If all are expired it takes the last one in sort
            // order; with no keys it returns null.
            var k = keys.Find(x => !x.Data.Expired) ?? (keys.Count > 0 ? keys[keys.Count - 1] : null);
            return k == null ? null : k.Data.Owner;
        }

        public static bool Licensed(PackagerSettings s) => Valid(s).Count > 0;

        /// <summary>Начальное заполнение занятых мест по журналу выданных соединений (один раз).</summary>
        public static void EnsureMigrated(PackagerSettings s)
        {
            // Called from Reserve and Activate before they look at Seats, so labels already in the
            // journal count as holding seats.
            var st = S(s);
            if (st.Migrated) return;
            foreach (var e in IssuedLog.Load())
            {
                var k = IssuedEntry.Key(e.Label);
                // Labels with an empty key are skipped and duplicates are added once. SeatKey is
                // not filled here; Activate later adopts such unmapped seats onto a key.
                if (k.Length > 0 && !st.Seats.Contains(k)) st.Seats.Add(k);
            }
            st.Migrated = true;
        }

        /// <summary>
        /// Counts every held seat: free, on credit, copied from the journal, or bound to a key.
        /// </summary>
        public static int Used(PackagerSettings s) => S(s).Seats.Count;

        /// <summary>Всего мест; -1 — безлимит. Для просмотра, выдача идёт по ключам.</summary>
        public static int Total(PackagerSettings s)
        {
            var keys = Valid(s);
            // With no unexpired key, the free allowance applies.
            if (keys.Count == 0) return FreeSeats;
            int total = 0;
            // One unlimited key makes the total unlimited (-1). Otherwise limits add up, e.g. 5 +
            // 10 gives 15.
            foreach (var k in keys) { if (k.Data.Unlimited) return -1; total += k.Data.Seats; }
            return total;
        }

        /// <summary>Сумма занятых мест по годным ключам.</summary>
        public static int UsedInValid(PackagerSettings s)
        {
            // Adds each key's Used, the larger of its local and server counts.
            int n = 0; foreach (var k in Valid(s)) n += k.Used; return n;
        }

        /// <summary>
        /// Занять (или подтвердить уже занятое) место под ярлык. Серверу уходит не ярлык,
        /// а идентификатор места, вычисленный из ключа и ярлыка.
        /// Порядок: уже выдано — без сервера; нет годных ключей — бесплатные два;
        /// дальше на ключи по порядку, нет ни одного с местом — стоп.
        /// </summary>
        public static LicenseVerdict Reserve(PackagerSettings s, string label)
        {
            var st = S(s); EnsureMigrated(s);
            var k = IssuedEntry.Key(label);
            // Issuing again to a label that already holds a seat costs nothing and needs no
            // server.
            if (st.Seats.Contains(k)) return LicenseVerdict.Yes();

            var keys = Valid(s);
            if (keys.Count == 0)
            {
                // Free mode: labels 1 and 2 get seats, and the third is refused.
                if (st.Seats.Count < FreeSeats) { st.Seats.Add(k); return LicenseVerdict.Yes(); }
                // The wording depends on whether any key was ever added, i.e. whether all keys
                // have expired.
                return LicenseVerdict.No(st.Keys.Count > 0
                    ? L.F("Сроки всех лицензионных ключей истекли. Уже выданные соединения работают, а для новых нужен действующий ключ.\n\nКупить: {0}", "All license keys have expired. Connections already issued keep working; new ones need a valid key.\n\nBuy: {0}", Buy)
                    : L.F("В бесплатной версии — {0} соединения, они уже выданы ({1}).\n\nДля новых сотрудников нужна лицензия: {2}\nМожно освободить место, удалив сотрудника на вкладке «Выданные доступы» (не чаще раза в {3} дней).",
                          "The free version allows {0} connections, and they are already issued ({1}).\n\nNew employees need a license: {2}\nYou can free a seat by deleting an employee on the Issued access tab (once every {3} days).",
                          FreeSeats, string.Join(", ", st.Seats), Buy, ReleaseDays));
            }

            // Refuses from cached counts alone, without contacting the server, when no key shows
            // room.
            if (!keys.Exists(c => c.HasRoom)) return LicenseVerdict.No(FullMessage());
            try
            {
                // Credit seats claim room before the new label does; its text result is ignored
                // here. A NoConnectionException it throws lands in the catch below.
                SyncPending(s);
                // Valid is read again because SyncPending may have changed the counts.
                foreach (var c in Valid(s))
                {
                    if (!c.HasRoom) continue;
                    // The server receives a seat id derived from the key text and the label key,
                    // not the label itself.
                    var r = Call("claim", c.Text, LicenseKey.SeatId(c.Text, k));
                    Remember(st, c.Data.Id, r);
                    if (r.Ok) { st.Seats.Add(k); st.SeatKey[k] = c.Data.Id; return LicenseVerdict.Yes(); }
                    // Limit, expired or revoked moves on to the next key. Any other refusal stops
                    // the search with its explanation.
                    if (r.Code != "limit" && r.Code != "expired" && r.Code != "revoked") return LicenseVerdict.No(Explain(r));
                }
                return LicenseVerdict.No(FullMessage());        // все переполнены
            }
            catch (NoConnectionException ex)
            {
                // Credit is capped at FreeSeats labels; with 2 already pending, a third is
                // refused.
                if (st.Pending.Count >= FreeSeats) return LicenseVerdict.No(
                    L.F("Нет связи с сервером лицензий ({0}).\n\nБез связи можно выдать не больше {1} соединений, они уже выданы. Проверьте интернет и попробуйте ещё раз.",
                        "No connection to the license server ({0}).\n\nWithout a connection at most {1} connections can be issued, and they already are. Check the internet connection and try again.",
                        ex.Message, FreeSeats));
                // The credit seat gets no SeatKey entry. SyncPending or Activate binds it to a key
                // later.
                st.Seats.Add(k); st.Pending.Add(k);
                // Shows how many credit seats remain, e.g. 2 - 1 = 1 after the first one.
                return LicenseVerdict.Yes(L.F("Нет связи с сервером лицензий — соединение выдано в долг и засчитается при следующей связи (без связи — ещё {0}).",
                    "No connection to the license server — the connection was issued on credit and will be counted next time (left without a connection: {0}).",
                    FreeSeats - st.Pending.Count));
            }
        }

        static string FullMessage()
            => L.F("Все места по лицензиям заняты.\n\nДокупите места (новый ключ добавляется к имеющимся): {0}\nили освободите место, удалив сотрудника на вкладке «Выданные доступы» (не чаще раза в {1} дней).",
                   "All licensed seats are taken.\n\nBuy more seats (a new key adds to the existing ones): {0}\nor free a seat by deleting an employee on the Issued access tab (once every {1} days).",
                   Buy, ReleaseDays);

        static string Explain(ServerReply r)
        {
            switch (r.Code)
            {
                case "limit": return FullMessage();
                case "expired": return L.T("Срок лицензии истёк. Для новых соединений нужен новый ключ.", "The license has expired. New connections need a new key.");
                case "revoked": return L.T("Лицензия отозвана. Свяжитесь с автором: ", "The license has been revoked. Contact the author: ") + Buy;
                case "too_soon": return NextRelease(r.NextRelease);
                // Prefers the server's message, then its code, then "?".
                default: return L.T("Сервер лицензий отказал: ", "The license server refused: ") + (r.Message ?? r.Code ?? "?");
            }
        }

        static string NextRelease(string iso)
        {
            // If the time fails to parse, when stays default, and the text shows "?" instead of a
            // time.
            DateTime when; DateTime.TryParse(iso, null, System.Globalization.DateTimeStyles.RoundtripKind, out when);
            return L.F("Освобождать место можно не чаще раза в {0} дней. Следующее — после {1}.",
                       "A seat can be freed once every {0} days. The next one — after {1}.",
                       ReleaseDays, when == default(DateTime) ? "?" : when.ToLocalTime().ToString("g"));
        }

        /// <summary>Запомнить, сколько занято по ключу по словам сервера, и время проверки.</summary>
        static void Remember(LicenseState st, string keyId, ServerReply r)
        {
            // Stores a count only when it is known and tied to a key; the check time is updated on
            // every reply.
            if (r.Used >= 0 && keyId != null) st.ServerUsedByKey[keyId] = r.Used;
            st.CheckedUtc = DateTime.UtcNow.ToString("o");
        }

        /// <summary>Занято ли место под ярлык.</summary>
        public static bool HoldsSeat(PackagerSettings s, string label)
            => S(s).Seats.Contains(IssuedEntry.Key(label));

        /// <summary>
        /// Освободить место (удалили в журнале). Место можно вернуть не чаще раза в ReleaseDays (14)
        /// дней. Выданное без связи — отдельно: сервер их не ведёт, освобождение ему не шлём.
        /// </summary>
        public static LicenseVerdict Release(PackagerSettings s, string label)
        {
            var st = S(s);
            var k = IssuedEntry.Key(label);
            // A label without a seat has nothing to release.
            if (!st.Seats.Contains(k)) return LicenseVerdict.Yes();

            if (st.Pending.Remove(k)) { st.Seats.Remove(k); return LicenseVerdict.Yes(); }  // «В долг»: сервер их не ведёт.

            // Rate limit: with a last release 3 days ago, the next is 11 days away, so this one is
            // refused.
            DateTime last; if (DateTime.TryParse(st.LastReleaseUtc, null, System.Globalization.DateTimeStyles.RoundtripKind, out last))
            {
                var next = last.ToUniversalTime().AddDays(ReleaseDays);
                // A stored time more than a day in the future, e.g. after the clock moved back, is
                // ignored so it cannot block releases.
                if (next > DateTime.UtcNow && last.ToUniversalTime() <= DateTime.UtcNow.AddDays(1))
                    return LicenseVerdict.No(NextRelease(next.ToString("o")));
            }

            string keyId;
            if (st.SeatKey.TryGetValue(k, out keyId))           // с какого ключа — туда и возвращаем
            {
                // When the key was removed or has expired, no server call is made and the seat is
                // freed only locally.
                var key = Keys(s).Find(x => x.Data.Id == keyId);
                if (key != null && !key.Data.Expired)
                {
                    try
                    {
                        var r = Call("release", key.Text, LicenseKey.SeatId(key.Text, k));
                        Remember(st, keyId, r);
                        // not_found means the server holds no such seat, so the local seat is
                        // still freed.
                        if (!r.Ok && r.Code != "not_found") return LicenseVerdict.No(Explain(r));    // too_soon тоже
                    }
                    catch (NoConnectionException ex) { return LicenseVerdict.No(L.T("Нет связи с сервером лицензий, место освободить нельзя: ", "No connection to the license server, the seat cannot be freed: ") + ex.Message); }
                }
            }
            // Reached after a server release, or when the seat has no key or its key is no longer
            // usable. The time stamp is set in each of these cases.
            st.Seats.Remove(k); st.SeatKey.Remove(k);
            st.LastReleaseUtc = DateTime.UtcNow.ToString("o");
            return LicenseVerdict.Yes();
        }

        /// <summary>«В долг», когда пришла сеть: записать долг серверу. Не поместилось — возвращается текст, иначе null.</summary>
        public static string SyncPending(PackagerSettings s)
        {
            var st = S(s);
            // Nothing to do without credit seats or without an unexpired key.
            if (st.Pending.Count == 0 || Valid(s).Count == 0) return null;
            // Iterates a copy because Pending shrinks inside the loop.
            foreach (var k in st.Pending.ToArray())
            {
                // Valid is read again for each label, so HasRoom sees the SeatKey entry and server
                // count from the previous claim.
                foreach (var c in Valid(s))
                {
                    if (!c.HasRoom) continue;
                    var r = Call("claim", c.Text, LicenseKey.SeatId(c.Text, k));
                    Remember(st, c.Data.Id, r);
                    // The label was already in Seats, so it only loses its credit mark and gains
                    // its key. A label no key accepts stays pending.
                    if (r.Ok) { st.Pending.Remove(k); st.SeatKey[k] = c.Data.Id; break; }
                }
            }
            return st.Pending.Count == 0 ? null
                 : L.F("Соединения, выданные без связи, не поместились в лицензии: {0}.\nОни работают, но новые выдать нельзя, пока не докупите места или не освободите их.",
                       "Connections issued without a connection did not fit into the licenses: {0}.\nThey work, but new ones cannot be issued until you buy more seats or free some.", string.Join(", ", st.Pending));
        }

        /// <summary>Перепроверка ключей и синхронизация «В долг». Null — всё в порядке.</summary>
        public static string Check(PackagerSettings s)
        {
            // Unlike Reserve, connection errors from Call or SyncPending are not caught here and
            // reach the caller.
            var st = S(s);
            var problems = new List<string>();
            foreach (var k in Keys(s))
            {
                // Status query with an empty seat. It covers expired keys too, so their refusals
                // appear among the problems.
                var r = Call("status", k.Text, "");
                Remember(st, k.Data.Id, r);
                if (!r.Ok) problems.Add(k.Data.Owner + " (" + k.Data.SeatsText + "): " + Explain(r));
            }
            var more = SyncPending(s); if (more != null) problems.Add(more);
            return problems.Count == 0 ? null : string.Join("\n\n", problems);
        }

        /// <summary>Добавить ключ: аддитивно, текущие места остаются. Без ответа сервера не принимаем.</summary>
        public static LicenseVerdict Activate(PackagerSettings s, string key)
        {
            string why;
            var d = LicenseKey.Parse(key, out why);
            if (d == null) return LicenseVerdict.No(why);
            // Parse and expiry are checked offline, before any server call.
            if (d.Expired) return LicenseVerdict.No(L.F("Срок этого ключа истёк ({0}).", "This key has expired ({0}).", d.UntilText));
            // Migration first, so journal labels are in Seats and can move onto the new key.
            var st = S(s); EnsureMigrated(s);
            // The normalized form is the one sent to the server and stored.
            key = LicenseKey.Normalize(key);
            // Duplicates are detected by key id, not by text.
            if (Keys(s).Exists(c => c.Data.Id == d.Id)) return LicenseVerdict.No(L.T("Этот ключ уже добавлен.", "This key has already been added."));

            try
            {
                // The key is accepted only after a successful status call. A later failed claim
                // still leaves it added.
                var probe = Call("status", key, "");
                if (!probe.Ok) return LicenseVerdict.No(Explain(probe));
                Remember(st, d.Id, probe);
                // An unknown server count (-1) is treated as 0.
                int used = Math.Max(0, probe.Used);
                // Adopts seats not bound to any key (free, credit, or from the journal) until the
                // key is full. For example, 3 unmapped seats on a 2-seat key with 0 used gives two
                // claims.
                foreach (var k in st.Seats.ToArray())
                {
                    if (st.SeatKey.ContainsKey(k)) continue;
                    if (!d.Unlimited && used >= d.Seats) break;
                    var r = Call("claim", key, LicenseKey.SeatId(key, k));
                    Remember(st, d.Id, r);
                    if (!r.Ok) break;
                    // Adopted credit seats stop being pending. The local count grows by at least
                    // one, or jumps to the server's figure if that is higher.
                    st.SeatKey[k] = d.Id; st.Pending.Remove(k); used = Math.Max(used + 1, r.Used);
                }
                st.Keys.Add(key);
                return LicenseVerdict.Yes();
            }
            catch (NoConnectionException ex)
            {
                return LicenseVerdict.No(L.T("Для активации нужна связь с сервером лицензий: ", "Activation needs a connection to the license server: ") + ex.Message);
            }
        }

        /// <summary>Убрать ключ из списка и забыть насчитанное по нему сервером.</summary>
        public static void Remove(PackagerSettings s, string keyId)
        {
            var st = S(s);
            // Removes every stored string whose id matches. SeatKey entries for that id are kept,
            // so Release later frees those seats locally.
            st.Keys.RemoveAll(k => { string why; return LicenseKey.Parse(k, out why)?.Id == keyId; });
            st.ServerUsedByKey.Remove(keyId);
        }

        /// <summary>Запрос к серверу лицензий; ответ проверяется по подписи и по nonce.</summary>
        static ServerReply Call(string action, string key, string seat)
        {
            // Adds TLS 1.2 to the process-wide protocol set without removing others.
            ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls12;
            // A fresh nonce per request; the reply must echo it.
            var nonce = Nonce();
            // Each value is escaped and the nonce is plain hex, so the body is pure ASCII.
            var form = "action=" + Uri.EscapeDataString(action) +
                       "&key=" + Uri.EscapeDataString(key ?? "") +
                       "&seat=" + Uri.EscapeDataString(seat ?? "") +
                       "&nonce=" + nonce +
                       "&app=" + Uri.EscapeDataString("packager/" + AppInfo.Version);
            var body = Encoding.ASCII.GetBytes(form);

            byte[] data; string sig;
            try
            {
                var req = (HttpWebRequest)WebRequest.Create(LicenseUrl);
                req.Method = "POST"; req.ContentType = "application/x-www-form-urlencoded"; req.UserAgent = "GalnoNo/" + AppInfo.Version;
                // 15-second limits; redirects are not followed.
                req.Timeout = req.ReadWriteTimeout = 15_000; req.AllowAutoRedirect = false;
                using (var sink = req.GetRequestStream()) sink.Write(body, 0, body.Length);
                using (var resp = (HttpWebResponse)req.GetResponse())
                {
                    // Catches any non-200 status that arrives without an exception.
                    if (resp.StatusCode != HttpStatusCode.OK) throw new NoConnectionException("HTTP " + (int)resp.StatusCode);
                    // The signature covers the raw body, so the body is kept as bytes for Verify.
                    sig = resp.Headers["X-GalnoNo-Signature"];
                    data = ReadAll(resp);
                }
            }
            catch (WebException ex) { throw new NoConnectionException(ex.Message); }
            catch (IOException ex) { throw new NoConnectionException(ex.Message); }

            byte[] rs = null;
            // The base64 DER signature is converted to P1363 form. A malformed header leaves rs
            // null for Verify.
            try { if (!string.IsNullOrEmpty(sig)) rs = LicenseKey.DerToP1363(Convert.FromBase64String(sig.Trim())); } catch (FormatException) { }
            // A failed signature check is handled like a lost connection.
            if (!LicenseKey.Verify(LicensePublicKey, data, rs)) throw new NoConnectionException(L.T("ответ сервера не прошёл проверку подписи", "the server reply failed the signature check"));

            ServerReply reply;
            // A body that does not parse becomes null and fails the echo check below.
            try { reply = Json.FromBytes<ServerReply>(data); } catch { reply = null; }
            // Ответ должен относиться именно к этому запросу.
            if (reply == null || reply.Nonce != nonce || reply.Action != action || (reply.Seat ?? "") != (seat ?? ""))
                throw new NoConnectionException(L.T("ответ сервера не относится к этому запросу", "the server reply does not match the request"));
            if (reply.Message != null) reply.Message = Hardening.Clean(reply.Message, 300);     // в окно попадает

            // Server errors and rate limiting are treated as no connection, so Reserve issues on
            // credit instead of refusing.
            if (!reply.Ok && (reply.Code == "server" || reply.Code == "rate")) throw new NoConnectionException(reply.Message ?? reply.Code);
            return reply;
        }

        static string Nonce()
        {
            // 16 random bytes become 32 lowercase hex characters.
            var b = new byte[16];
            using (var rng = RandomNumberGenerator.Create()) rng.GetBytes(b);
            var sb = new StringBuilder(32); foreach (var x in b) sb.Append(x.ToString("x2"));
            return sb.ToString();
        }

        static byte[] ReadAll(HttpWebResponse resp)
        {
            using (var stream = resp.GetResponseStream())
            using (var ms = new MemoryStream())
            {
                var buf = new byte[8192]; int n;
                while ((n = stream.Read(buf, 0, buf.Length)) > 0)
                {
                    // Checked before writing, so a body over 64 KiB is rejected, e.g. 60 KiB read
                    // plus an 8 KiB chunk.
                    if (ms.Length + n > 64 * 1024) throw new NoConnectionException(L.T("слишком длинный ответ сервера", "the server reply is too long"));
                    ms.Write(buf, 0, n);
                }
                return ms.ToArray();
            }
        }
    }
}
