/*
 * Writes the portal host into a game config file and reads it back. SetPortal validates the host,
 * creates the file when absent, and otherwise rewrites only the SET portal lines while keeping
 * every other line and the file's newline style. It makes a one-time .bak copy, writes the new
 * text to a .tmp file, and swaps that file into place. CurrentPortal matches the same line pattern
 * and returns a host only when exactly one such line exists.
 */
using System.Text;
using System.Text.RegularExpressions;

namespace Launcher.Core
{
    /// <summary>
    /// Created for a new file, Unchanged when the single portal line already matches exactly,
    /// Updated for any rewrite, and Error for a bad host, a read-only file or a caught I/O failure.
    /// </summary>
    public enum PortalResult { Created, Updated, Unchanged, Error }

    /// <summary>
    /// BackupMade is true only when this call created the .bak file.
    /// </summary>
    public sealed record PortalOutcome(PortalResult Result, bool BackupMade, string? Error = null);

    /// <summary>
    /// Запись в конфиг игры. Только SET portal "host".
    /// </summary>
    public static class WtfConfig
    {
        public const string BackupSuffix = ".bak";
        public const string TempSuffix = ".tmp";

        /// <summary>Строка SET portal: регистр не важен, пробелы по краям допускаются.</summary>
        private static readonly Regex PortalLine = new(
            "^\\s*SET\\s+portal\\s+\"[^\"\\r\\n]*\"\\s*$",
            RegexOptions.IgnoreCase | RegexOptions.Compiled);

        /// <summary>Точечная замена portal; если резервной копии ещё нет, создаётся Config.wtf.bak; прочие строки целы.</summary>
        public static PortalOutcome SetPortal(string configPath, string host) =>
            SetPortal(configPath, host, null);

        /// <summary>
        /// beforeSwap receives the temp path after the temp file is flushed and before it replaces
        /// the config; the public overload passes null.
        /// </summary>
        internal static PortalOutcome SetPortal(string configPath, string host, Action<string>? beforeSwap)
        {
            if (!IsValidHost(host))
                return new PortalOutcome(PortalResult.Error, false, "the portal host is empty or contains a quote or newline");
            // The text is always written as canonical "SET portal", so a matching line with
            // another case or spacing, such as `  set portal "h"`, counts as different and is
            // rewritten.
            var setLine = $"SET portal \"{host}\"";

            try
            {
                if (!File.Exists(configPath))
                {
                    var dir = Path.GetDirectoryName(configPath);
                    if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
                    AtomicWrite(configPath, setLine + "\n", exists: false, beforeSwap);
                    return new PortalOutcome(PortalResult.Created, false);
                }

                // This check comes before any backup or temp file is created, so a read-only
                // config is left untouched.
                if (new FileInfo(configPath).IsReadOnly)
                    return new PortalOutcome(PortalResult.Error, false, "Config.wtf is read-only");

                var original = File.ReadAllText(configPath);
                // A single CRLF anywhere switches the whole output to CRLF, so mixed line endings
                // are normalised.
                var newline = original.Contains("\r\n") ? "\r\n" : "\n";
                var lines = new List<string>(original.Replace("\r\n", "\n").Split('\n'));
                // Строка после завершающего перевода не считается отдельной: не наращиваем файл при записи.
                if (lines.Count > 0 && lines[^1].Length == 0) lines.RemoveAt(lines.Count - 1);
                var portalIndices = new List<int>();
                for (var i = 0; i < lines.Count; i++)
                    if (PortalLine.IsMatch(lines[i])) portalIndices.Add(i);

                // Two identical portal lines still cause a rewrite; for example, [a, SET portal
                // "h", b, SET portal "h"] gives indices [1,3], and the result is [a, SET portal
                // "h", b].
                if (portalIndices.Count == 1 && lines[portalIndices[0]] == setLine)
                    return new PortalOutcome(PortalResult.Unchanged, false);

                var result = new List<string>(lines.Count + 1);
                var written = false;
                var deletions = new HashSet<int>(portalIndices.Skip(1));
                for (var i = 0; i < lines.Count; i++)
                {
                    // Only the first portal line is replaced in place; the -1 sentinel never
                    // equals an index, so no replacement happens when there is no match.
                    if (i == (portalIndices.Count > 0 ? portalIndices[0] : -1))
                    {
                        result.Add(setLine);
                        written = true;
                        continue;
                    }
                    if (deletions.Contains(i)) continue;
                    result.Add(lines[i]);
                }
                // When no portal line exists, the setting is appended at the end.
                if (!written) result.Add(setLine);

                var backupMade = false;
                var backupPath = configPath + BackupSuffix;
                // The backup is taken only when none exists, so later calls keep the first copy.
                // It is written before the swap, so the prior text is still saved if the write
                // fails.
                if (!File.Exists(backupPath))
                {
                    File.Copy(configPath, backupPath);
                    backupMade = true;
                }

                // The output always ends with one trailing newline, matching the blank last
                // element removed earlier.
                AtomicWrite(configPath, string.Join(newline, result) + newline, exists: true, beforeSwap);
                return new PortalOutcome(PortalResult.Updated, backupMade);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or System.Security.SecurityException)
            {
                // Removes a half-written temp file. Other exception types are not caught and
                // propagate, and a backup made before the failure is kept.
                TryDelete(configPath + TempSuffix);
                return new PortalOutcome(PortalResult.Error, false, ex.Message);
            }
        }

