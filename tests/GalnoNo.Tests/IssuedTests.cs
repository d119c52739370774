/*
 * Tests for the log of issued connections, where employees are matched by a normalized key, and
 * for the settings that hang off it: stored codes, per-employee notes and license seats. The tests
 * cover how the main window lists the log, what deleting an entry releases, and how the first
 * start moves notes out of the log into the settings. xUnit builds a new instance for every test,
 * so the constructor's Sandbox.Fresh call runs before each one. MainForm is opened over a
 * PackagerSettings object, and its members are driven through Sandbox.Call and read through
 * Sandbox.Field.
 */
using System;
using System.IO;
using System.Windows.Forms;
using GalnoNo.Common;
using GalnoNo.Packager;
using Xunit;

namespace GalnoNo.Tests
{
    public class IssuedTests
    {
        public IssuedTests() { Sandbox.Fresh(); }

        /// <summary>
        /// DateUtc is set minutesAgo before now in round-trip "o" format, so a smaller argument
        /// gives a newer entry. VpnUser comes from the lowercased label, so "Bob" gives "bob.vpn".
        /// </summary>
        static IssuedEntry Entry(string label, int minutesAgo)
        {
            return new IssuedEntry
            {
                DateUtc = DateTime.UtcNow.AddMinutes(-minutesAgo).ToString("o"), Label = label,
                Host = "(set by setup)", VpnUser = label.ToLowerInvariant() + ".vpn", Mail = "log@example.org"
            };
        }

        [Fact]
        public void EmployeeKeyIgnoresCaseAndBlanks()
        {
            // Case and leading or trailing blanks do not change the key, but a single different
            // letter does.
            Assert.Equal(IssuedEntry.Key("Ann Lee"), IssuedEntry.Key("  ann LEE "));
            Assert.NotEqual(IssuedEntry.Key("Ann Lee"), IssuedEntry.Key("Ann Lea"));
            // A null name gives an empty key instead of throwing.
            Assert.Equal("", IssuedEntry.Key(null));
            IssuedLog.Add(Entry("Ann Lee", 5));
            // HasEmployee goes through the same key, so a query with different case and spacing
            // still finds the logged entry.
            Assert.True(IssuedLog.HasEmployee(" ANN lee"));
            Assert.False(IssuedLog.HasEmployee("Bob"));
        }

        [Fact]
        public void IssuedTabListsNewestFirstWithCodeIconAndNote()
        {
            var s = new PackagerSettings();
            var ann = Entry("Ann", 10);
            var bob = Entry("Bob", 1);
            IssuedLog.Add(ann);
            IssuedLog.Add(bob);
            // Codes are keyed per entry through Sandbox.CodeKey, while Notes are keyed per
            // employee. A note stored under the lowercase "ann" therefore reaches the entry
            // labelled "Ann".
            s.Codes[Sandbox.CodeKey(bob)] = "ABCD-EFGH-JKLM";
            s.Notes[IssuedEntry.Key("ann")] = "on vacation";
            // Marking the license as already migrated keeps this test separate from the start-up
            // migration that the last test checks.
            s.License.Migrated = true;

            using (var form = new MainForm(s, Sandbox.Master))
            {
                Sandbox.Call(form, "ReloadIssued");
                var list = Sandbox.Field<ListView>(form, "_issued");
                // Columns read below: 1 is the label, 2 is a glyph shown when a code is stored, 4
                // is the VPN user and 6 is the note. The entry made 1 minute ago comes first even
                // though it was added second.
                Assert.Equal(2, list.Items.Count);
                Assert.Equal("Bob", list.Items[0].SubItems[1].Text);
                Assert.Equal("\uE890", list.Items[0].SubItems[2].Text);
                Assert.Equal("bob.vpn", list.Items[0].SubItems[4].Text);
                Assert.Equal("Ann", list.Items[1].SubItems[1].Text);
                // The older entry has no stored code, so its glyph column is empty.
                Assert.Equal("", list.Items[1].SubItems[2].Text);
                Assert.Equal("on vacation", list.Items[1].SubItems[6].Text);
            }
        }

