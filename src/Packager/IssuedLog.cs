using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace GalnoNo.Packager
{
    /// <summary>Журнал выданных через упаковщик соединений (JSONL в %AppData%\GalnoNo\issued.jsonl).</summary>
    public static class IssuedLog
    {
        /// <summary>
        /// The log lives beside the other application data, so every method here reads and writes
        /// the same single file.
        /// </summary>
        static string FilePath { get { return Path.Combine(GalnoNo.Common.AppInfo.AppDataDir, "issued.jsonl"); } }

        public static void Add(IssuedEntry e)
        {
            // The file grows oldest-first, one JSON object per line. UTF-8 is written without a
            // BOM so the first line parses like the rest.
            File.AppendAllText(FilePath, GalnoNo.Common.Json.ToString(e) + "\n", new UTF8Encoding(false));
        }

        /// <summary>В файле старые записи в начале, новые дописываются в конец. Возвращается список новыми сверху.</summary>
        public static List<IssuedEntry> Load()
        {
            var list = new List<IssuedEntry>();
            if (!File.Exists(FilePath)) return list;
            foreach (var line in File.ReadAllLines(FilePath, Encoding.UTF8))
            {
                if (string.IsNullOrWhiteSpace(line)) continue;
                // A line that fails to parse is dropped from the list. Remove and StripNotes
                // rewrite from that list, so such lines vanish from the file.
                try { list.Add(GalnoNo.Common.Json.FromString<IssuedEntry>(line)); } catch { /* битая строка — пропускаем */ }
            }
            list.Reverse();                                     // для отображения — новые сверху
            return list;
        }

        /// <summary>Запись совпадает с уже найденной: дата и ярлык.</summary>
        static bool Same(IssuedEntry a, IssuedEntry b)
            => a.DateUtc == b.DateUtc && a.Label == b.Label;

        /// <summary>Перезаписать весь файл списком (новые сверху) через временный .tmp.</summary>
        static void Rewrite(List<IssuedEntry> newestFirst)
        {
            var sb = new StringBuilder();
            // Walk backwards so the file keeps its oldest-first order.
            for (int i = newestFirst.Count - 1; i >= 0; i--)    // в файле — старые сверху
                sb.Append(GalnoNo.Common.Json.ToString(newestFirst[i])).Append('\n');
            var tmp = FilePath + ".tmp";
            File.WriteAllText(tmp, sb.ToString(), new UTF8Encoding(false));
            // File.Move throws if the target exists, so the old file is deleted first.
            if (File.Exists(FilePath)) File.Delete(FilePath);
            File.Move(tmp, FilePath);
        }

        public static void Remove(IssuedEntry victim)
        {
            var all = Load();
            // Matching goes by date and label, not by reference. Because the list is newest-first,
            // only the newest duplicate is removed.
            var i = all.FindIndex(e => Same(e, victim));
            if (i < 0) return;
            all.RemoveAt(i);
            Rewrite(all);
        }

        /// <summary>Примечания из старых записей. По ключу ярлыка; берётся примечание самой свежей записи.</summary>
        public static Dictionary<string, string> LegacyNotes()
        {
            var map = new Dictionary<string, string>();
            foreach (var e in Load())                           // свежие сверху
            {
                var k = IssuedEntry.Key(e.Label);
                // The first note seen for a label wins, and Load is newest-first, so that is the
                // latest note.
                if (!string.IsNullOrEmpty(e.Note) && !map.ContainsKey(k)) map[k] = e.Note;  // свежее не затирается
            }
            return map;
        }

        /// <summary>Убрать примечания из файла — чтобы журнал не пух. Выкашиваются только они.</summary>
        public static void StripNotes()
        {
            var all = Load();
            // Skip the rewrite when there is nothing to strip.
            if (!all.Exists(e => e.Note != null)) return;
            foreach (var e in all) e.Note = null;
            Rewrite(all);
        }

        public static bool HasEmployee(string label)
        {
            var key = IssuedEntry.Key(label);
            return Load().Exists(e => IssuedEntry.Key(e.Label) == key);
        }
    }
}