        private static void AtomicWrite(string configPath, string content, bool exists, Action<string>? beforeSwap)
        {
            var tmp = configPath + TempSuffix;
            // A leftover temp file may carry the read-only attribute, which would make
            // FileMode.Create fail, so its attributes are cleared first.
            if (File.Exists(tmp)) File.SetAttributes(tmp, FileAttributes.Normal);
            using (var stream = new FileStream(tmp, FileMode.Create, FileAccess.Write, FileShare.None))
            {
                // UTF-8 is written without a byte-order mark.
                var bytes = new UTF8Encoding(false).GetBytes(content);
                stream.Write(bytes, 0, bytes.Length);
                // Flush(true) pushes the data through to disk before the swap.
                stream.Flush(true);
            }
            beforeSwap?.Invoke(tmp);
            // An existing config is swapped in with File.Replace, with no extra backup and
            // metadata errors ignored; a new file is simply moved into place.
            if (exists) File.Replace(tmp, configPath, null, true);
            else File.Move(tmp, configPath);
        }

        /// <summary>
        /// Best-effort cleanup: every exception is swallowed.
        /// </summary>
        private static void TryDelete(string path) { try { if (File.Exists(path)) File.Delete(path); } catch { } }

        /// <summary>portal из файла: единственная валидная строка SET portal, иначе null.</summary>
        public static string? CurrentPortal(string configPath)
        {
            try
            {
                if (!File.Exists(configPath)) return null;
                string? result = null;
                foreach (var line in File.ReadLines(configPath))
                {
                    var m = Regex.Match(line, "^\\s*SET\\s+portal\\s+\"([^\"\\r\\n]*)\"\\s*$", RegexOptions.IgnoreCase);
                    if (m.Success)
                    {
                        // A second match returns null even when both lines carry the same host.
                        if (result != null) return null;
                        result = m.Groups[1].Value;
                    }
                }
                return result;
            }
            catch { return null; }
        }

        /// <summary>
        /// Rejects null, empty and whitespace-only hosts, quotes, CR and LF; inner spaces are
        /// allowed, so "my host" passes.
        /// </summary>
        public static bool IsValidHost(string host) =>
            !string.IsNullOrWhiteSpace(host) && !host.Contains('"') && !host.Contains('\n') && !host.Contains('\r');
    }
}
