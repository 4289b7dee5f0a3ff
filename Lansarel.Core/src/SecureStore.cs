using System.Security.Cryptography;
using Microsoft.Win32;
namespace Lansarel.Core
{
    /// <summary>
    /// Tamper-resistant per-user storage for the trial record.
    ///
    /// A local record can never be unforgeable on a machine the buyer owns. What
    /// this does is make reverting to a copied file harder:
    ///
    ///   * the record is written to TWO per-user folders, as hidden files, and
    ///     both are read back;
    ///   * callers sign the payload with an HMAC that folds in a per-machine id,
    ///     so a byte-copied file from another machine does not verify.
    ///
    /// HMAC keys are recoverable by anyone who reads this assembly. This raises
    /// the cost of beating the gate; it does NOT make the gate unbeatable.
    /// </summary>
    internal static class SecureStore
    {

        // LANSAREL_TEST_STORE_DIR relocates every per-user store so the real
        // per-user files are never touched by tests.
        // LANSAREL_TEST_MACHINE_ID pins the bound id. Both are inert in real use.
        internal static string MachineId()
        {
            // Checked per call, not cached — tests change the pin mid-process.
            var forced = System.Environment.GetEnvironmentVariable("LANSAREL_TEST_MACHINE_ID");
            // The pin wins over every real source, so a test sees the same id on any host.
            if (!string.IsNullOrEmpty(forced)) return forced;
            // Prefer the per-installation Windows GUID; fall back to the
            // hostname. A byte-copied store on another machine will not verify.
            if (OperatingSystem.IsWindows())
            {
                // Registry access can throw or be denied; any failure drops to the hostname rather
                // than failing the caller.
                try
                {
                    using var k = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Cryptography");
                    // Only a non-empty string counts; a missing key or a value of another type
                    // falls through to the hostname.
                    if (k?.GetValue("MachineGuid") is string g && g.Length > 0)
                        return g.ToLowerInvariant();
                }
                catch { } // swallow-ok: boundary — registry unavailable; the hostname fallback applies
            }
            // Lower-cased like the registry value, so a change of case in the name does not change
            // the bound id.
            return System.Environment.MachineName.ToLowerInvariant();
        }

        /// <summary>HMAC-SHA256 over a message, keyed by secret material, base64.</summary>
        internal static string Hmac(string keyMaterial, string message)
        {
            // Key and message are both UTF-8, so the same strings give the same base64 MAC on
            // every run and machine.
            using var h = new HMACSHA256(System.Text.Encoding.UTF8.GetBytes(keyMaterial));
            return System.Convert.ToBase64String(
                h.ComputeHash(System.Text.Encoding.UTF8.GetBytes(message)));
        }

        /// <summary>
        /// The two locations, in precedence order: two deliberately DIFFERENT
        /// per-user folders (Local AppData + AppData/Roaming), so restoring one
        /// of them leaves the other in place.
        /// </summary>
        internal static string[] StorePaths(string fileName)
        {
            // Checked per call, not cached — tests change the relocation mid-process.
            var forcedDir = System.Environment.GetEnvironmentVariable("LANSAREL_TEST_STORE_DIR");
            // Two subfolders mirror the two real locations, so tests still exercise the two-copy
            // logic.
            if (!string.IsNullOrEmpty(forcedDir))
                return new[] { System.IO.Path.Combine(forcedDir, "a", fileName),
                               System.IO.Path.Combine(forcedDir, "b", fileName) };
            // Order matters only to callers reading in sequence; Local AppData comes first.
            return new[]
            {
                System.IO.Path.Combine(System.Environment.GetFolderPath(
                    System.Environment.SpecialFolder.LocalApplicationData), fileName),
                System.IO.Path.Combine(System.Environment.GetFolderPath(
                    System.Environment.SpecialFolder.ApplicationData), fileName),
            };
        }

        /// <summary>Write the blob to BOTH per-user locations (hidden). Best-effort.</summary>
        internal static void WriteAll(string fileName, string contents)
        {
            // Each path is attempted independently; a failure on the first never stops the second
            // write.
            foreach (var p in StorePaths(fileName))
            {
                try
                {
                    // The folder may not exist yet, for example the test subfolders "a" and "b".
                    System.IO.Directory.CreateDirectory(System.IO.Path.GetDirectoryName(p)!);
                    System.IO.File.WriteAllText(p, contents);
                    // The Hidden flag is added to the existing attributes rather than replacing
                    // them.
                    if (OperatingSystem.IsWindows())
                        System.IO.File.SetAttributes(p,
                            System.IO.File.GetAttributes(p) | System.IO.FileAttributes.Hidden);
                }
                catch { } // swallow-ok: boundary — one location unwritable; the other copy still counts
            }
        }

        /// <summary>Read each readable copy, in order. Callers resolve precedence.</summary>
        internal static System.Collections.Generic.IEnumerable<string> ReadAll(string fileName)
        {
            // A missing or locked copy yields nothing instead of throwing, so zero, one or two
            // texts can come back.
            foreach (var p in StorePaths(fileName))
            {
                string text = null;
                try { text = System.IO.File.ReadAllText(p); }
                catch { } // swallow-ok: boundary — one copy missing/locked; the other copy still counts
                // Only successfully read texts are yielded; an empty file still yields an empty
                // string.
                if (text != null) yield return text;
            }
        }

        /// <summary>
        /// Today's local date at day granularity, as yyyy-MM-dd.
        /// </summary>
        internal static string Today() => System.DateTime.Now.ToString("yyyy-MM-dd");
    }
}
