/*
 * Checks bundled files against SHA-256 hashes built into the code. Load fills a case-insensitive
 * dictionary from CollectHashes. Modified resolves each relative key under AppPaths.Root, hashes
 * that file and reports the paths that are missing, unreadable or mismatched. Problems, Ok and
 * HasManifest recompute everything on every access.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace IdmApp
{
    // Verifies bundled files against the SHA-256 manifest compiled into this assembly.
    public static class Integrity
    {
        // Expected hashes for every bundled enforcement/UI file.
        static void CollectHashes(Dictionary<string,string> into) { into["bin\\EtwMeter.exe"]="eb7bfedc8081ad57ac51788a880ee5bb0755f1725ae5386b7f4e3a61c6de60f7"; into["native\\idm-wfp.exe"]="29c9c368ed1e1c36fc1199ef82046df84dfbed49e3a4f8040601c7a6c68e9782"; into["renderer\\index.html"]="b795fe0061d4318fd542b6fba21f5704453b3f49d21d0e6c5c14cbe8a7047fce"; into["renderer\\app.js"]="06a189fdb16b7616847c019275d434d5268ee6596cc52a5d2e28efbbd8bc5186"; into["renderer\\idm-webview-bridge.js"]="f7d955b10ba69925dfab8fec274087c09dd8395aa0530894f4b75630a314f595"; }

        static Dictionary<string,string> Load()
        {
            var d = new Dictionary<string,string>(StringComparer.OrdinalIgnoreCase);
            // If filling throws, whatever was added before the throw is returned, and HasManifest
            // reflects only those entries.
            try { CollectHashes(d); } catch { }
            return d;
        }

        static string Hash(string path)
        {
            using (var sha = SHA256.Create())
            using (var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
            {
                // The file is streamed through SHA-256 and rendered as 64 lowercase hex
                // characters. FileShare.ReadWrite lets hashing proceed while another process holds
                // the file open for writing.
                var h = sha.ComputeHash(fs);
                var sb = new StringBuilder(h.Length * 2);
                foreach (var b in h) sb.Append(b.ToString("x2"));
                return sb.ToString();
            }
        }

        // Returns relative paths that are missing or modified.
        public static List<string> Modified()
        {
            var manifest = Load();
            var issues = new List<string>();
            foreach (var kv in manifest)
            {
                var full = Path.Combine(AppPaths.Root, kv.Key);
                try
                {
                    // Missing and unreadable files get a suffix, while a hash mismatch adds the
                    // bare key.
                    if (!File.Exists(full)) { issues.Add(kv.Key + " (missing)"); continue; }
                    var actual = Hash(full);
                    // The comparison ignores case, so uppercase hex in the table would still
                    // match.
                    if (!string.Equals(actual, kv.Value, StringComparison.OrdinalIgnoreCase)) issues.Add(kv.Key);
                }
                catch { issues.Add(kv.Key + " (unreadable)"); }
            }
            return issues;
        }

        public static List<string> Problems => Modified();
        /// <summary>
        /// Ok rehashes every listed file on each read, and it is true when the manifest is empty.
        /// </summary>
        public static bool Ok => Problems.Count == 0;
        public static bool HasManifest => Load().Count > 0;
    }
}
