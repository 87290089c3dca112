/*
 * Installs, removes or counts Windows Filtering Platform filters that allow or block outbound
 * connections per application, driven by a small JSON config read with regular expressions. Main
 * opens the filter engine and stores its handle in the shared static `engine`, which every helper
 * uses, so that handle must be set before any of them is called. Enforcement always first deletes
 * every filter in this tool's sublayers through RemoveOrCountOurs, then calls BuildAll to add them
 * again. In plain enforce mode this runs inside one engine transaction. In live mode the session
 * is dynamic, so its filters last only as long as the engine handle, which is closed on quit, end
 * of input or when the parent process exits.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;

namespace IxroVia
{
    // Single sublayer, strict tiering by filter weight:
    // weight 15 = app-blocks, weight 12 = app-allows,
    // weight 8 = needed connectivity, weight 1 = catch-all block.
    internal static class IdmWfp
    {
        /// <summary>
        /// The numeric values are those the filter engine expects for action, match and value
        /// types, and for the loopback condition flag.
        /// </summary>
        const uint ACTION_BLOCK = 0x1001, ACTION_PERMIT = 0x1002;
        const uint MATCH_EQUAL = 0, MATCH_EQUAL_CASE_SENSITIVE = 9, MATCH_PREFIX = 11, MATCH_FLAGS_ALL_SET = 6;
        const uint TYPE_EMPTY = 0, TYPE_UINT8 = 1, TYPE_UINT16 = 2, TYPE_UINT32 = 3, TYPE_BYTE_BLOB = 12;
        const uint COND_FLAG_IS_LOOPBACK = 0x00000001;
        const byte PROTO_TCP = 6;         // IANA TCP (wire-format, not a Windows constant)
        const byte PROTO_UDP = 17;        // IANA UDP (wire-format, not a Windows constant)

        /// <summary>
        /// HRESULTs are negative as int, so unchecked casts let them be compared directly with the
        /// int return codes of the P/Invoke calls.
        /// </summary>
        const int FWP_E_ALREADY_EXISTS_NEG = unchecked((int)0x80320009);
        const int FWP_E_SUBLAYER_NOT_FOUND_NEG = unchecked((int)0x80320007);
        const int FWP_E_IN_USE_NEG = unchecked((int)0x8032000A);
        const int FWP_E_DYNAMIC_SESSION_IN_PROGRESS_NEG = unchecked((int)0x8032000B);
        const uint FWPM_SESSION_FLAG_DYNAMIC = 1;
        const uint RPC_C_AUTHN_WINNT = 10;
        const uint PROCESS_QUERY_LIMITED_INFORMATION = 0x1000;
        const uint STILL_ACTIVE = 259;

        // deterministic GUID per rule-name so repeat enforcement replaces (no stacking)
        static Guid StableGuid(string seed) { using (var m = MD5.Create()) { var h = m.ComputeHash(Encoding.UTF8.GetBytes(seed)); var g = new byte[16]; Array.Copy(h, g, 16); g[7] = (byte)((g[7] & 0x0f) | 0x50); return new Guid(g); } }
        /// <summary>
        /// Only SUBLAYER_MAIN is ever created by BuildAll; the other three sublayer keys are only
        /// matched and deleted during cleanup, so filters left in them are removed too.
        /// </summary>
        static readonly Guid LAYER_CONNECT_V4 = new Guid(0xc38d57d1,0x05a7,0x4c33,0x90,0x4f,0x7f,0xbc,0xee,0xe6,0x0e,0x82);
        static readonly Guid LAYER_CONNECT_V6 = new Guid(0x4a72393b,0x319f,0x44bc,0x84,0xc3,0xba,0x54,0xdc,0xb3,0xb6,0xb4);
        static readonly Guid SUBLAYER_MAIN    = new Guid(0x27e8a4f0,0x6d5c,0x4a1e,0x8c,0x99,0x77,0xe0,0x1f,0x21,0x4c,0x05);
        static readonly Guid SUBLAYER_ENFORCE = new Guid(0xb4d2a1c9,0x77e2,0x4b8d,0x9a,0x64,0x5c,0x30,0xe6,0xf2,0xd1,0x01);
        static readonly Guid SUBLAYER_ALLOW   = new Guid(0x3a07d6c4,0x52b1,0x49e8,0x8f,0x2d,0x6b,0xe9,0x4a,0xc7,0x30,0x55);
        static readonly Guid SUBLAYER_BLOCK   = new Guid(0x8c3f9e2a,0x11d4,0x4a07,0x9b,0x6e,0x2f,0x70,0x5c,0xe1,0xa8,0x33);

        // Constants for the native structures (sizes are in bytes, x64 layout):
        const int CONDSIZE = 40;              // FWPM_FILTER_CONDITION0
        /// <summary>
        /// OFF_MATCHTYPE (16) is the match-type offset inside a 40-byte
        /// condition; OFF_SUBLAYERKEY (80) is where the subLayerKey GUID sits in an enumerated
        /// FWPM_FILTER0 on x64.
        /// </summary>
        const int OFF_MATCHTYPE = 16, OFF_SUBLAYERKEY = 80, OFF_FILTERID = 184;

        /// <summary>
        /// The IntPtr overload passes no session, which gives a non-dynamic session; the ref
        /// overload is used by RunLive to request a dynamic one.
        /// </summary>
        [DllImport("fwpuclnt.dll")] static extern int FwpmEngineOpen0(IntPtr a, uint b, IntPtr c, IntPtr d, out IntPtr e);
        [DllImport("fwpuclnt.dll")] static extern int FwpmEngineOpen0(IntPtr a, uint b, IntPtr c, ref FWPM_SESSION0 d, out IntPtr e);
        [DllImport("kernel32.dll")] static extern IntPtr OpenProcess(uint access, bool inherit, int pid);
        [DllImport("kernel32.dll")] static extern bool GetExitCodeProcess(IntPtr h, out uint code);
        [DllImport("fwpuclnt.dll")] static extern int FwpmEngineClose0(IntPtr e);
        [DllImport("fwpuclnt.dll")] static extern int FwpmTransactionBegin0(IntPtr e, uint f);
        [DllImport("fwpuclnt.dll")] static extern int FwpmTransactionCommit0(IntPtr e);
        [DllImport("fwpuclnt.dll")] static extern int FwpmTransactionAbort0(IntPtr e);
        [DllImport("fwpuclnt.dll")] static extern int FwpmSubLayerAdd0(IntPtr engine, ref FWPM_SUBLAYER0 s, IntPtr sd);
        [DllImport("fwpuclnt.dll")] static extern int FwpmSubLayerDeleteByKey0(IntPtr engine, ref Guid key);
        [DllImport("fwpuclnt.dll")] static extern int FwpmFilterAdd0(IntPtr engine, ref FWPM_FILTER0 f, IntPtr sd, out ulong id);
        [DllImport("fwpuclnt.dll")] static extern int FwpmFilterDeleteById0(IntPtr engine, ulong id);
        [DllImport("fwpuclnt.dll")] static extern int FwpmFilterDeleteByKey0(IntPtr engine, ref Guid key);
        [DllImport("fwpuclnt.dll")] static extern int FwpmFilterCreateEnumHandle0(IntPtr engine, IntPtr enumTemplate, out ulong h);
        [DllImport("fwpuclnt.dll")] static extern int FwpmFilterEnum0(IntPtr engine, ulong h, uint count, out IntPtr arr, out uint numEntries);
        [DllImport("fwpuclnt.dll")] static extern int FwpmFreeMemory0(ref IntPtr obj);
        [DllImport("fwpuclnt.dll", CharSet = CharSet.Unicode)] static extern int FwpmGetAppIdFromFileName0(string fileName, out IntPtr appId);
        [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)] static extern uint QueryDosDeviceW(string deviceName, StringBuilder targetPath, int max);

        static Guid COND_ALE_APP_ID   = new Guid(0xd78e1e87,0x8644,0x4ea5,0x94,0x37,0xd8,0x09,0xec,0xef,0xc9,0x71);
        static Guid COND_IP_PROTOCOL  = new Guid(0x3971ef2b,0x623e,0x4f9a,0x8c,0xb1,0x6e,0x79,0xb8,0x06,0xb9,0xa7);
        static Guid COND_IP_REMOTE_PORT = new Guid(0xc35a604d,0xd22b,0x4e1a,0x91,0xb4,0x68,0xf6,0x74,0xee,0x67,0x4b);
        static Guid COND_FLAGS        = new Guid(0x632ce23b,0x5167,0x435c,0x86,0xd7,0xe9,0x03,0x68,0x4a,0xa8,0x0c);

        /// <summary>
        /// Shared engine handle for all helpers; Main or RunLive sets it right after opening and
        /// closes it before returning.
        /// </summary>
        static IntPtr engine = IntPtr.Zero;

        /// <summary>
        /// For TYPE_BYTE_BLOB conditions Val points to an unmanaged FWP_BYTE_BLOB; for integer
        /// types the value is taken from Raw instead.
        /// </summary>
        private class Cond { public Guid Field; public uint Match; public uint Type; public IntPtr Val; public uint Raw; }

        private struct FWPM_ACTION0 { public uint type; public Guid filterType; }
        private struct FWPM_DISPLAY_DATA0 { public IntPtr name; public IntPtr description; }
        private struct FWP_BYTE_BLOB { public uint size; public IntPtr data; }
        private struct FWP_VALUE0 { public uint type; public IntPtr value; }
        /// <summary>
        /// Field order and types must mirror the native struct exactly because it is passed by ref
        /// to FwpmFilterAdd0; for TYPE_UINT8 the weight is stored inline in the pointer-sized value
        /// field.
        /// </summary>
        private struct FWPM_FILTER0 {
            public Guid filterKey;
            public FWPM_DISPLAY_DATA0 displayData;
            public uint flags;
            public IntPtr providerKey;
            public FWP_BYTE_BLOB providerData;
            public Guid layerKey;
            public Guid subLayerKey;
            public FWP_VALUE0 weight;
            public uint numFilterConditions;
            public IntPtr filterCondition;
            public FWPM_ACTION0 action;
            public ulong rawContext;
            public Guid providerContextKey;
            public IntPtr reserved;
            public ulong filterId;
            public FWP_VALUE0 effectiveWeight;
        }
        private struct FWPM_SESSION0 {
            public Guid sessionKey;
            public FWPM_DISPLAY_DATA0 displayData;
            public uint flags;
            public uint txnWaitTimeoutInMSec;
            public uint processId;
            public IntPtr sid;
            public IntPtr username;
            public int kernelMode;
        }
        private struct FWPM_SUBLAYER0 {
            public Guid subLayerKey;
            public FWPM_DISPLAY_DATA0 displayData;
            public uint flags;
            public IntPtr providerKey;
            public FWP_BYTE_BLOB providerData;
            public ushort weight;
        }

        /// <summary>
        /// Copies the string as NUL-terminated UTF-16 into unmanaged memory for displayData
        /// pointers; null becomes an empty string, so the pointer is never zero.
        /// </summary>
        static IntPtr WStr(string s) { if (s == null) s = ""; byte[] b = Encoding.Unicode.GetBytes(s + "\0"); IntPtr p = Marshal.AllocHGlobal(b.Length); Marshal.Copy(b, 0, p, b.Length); return p; }
        /// <summary>
        /// Allocates at least one byte, so even an empty array yields a valid pointer.
        /// </summary>
        static IntPtr BlobBytes(byte[] b) { IntPtr p = Marshal.AllocHGlobal(Math.Max(1, b.Length)); if (b.Length > 0) Marshal.Copy(b, 0, p, b.Length); return p; }

        /// <summary>
        /// Lays out an array of native filter conditions by hand: GUID at 0, match type at 16,
        /// value type at 24 and value at 32, 40 bytes each; returns zero for no conditions, which
        /// AddFilter pairs with a count of 0.
        /// </summary>
        static IntPtr BuildConditions(Cond[] conds) {
            if (conds == null || conds.Length == 0) return IntPtr.Zero;
            // The whole buffer is zeroed first, because integer values are written with 32-bit
            // stores, and the upper bytes of the 8-byte value slot must stay zero.
            IntPtr buf = Marshal.AllocHGlobal(CONDSIZE * conds.Length); byte[] z = new byte[CONDSIZE * conds.Length]; Marshal.Copy(z, 0, buf, z.Length);
            for (int i = 0; i < conds.Length; i++) {
                IntPtr c = new IntPtr(buf.ToInt64() + (long)CONDSIZE * i);
                byte[] gb = conds[i].Field.ToByteArray(); for (int k = 0; k < 16; k++) Marshal.WriteByte(c, k, gb[k]);
                Marshal.WriteInt32(c, OFF_MATCHTYPE, (int)conds[i].Match); Marshal.WriteInt32(c, 24, (int)conds[i].Type);
                // Blobs store a pointer at offset 32; UINT8, UINT16 and UINT32 values go in the
                // low bytes of the same slot, so proto 17 is written as the int 17.
                if (conds[i].Type == TYPE_BYTE_BLOB) Marshal.WriteIntPtr(c, 32, conds[i].Val); else Marshal.WriteInt32(c, 32, (int)conds[i].Raw);
            }
            return buf;
        }
        static Cond EqProto(byte proto) { return new Cond { Field = COND_IP_PROTOCOL, Match = MATCH_EQUAL, Type = TYPE_UINT8, Raw = proto }; }
        static Cond EqPort(ushort port) { return new Cond { Field = COND_IP_REMOTE_PORT, Match = MATCH_EQUAL, Type = TYPE_UINT16, Raw = port }; }
        /// <summary>
        /// Matches only when the loopback bit is set in the connection flags, which the tier-8
        /// permit filters use to keep local traffic working under the catch-all.
        /// </summary>
        static Cond LoopbackCond() { return new Cond { Field = COND_FLAGS, Match = MATCH_FLAGS_ALL_SET, Type = TYPE_UINT32, Raw = COND_FLAG_IS_LOOPBACK }; }

        // ALE_APP_ID blob bytes as produced by FwpmGetAppIdFromFileName0.
        private static byte[] CanonicalBlobBytes(string winPath) {
            IntPtr blob;
            int hr = FwpmGetAppIdFromFileName0(winPath, out blob);
            if (hr != 0 || blob == IntPtr.Zero) return null;
            int size = Marshal.ReadInt32(blob, 0); IntPtr data = Marshal.ReadIntPtr(blob, 8);
            byte[] bytes = new byte[Math.Max(0, size)];
            if (size > 0 && data != IntPtr.Zero) Marshal.Copy(data, bytes, 0, size);
            FwpmFreeMemory0(ref blob);
            return bytes;
        }
        /// <summary>
        /// Builds an ALE_APP_ID condition from one of several blob shapes chosen by the variant
        /// string; null or unknown variants fall back to the canonical blob from
        /// CanonicalBlobBytes. Returns null when the chosen body is unavailable, for example the
        /// default case when the API conversion failed. The returned condition owns a 16-byte
        /// unmanaged FWP_BYTE_BLOB whose data pointer is zero for an empty body.
        /// </summary>
        static Cond AppIdVariant(string winPath, string variant) {
            string dev = DevicePath(winPath);                       // \device\HarddiskVolumeX\...
            byte[] canon = CanonicalBlobBytes(winPath);             // API-canonical blob
            byte[] body;
            uint match = MATCH_EQUAL;
            switch ((variant ?? "canon").Trim().ToLowerInvariant()) {
                case "mannul":    body = Encoding.Unicode.GetBytes(dev + "\0"); break;                  // MANUAL dev path + 1 NUL
                case "mannonnul": body = Encoding.Unicode.GetBytes(dev);        break;                  // MANUAL dev path no NUL
                case "prefix":    match = MATCH_PREFIX; body = canon;           break;                  // canonical + match 11
                case "prefixman": match = MATCH_PREFIX; body = Encoding.Unicode.GetBytes(dev); break;   // manual + match=prefix
                case "empty":     body = new byte[0];                           break;                  // empty blob
                // Appends two zero bytes, one UTF-16 NUL: a 60-byte canonical blob gives a 62-byte
                // body.
                case "canonplus": if (canon == null) return null; body = new byte[canon.Length+2]; Array.Copy(canon, body, canon.Length); break;  // canonical + extra NUL
                // Drops the final two bytes only when both are zero; otherwise the canonical blob
                // is used unchanged.
                case "canonminus":if (canon == null) return null; else if (canon.Length >= 2 && canon[canon.Length-2]==0 && canon[canon.Length-1]==0){ body = new byte[canon.Length-2]; Array.Copy(canon, body, canon.Length-2); break; } else { body = canon; break; }  // one fewer NUL
                case "casesen":   match = MATCH_EQUAL_CASE_SENSITIVE;           body = canon;                  break;                  // API canon + case-sensitive match
                default:          body = canon; break;                                                                                  // API canon
            }
            if (body == null) return null;
            IntPtr blob = Marshal.AllocHGlobal(16);
            Marshal.WriteInt32(blob, 0, body.Length);
            Marshal.WriteIntPtr(blob, 8, body.Length == 0 ? IntPtr.Zero : BlobBytes(body));
            return new Cond { Field = COND_ALE_APP_ID, Match = match, Type = TYPE_BYTE_BLOB, Val = blob };
        }
        /// <summary>
        /// Block entries always use this canonical form, while allow entries may pick a variant.
        /// </summary>
        static Cond AppId(string winPath) {
            return AppIdVariant(winPath, "canon");
        }

        /// <summary>
        /// Creates the sublayer and treats "already exists" as success, so repeated runs, or a
        /// second call in the same BuildAll, do not fail.
        /// </summary>
        static int EnsureSubLayer(Guid key, string name, string desc, ushort weight) {
            var s = new FWPM_SUBLAYER0();
            s.subLayerKey = key;
            s.displayData.name = WStr(name);
            s.displayData.description = WStr(desc);
            s.flags = 0;
            s.providerKey = IntPtr.Zero;
            s.providerData.size = 0;
            s.providerData.data = IntPtr.Zero;
            s.weight = weight;
            int hr = FwpmSubLayerAdd0(engine, ref s, IntPtr.Zero);
            if (hr == FWP_E_ALREADY_EXISTS_NEG) hr = 0;
            return hr;
        }
        /// <summary>
        /// Treats a missing sublayer as success, so clearing an already clear system reports no
        /// error.
        /// </summary>
        static int DeleteSubLayer(Guid key) {
            int hr = FwpmSubLayerDeleteByKey0(engine, ref key);
            if (hr == FWP_E_SUBLAYER_NOT_FOUND_NEG) hr = 0;
            return hr;
        }
        static int DeleteOurs() { return RemoveOrCountOurs(false); }
        /// <summary>
        /// Prints a single state line and returns the filter count, which Main passes on as the
        /// process exit code.
        /// </summary>
        static int Status() {
            int n = RemoveOrCountOurs(true);
            Console.WriteLine("IDM_WFP_STATE " + (n > 0 ? "enforced" : "clear") + " filters=" + n);
            return n;
        }
        /// <summary>
        /// Enumerates every filter on the engine with no template, in pages of 250 for at most 50
        /// rounds, so up to 12,500 filters are examined. A filter is counted or deleted by key when
        /// its subLayerKey is one of this tool's four sublayers. Afterwards the four sublayers
        /// themselves are deleted, and "in use" results are not reported.
        /// </summary>
        static int RemoveOrCountOurs(bool countOnly) {
            int count = 0;
            ulong enumHandle;
            int hr = FwpmFilterCreateEnumHandle0(engine, IntPtr.Zero, out enumHandle);
            if (hr != 0) return hr;
            int rounds = 0;
            while (rounds++ < 50) {
                IntPtr arr; uint num;
                hr = FwpmFilterEnum0(engine, enumHandle, 250, out arr, out num);
                if (hr != 0 || num == 0 || arr == IntPtr.Zero) break;
                for (int i = 0; i < (int)num; i++) {
                    // Each entry is a pointer to an FWPM_FILTER0 (8-byte stride on x64); filterKey
                    // is its first 16 bytes.
                    IntPtr f = Marshal.ReadIntPtr(arr, i * 8);
                    byte[] kb = new byte[16]; Marshal.Copy(f, kb, 0, 16); Guid filterKey = new Guid(kb);
                    byte[] sb = new byte[16]; Marshal.Copy(new IntPtr(f.ToInt64() + OFF_SUBLAYERKEY), sb, 0, 16); Guid sub = new Guid(sb);
                    if (sub.Equals(SUBLAYER_MAIN) || sub.Equals(SUBLAYER_BLOCK) || sub.Equals(SUBLAYER_ALLOW) || sub.Equals(SUBLAYER_ENFORCE)) {
                        if (countOnly) count++;
                        else {
                            int dhr = FwpmFilterDeleteByKey0(engine, ref filterKey);
                            if (dhr == 0) count++;
                            else Console.WriteLine("warn: filter delete key=" + filterKey + " hr=0x" + dhr.ToString("X8"));
                        }
                    }
                }
                // Each page returned by FwpmFilterEnum0 is engine memory and is released before
                // the next page is fetched.
                FwpmFreeMemory0(ref arr);
            }
            hr = DeleteSubLayer(SUBLAYER_MAIN);
            if (!countOnly && hr != 0 && hr != FWP_E_IN_USE_NEG) Console.WriteLine("warn: sl-main delete hr=0x" + hr.ToString("X8"));
            hr = DeleteSubLayer(SUBLAYER_ALLOW);
            if (!countOnly && hr != 0 && hr != FWP_E_IN_USE_NEG) Console.WriteLine("warn: sl-allow delete hr=0x" + hr.ToString("X8"));
            hr = DeleteSubLayer(SUBLAYER_BLOCK);
            if (!countOnly && hr != 0 && hr != FWP_E_IN_USE_NEG) Console.WriteLine("warn: sl-block delete hr=0x" + hr.ToString("X8"));
            hr = DeleteSubLayer(SUBLAYER_ENFORCE);
            if (!countOnly && hr != 0 && hr != FWP_E_IN_USE_NEG) Console.WriteLine("warn: sl-enforce delete hr=0x" + hr.ToString("X8"));
            Console.WriteLine("removed=" + count);
            return count;
        }
        /// <summary>
        /// Adds a single filter to the given layer and sublayer, with the tier weight as a UINT8.
        /// Within a sublayer the highest-weight matching filter decides, so a tier-15 block wins
        /// over a tier-12 allow for the same app. The key is derived from the rule name plus layer,
        /// so the v4 and v6 copies of a rule get different keys, and rerunning after DeleteOurs
        /// recreates the same keys.
        /// </summary>
        static int AddFilter(Guid subLayer, Guid layer, string ruleName, Cond[] conds, uint action, byte tierWeight) {
            var f = new FWPM_FILTER0();
            f.filterKey = StableGuid(ruleName + "|" + layer.ToString("D"));
            f.displayData.name = WStr(ruleName);
            f.displayData.description = WStr(ruleName + " (IXROVIA IDM)");
            f.flags = 0;
            f.providerKey = IntPtr.Zero;
            f.providerData.size = 0;
            f.providerData.data = IntPtr.Zero;
            f.layerKey = layer;
            f.subLayerKey = subLayer;
            f.weight.type = TYPE_UINT8;
            f.weight.value = new IntPtr(tierWeight);
            f.numFilterConditions = (uint)(conds == null ? 0 : conds.Length);
            f.filterCondition = BuildConditions(conds);
            f.action.type = action;
            f.action.filterType = Guid.Empty;
            f.rawContext = 0;
            f.providerContextKey = Guid.Empty;
            f.reserved = IntPtr.Zero;
            f.filterId = 0;
            f.effectiveWeight.type = TYPE_EMPTY;
            f.effectiveWeight.value = IntPtr.Zero;
            ulong id;
            return FwpmFilterAdd0(engine, ref f, IntPtr.Zero, out id);
        }

        /// <summary>
        /// Turns a drive-letter path into the kernel device form: "C:\Apps\x.exe" becomes the first
        /// target QueryDosDeviceW gives for "C:", followed by "\Apps\x.exe". Paths without a drive
        /// letter, or whose lookup fails, come back unchanged.
        /// </summary>
        static string DevicePath(string path) {
            if (string.IsNullOrEmpty(path) || path.Length < 2 || path[1] != ':') return path;
            var sb = new StringBuilder(1024);
            if (QueryDosDeviceW(path.Substring(0, 2), sb, sb.Capacity) > 0) return sb.ToString() + path.Substring(2);
            return path;
        }

        /// <summary>
        /// Finds the first `"key": [ ... ]` anywhere in the text and extracts its quoted strings;
        /// the array ends at the first ']' found, and a missing key yields an empty array. Only \\,
        /// \" and \/ are unescaped, so "C:\\Apps\\x.exe" becomes C:\Apps\x.exe and other escapes
        /// stay literal.
        /// </summary>
        static string[] ParseStrArr(string json, string key) {
            Match m = Regex.Match(json, "\"" + key + "\"\\s*:\\s*\\[(.*?)\\]", RegexOptions.Singleline);
            if (!m.Success) return new string[0];
            var list = new List<string>();
            foreach (Match s in Regex.Matches(m.Groups[1].Value, "\"((?:[^\"\\\\]|\\\\.)*)\""))
                list.Add(s.Groups[1].Value.Replace("\\\\", "\\").Replace("\\\"", "\"").Replace("\\/", "/"));
            return list.ToArray();
        }
        /// <summary>
        /// True only when the key is followed by the literal true, matched case-insensitively;
        /// absent, false or any other value gives false.
        /// </summary>
        static bool ParseBool(string json, string key) {
            return Regex.IsMatch(json, "\"" + key + "\"\\s*:\\s*true", RegexOptions.IgnoreCase);
        }

        /// <summary>
        /// With catchAll set, builds the whole allow-list policy in SUBLAYER_MAIN: tier-8 permits
        /// for loopback, DNS, DHCP, NTP and optionally TCP 443, tier-12 permits per allowed app,
        /// and tier-1 blocks with no conditions that catch everything else. Block entries are
        /// handled separately and apply whether or not catchAll is set. Failures on the fixed
        /// filters throw, which aborts the transaction in enforce mode, while per-app failures only
        /// print a warning.
        /// </summary>
        static void BuildAll(string cfgJson) {
            int hr;
            bool catchAll = cfgJson != null && ParseBool(cfgJson, "catchAll");
            if (catchAll) {
                hr = EnsureSubLayer(SUBLAYER_MAIN, "IXROVIA IDM", "Single-sublayer enforcement, tiered by filter weights (IXROVIA IDM)", 0);
                if (hr != 0) throw new Exception("add-main-sublayer hr=0x" + hr.ToString("X8"));
                hr = AddFilter(SUBLAYER_MAIN, LAYER_CONNECT_V4, "IDM loopback v4", new[] { LoopbackCond() }, ACTION_PERMIT, 8);
                if (hr != 0) throw new Exception("loopback v4 hr=0x" + hr.ToString("X8"));
                hr = AddFilter(SUBLAYER_MAIN, LAYER_CONNECT_V6, "IDM loopback v6", new[] { LoopbackCond() }, ACTION_PERMIT, 8);
                if (hr != 0) throw new Exception("loopback v6 hr=0x" + hr.ToString("X8"));
                hr = AddFilter(SUBLAYER_MAIN, LAYER_CONNECT_V4, "IDM dns udp 53", new[] { EqProto(PROTO_UDP), EqPort(53) }, ACTION_PERMIT, 8);
                if (hr != 0) throw new Exception("dns udp hr=0x" + hr.ToString("X8"));
                hr = AddFilter(SUBLAYER_MAIN, LAYER_CONNECT_V4, "IDM dns tcp 53", new[] { EqProto(PROTO_TCP), EqPort(53) }, ACTION_PERMIT, 8);
                if (hr != 0) throw new Exception("dns tcp hr=0x" + hr.ToString("X8"));
                hr = AddFilter(SUBLAYER_MAIN, LAYER_CONNECT_V4, "IDM dhcp 67", new[] { EqProto(PROTO_UDP), EqPort(67) }, ACTION_PERMIT, 8);
                if (hr != 0) throw new Exception("dhcp hr=0x" + hr.ToString("X8"));
                hr = AddFilter(SUBLAYER_MAIN, LAYER_CONNECT_V4, "IDM ntp 123", new[] { EqProto(PROTO_UDP), EqPort(123) }, ACTION_PERMIT, 8);
                if (hr != 0) throw new Exception("ntp hr=0x" + hr.ToString("X8"));
                hr = AddFilter(SUBLAYER_MAIN, LAYER_CONNECT_V6, "IDM dns v6 udp 53", new[] { EqProto(PROTO_UDP), EqPort(53) }, ACTION_PERMIT, 8);
                if (hr != 0) throw new Exception("dns v6 hr=0x" + hr.ToString("X8"));
                // The optional 443 permit is added on the IPv4 connect layer only.
                if (ParseBool(cfgJson, "allow443")) {
                    hr = AddFilter(SUBLAYER_MAIN, LAYER_CONNECT_V4, "IDM allow tcp 443", new[] { EqProto(PROTO_TCP), EqPort(443) }, ACTION_PERMIT, 8);
                    if (hr != 0) throw new Exception("allow443 hr=0x" + hr.ToString("X8"));
                }
                foreach (string entry in ParseStrArr(cfgJson, "allow")) {
                    if (string.IsNullOrWhiteSpace(entry)) continue;
                    string path = entry.Trim();
                    string variant = "canon";
                    // Entries may carry a variant after the last "::": "C:\Apps\x.exe::prefix"
                    // gives path C:\Apps\x.exe, variant "prefix" and rule names "IDM allow
                    // x[prefix]" and "IDM allow v6 x[prefix]".
                    int sep = path.LastIndexOf("::");
                    if (sep >= 0) { variant = path.Substring(sep + 2).Trim(); path = path.Substring(0, sep).Trim(); }
                    // Entries without a backslash are skipped silently, so bare file names are
                    // never turned into app IDs.
                    if (path.IndexOf('\\') < 0) continue;
                    string name = Path.GetFileNameWithoutExtension(path);
                    // A single condition object, and so one unmanaged blob, serves both the v4 and
                    // the v6 filter.
                    Cond appCond = AppIdVariant(path, variant);
                    if (appCond == null) { Console.WriteLine("warn: allow '" + name + "' variant '" + variant + "' -> no blob"); continue; }
                    hr = AddFilter(SUBLAYER_MAIN, LAYER_CONNECT_V4, "IDM allow " + name + "[" + variant + "]", new[] { appCond }, ACTION_PERMIT, 12);
                    if (hr != 0) Console.WriteLine("warn: allow '" + name + "' hr=0x" + hr.ToString("X8"));
                    hr = AddFilter(SUBLAYER_MAIN, LAYER_CONNECT_V6, "IDM allow v6 " + name + "[" + variant + "]", new[] { appCond }, ACTION_PERMIT, 12);
                    if (hr != 0) Console.WriteLine("warn: allow v6 '" + name + "' hr=0x" + hr.ToString("X8"));
                }
                // An empty condition array matches every connection; tier 1 makes it lose to any
                // permit or block above it.
                hr = AddFilter(SUBLAYER_MAIN, LAYER_CONNECT_V4, "IDM catch-all v4", new Cond[0], ACTION_BLOCK, 1);
                if (hr != 0) throw new Exception("catch-all v4 hr=0x" + hr.ToString("X8"));
                hr = AddFilter(SUBLAYER_MAIN, LAYER_CONNECT_V6, "IDM catch-all v6", new Cond[0], ACTION_BLOCK, 1);
                if (hr != 0) throw new Exception("catch-all v6 hr=0x" + hr.ToString("X8"));
            }
            if (cfgJson == null) return;
            string[] blocks = ParseStrArr(cfgJson, "block");
            if (blocks.Length == 0) return;
            // Needed even when catchAll is off, because block filters also live in SUBLAYER_MAIN;
            // if it already exists, this succeeds.
            hr = EnsureSubLayer(SUBLAYER_MAIN, "IXROVIA IDM", "Single-sublayer enforcement, tiered by filter weights (IXROVIA IDM)", 0);
            if (hr != 0) throw new Exception("add-main-sublayer hr=0x" + hr.ToString("X8"));
            foreach (string entry in blocks) {
                if (string.IsNullOrWhiteSpace(entry)) continue;
                string dev = DevicePath(entry.Trim());
                // The backslash check runs on the device form, so a drive-letter path passes even
                // when QueryDosDeviceW fails and the path is returned unchanged.
                if (dev.IndexOf('\\') < 0) continue;
                string name = Path.GetFileNameWithoutExtension(entry.Trim());
                Cond blockCond = AppId(entry.Trim());
                if (blockCond == null) { Console.WriteLine("warn: block '" + name + "' -> no blob"); continue; }
                hr = AddFilter(SUBLAYER_MAIN, LAYER_CONNECT_V4, "IDM block " + name, new[] { blockCond }, ACTION_BLOCK, 15);
                if (hr != 0) Console.WriteLine("warn: block '" + name + "' hr=0x" + hr.ToString("X8"));
                hr = AddFilter(SUBLAYER_MAIN, LAYER_CONNECT_V6, "IDM block v6 " + name, new[] { blockCond }, ACTION_BLOCK, 15);
                if (hr != 0) Console.WriteLine("warn: block v6 '" + name + "' hr=0x" + hr.ToString("X8"));
            }
        }

        /// <summary>
        /// Runs enforcement in a dynamic session, so its filters are removed by the engine when the
        /// handle closes or the process ends. No transaction is used here. It prints IDM_WFP_LIVE
        /// once filters are in place, then waits for quit or exit on stdin, end of input, or the
        /// parent's death. It returns 2 if the engine fails to open, 3 if the build fails and 0 on
        /// a normal end.
        /// </summary>
        static int RunLive(string cfgJson, int parentPid) {
            var session = new FWPM_SESSION0();
            session.displayData.name = Marshal.StringToHGlobalUni("IXROVIA IDM Live Session");
            session.displayData.description = Marshal.StringToHGlobalUni("Dynamic filters - vanish with this process");
            session.flags = FWPM_SESSION_FLAG_DYNAMIC;
            session.txnWaitTimeoutInMSec = 0;
            IntPtr e;
            int hr = FwpmEngineOpen0(IntPtr.Zero, RPC_C_AUTHN_WINNT, IntPtr.Zero, ref session, out e);
            if (hr != 0) { Console.WriteLine("IDM_WFP_FAIL live engine open hr=0x" + hr.ToString("X8")); return 2; }
            engine = e;
            try {
                // Clears earlier persistent filters first, because filters from an enforce run
                // would otherwise keep applying alongside the live ones.
                DeleteOurs();
                BuildAll(cfgJson);
                Console.WriteLine("IDM_WFP_LIVE");
                // Flushed so a parent reading the pipe sees the ready marker at once.
                Console.Out.Flush();
            } catch (Exception ex) {
                Console.WriteLine("IDM_WFP_FAIL " + ex.Message);
                FwpmEngineClose0(engine);
                return 3;
            }
            bool parentGone = false;
            // Watcher thread: it does nothing when there is no parent PID, marks the parent gone
            // when it cannot be opened, and otherwise polls its exit code every 2 seconds until it
            // is no longer STILL_ACTIVE.
            new Thread(() => {
                if (parentPid <= 0) return;
                IntPtr h = OpenProcess(PROCESS_QUERY_LIMITED_INFORMATION, false, parentPid);
                if (h == IntPtr.Zero) { parentGone = true; return; }
                while (!parentGone) {
                    uint code;
                    if (!GetExitCodeProcess(h, out code) || code != STILL_ACTIVE) { parentGone = true; return; }
                    Thread.Sleep(2000);
                }
            }) { IsBackground = true }.Start();
            // parentGone is checked only between ReadLine calls; a null line, meaning stdin was
            // closed, also ends the session.
            while (!parentGone) {
                string line = Console.In.ReadLine();
                if (line == null) break;
                line = line.Trim().ToLowerInvariant();
                if (line == "quit" || line == "exit") {
                    Console.WriteLine("IDM_WFP_LIVE_STOPPED");
                    Console.Out.Flush();
                    break;
                }
            }
            Console.WriteLine("IDM_WFP_LIVE_END");
            Console.Out.Flush();
            // Closing the dynamic session handle is what makes the engine drop every filter added
            // in it.
            FwpmEngineClose0(engine);
            return 0;
        }

        /// <summary>
        /// Exit codes: 1 for usage or a missing config, 2 when the engine or transaction cannot be
        /// opened or the app ID conversion fails, 3 when the build or commit fails, 0 on success;
        /// status returns the filter count instead.
        /// </summary>
        static int Main(string[] args) {
            string cmd = args.Length > 0 ? args[0].ToLowerInvariant() : "";
            if (cmd != "enforce" && cmd != "clear" && cmd != "status" && cmd != "enforce-live" && cmd != "appid") {
                Console.WriteLine("usage: enforce <cfg.json> | enforce-live <cfg.json> <parentPid> | clear | status | appid <file>");
                return 1;
            }
            // Prints the canonical app ID blob as its size, as space-separated hex (bytes 5C 00
            // print as "5C 00 ") and as UTF-16 text with trailing NULs removed; no engine is
            // opened for this.
            if (cmd == "appid") {
                if (args.Length < 2) { Console.WriteLine("usage: appid <file>"); return 1; }
                byte[] blob = CanonicalBlobBytes(args[1]);
                if (blob == null) { Console.WriteLine("IDM_APPID null (conversion failed)"); return 2; }
                var hex = new StringBuilder();
                foreach (byte b in blob) hex.Append(b.ToString("X2")).Append(' ');
                Console.WriteLine("IDM_APPID size=" + blob.Length);
                Console.WriteLine("IDM_APPID hex=" + hex.ToString());
                Console.WriteLine("IDM_APPID text=" + Encoding.Unicode.GetString(blob).TrimEnd('\0'));
                return 0;
            }
            if (cmd == "status") {
                IntPtr se;
                int shr = FwpmEngineOpen0(IntPtr.Zero, RPC_C_AUTHN_WINNT, IntPtr.Zero, IntPtr.Zero, out se);
                if (shr != 0) { Console.WriteLine("IDM_WFP_FAIL status engine open hr=0x" + shr.ToString("X8")); return 2; }
                engine = se;
                int n = Status();
                FwpmEngineClose0(se);
                return n;
            }
            string cfg = null;
            if (cmd == "enforce" || cmd == "enforce-live") {
                if (args.Length < 2 || !File.Exists(args[1])) { Console.WriteLine("IDM_WFP_FAIL config file missing"); return 1; }
                cfg = File.ReadAllText(args[1]);
            }
            if (cmd == "enforce-live") {
                int parentPid = 0;
                // A missing or non-numeric PID leaves 0, which disables the parent watcher.
                int.TryParse(args.Length > 2 ? args[2] : "0", out parentPid);
                return RunLive(cfg, parentPid);
            }
            IntPtr e;
            int hr = FwpmEngineOpen0(IntPtr.Zero, RPC_C_AUTHN_WINNT, IntPtr.Zero, IntPtr.Zero, out e);
            if (hr != 0) { Console.WriteLine("IDM_WFP_FAIL engine open hr=0x" + hr.ToString("X8")); return 2; }
            engine = e;
            if (cmd == "clear") {
                DeleteOurs();
                FwpmEngineClose0(e);
                Console.WriteLine("IDM_WFP_CLEARED");
                return 0;
            }
            // Old filters are deleted outside the transaction, so they stay removed even if the
            // build that follows is aborted.
            DeleteOurs();
            int result = 0;
            int thr = FwpmTransactionBegin0(engine, 0);
            if (thr != 0) {
                Console.WriteLine("IDM_WFP_FAIL tx begin hr=0x" + thr.ToString("X8"));
                FwpmEngineClose0(engine);
                return 2;
            }
            // Any throw from BuildAll or a failed commit aborts the transaction, so either every
            // new filter is added or none is; the engine is closed on every path.
            try {
                try {
                    BuildAll(cfg);
                    thr = FwpmTransactionCommit0(engine);
                    if (thr != 0) throw new Exception("commit hr=0x" + thr.ToString("X8"));
                    Console.WriteLine("IDM_WFP_ENFORCED");
                } catch (Exception ex) {
                    FwpmTransactionAbort0(engine);
                    Console.WriteLine("IDM_WFP_FAIL " + ex.Message);
                    result = 3;
                }
            } finally {
                FwpmEngineClose0(engine);
            }
            return result;
        }
    }
}