        [Fact]
        public void DeletingTheLastEntryFreesTheSeatOnceIn14Days()
        {
            var s = new PackagerSettings();
            var ann1 = Entry("Ann", 20);
            // The trailing blank and lower case give the same key as the first entry, so both
            // entries belong to one employee.
            var ann2 = Entry("ann ", 10);
            var bob = Entry("Bob", 5);
            // Seats are reserved by employee name and do not depend on log entries.
            Assert.True(LicenseManager.Reserve(s, "Ann").Allowed);
            Assert.True(LicenseManager.Reserve(s, "Bob").Allowed);
            IssuedLog.Add(ann1); IssuedLog.Add(ann2); IssuedLog.Add(bob);
            s.Codes[Sandbox.CodeKey(ann1)] = "AAAA-AAAA-AAAA";
            s.Codes[Sandbox.CodeKey(ann2)] = "BBBB-BBBB-BBBB";
            s.Notes[IssuedEntry.Key("Ann")] = "auditor";

            using (var form = new MainForm(s, Sandbox.Master))
            {
                // Not her last entry: the seat, the other code and the note stay.
                Sandbox.Call(form, "DeleteEntry", ann1);
                // Another entry with the same key is still in the log, so the seat is kept. Only
                // the deleted entry's code is dropped.
                Assert.True(LicenseManager.HoldsSeat(s, "Ann"));
                Assert.False(s.Codes.ContainsKey(Sandbox.CodeKey(ann1)));
                Assert.True(s.Codes.ContainsKey(Sandbox.CodeKey(ann2)));
                Assert.True(s.Notes.ContainsKey(IssuedEntry.Key("Ann")));

                // Deleting the employee's last entry frees the seat and drops the note. The log
                // and the used count keep only the other employee.
                Sandbox.Call(form, "DeleteEntry", ann2);
                Assert.False(LicenseManager.HoldsSeat(s, "Ann"));
                Assert.False(s.Notes.ContainsKey(IssuedEntry.Key("Ann")));
                Assert.Single(IssuedLog.Load());
                Assert.Equal(1, LicenseManager.Used(s));
            }

            // The next seat only after 14 days.
            var again = LicenseManager.Release(s, "Bob");
            // That deletion already used the 14-day allowance, so an explicit Release is refused
            // and the seat stays taken.
            Assert.False(again.Allowed);
            Assert.StartsWith("A seat can be freed once every 14 days.", again.Message);
            Assert.True(LicenseManager.HoldsSeat(s, "Bob"));
        }

        [Fact]
        public void StartMovesNotesOutOfAnOldLogAndTakesSeatsOnce()
        {
            // Both entries share one key. The note on the newer entry (5 minutes ago) is the one
            // expected to win over the older one (10 minutes ago).
            var ann = Entry("Ann", 10); ann.Note = "older note";
            var ann2 = Entry("Ann", 5); ann2.Note = "newest note";
            var bob = Entry("Bob", 1);
            IssuedLog.Add(ann); IssuedLog.Add(ann2); IssuedLog.Add(bob);
            var s = new PackagerSettings();

            // While the settings cannot be saved, the notes stay in the log.
            string blocked = Path.Combine(AppInfo.AppDataDir, "packager.dat.tmp");
            // A directory sitting on the temp file's path stops that file from being written, so
            // the save fails.
            Directory.CreateDirectory(blocked);
            try
            {
                // This run uses a separate settings object. The finally block removes the
                // directory even if the assertion fails, so the next start can save.
                using (new MainForm(new PackagerSettings(), Sandbox.Master)) { }
                Assert.Contains(IssuedLog.Load(), e => e.Note == "newest note");
            }
            finally { Directory.Delete(blocked); }

            using (new MainForm(s, Sandbox.Master)) { }

            // After a successful save, the newest note sits in Notes and every log entry has lost
            // its Note. The rewritten issued.jsonl holds no "note" text at all.
            Assert.Equal("newest note", s.Notes[IssuedEntry.Key("Ann")]);
            Assert.All(IssuedLog.Load(), e => Assert.Null(e.Note));
            Assert.DoesNotContain("note", File.ReadAllText(Path.Combine(AppInfo.AppDataDir, "issued.jsonl")));
            // Three entries but only two distinct keys, so the migration takes two seats.
            Assert.Equal(2, LicenseManager.Used(s));
            Assert.True(s.License.Migrated);

            // Taken once: a later log entry is not counted by the migration again.
            IssuedLog.Add(Entry("Cid", 0));
            // Migrated is now set, so calling EnsureMigrated again does not take a seat for the
            // new entry.
            LicenseManager.EnsureMigrated(s);
            Assert.Equal(2, LicenseManager.Used(s));
        }
    }
}
