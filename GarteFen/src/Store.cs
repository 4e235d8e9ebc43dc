using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

namespace GarteFen {
    public sealed class Store : IDisposable {
        readonly FileStream folderLock;
        public Database Db { get; private set; }
        public string Root { get; }
        public string OwnerSubject { get; }
        public string DataPath => Path.Combine(Root, "data.json");
        public string BackupDir => Path.Combine(Root, "Zalohy");
        public Store(string root, string ownerSubject, string profileName) {
            Root = Path.GetFullPath(root); OwnerSubject = ownerSubject ?? "";
            Directory.CreateDirectory(Root);
            // Held with FileShare.None until Dispose, so a second Store on the same folder fails here.
            folderLock = new FileStream(Path.Combine(Root, "data.lock"), FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None);
            try {
                if (File.Exists(DataPath)) {
                    string raw = File.ReadAllText(DataPath, Encoding.UTF8);
                    var stored = Logic.Json().Deserialize<Database>(raw);
                    if (stored == null) throw new Exception("Soubor dat je prázdný nebo poškozený.");
                    int version = stored.version;
                    var copy = Logic.Clone(stored); Logic.Validate(copy);
                    // An older format is migrated: the file is first copied verbatim into the backups,
                    // then the upgraded data is written.
                    if (copy.version > version) { Directory.CreateDirectory(BackupDir); File.Copy(DataPath, Unique("Pred-aktualizaci", ".json")); Save(copy); }
                    else Db = copy;
                }
                else {
                    // A new folder starts with the unconfigured personal project that Logic.Placeholder
                    // recognises, so the first real project replaces it.
                    var d = Logic.Empty(profileName ?? ""); d.ownerSubject = OwnerSubject;
                    var p = Logic.NewNamedProject("Můj přehled", "personal", profileName, "", 0); p.configured = false;
                    d.projects.Add(p); d.selected = p.id;
                    Save(d);
                }
            }
            catch { folderLock.Dispose(); throw; }
        }
        public void Dispose() { folderLock.Dispose(); }
        string Unique(string prefix, string extension) {
            string stamp = DateTime.Now.ToString("yyyy-MM-dd_HH-mm-ss-fff"), path = Path.Combine(BackupDir, prefix + "-" + stamp + extension);
            for (int i = 2; File.Exists(path); i++) path = Path.Combine(BackupDir, prefix + "-" + stamp + "-" + i + extension);
            return path;
        }
        /// <summary>Validates a copy first; an invalid database throws and leaves data.json untouched.</summary>
        public void Save(Database d) {
            var copy = Logic.Clone(d); Logic.Validate(copy);
            Atomic(DataPath, Logic.Encode(copy));
            Db = copy;
        }
        public bool TrySave(Database d, out string error) {
            try { Save(d); error = ""; return true; } catch (Exception e) { error = e.Message; return false; }
        }
        /// <summary>Writes the current data to BackupDir; a null or empty password gives an unencrypted backup.</summary>
        public string Backup(string password, string prefix) {
            Directory.CreateDirectory(BackupDir);
            string path = Unique(prefix, ".dumbackup");
            Atomic(path, BackupCodec.Pack(Db, password));
            return path;
        }
        public void Restore(Database db, bool differentProfile) {
            var next = Logic.Clone(db);
            // Data taken over from another profile is bound to this owner and its projects are unlocked.
            if (differentProfile) { next.ownerSubject = OwnerSubject; foreach (var p in next.projects) p.locked = false; }
            Backup("", "Pred-obnovou");
            Save(next);
        }
        /// <summary>
        /// Writes through a temporary file in the same folder and then replaces the target, keeping the
        /// former content as path + ".previous".
        /// </summary>
        public static void Atomic(string path, string text) {
            path = Path.GetFullPath(path);
            string temp = Path.Combine(Path.GetDirectoryName(path), "." + Path.GetFileName(path) + "-" + Guid.NewGuid().ToString("N").Substring(0, 12) + ".tmp");
            try {
                using (var file = new FileStream(temp, FileMode.CreateNew, FileAccess.Write, FileShare.None, 4096, FileOptions.WriteThrough)) { var data = new UTF8Encoding(false).GetBytes(text); file.Write(data, 0, data.Length); file.Flush(true); }
                if (File.Exists(path)) {
                    try { File.Replace(temp, path, path + ".previous", true); }
                    catch (Exception e) when (e is IOException || e is PlatformNotSupportedException) { File.Copy(path, path + ".previous", true); File.Copy(temp, path, true); File.Delete(temp); }
                }
                else File.Move(temp, path);
            }
            finally { if (File.Exists(temp)) File.Delete(temp); }
        }
        public static bool Same(string a, string b) { return string.Equals(a ?? "", b ?? "", StringComparison.Ordinal); }
    }
    public static class BackupCodec {
        /// <summary>
        /// An empty password gives a plain Envelope; otherwise the envelope is encrypted with AES-CBC under a
        /// PBKDF2 key and authenticated with HMAC-SHA256 over salt, IV and ciphertext (encrypt-then-MAC).
        /// </summary>
        public static string Pack(Database db, string password) {
            string plain = Logic.Encode(new Envelope { data = db });
            if (string.IsNullOrEmpty(password)) return plain;
            var envelope = new CipherEnvelope();
            byte[] salt = Random(32), iv = Random(16), encKey, macKey, ciphertext;
            Keys(password, salt, envelope.iterations, out encKey, out macKey);
            using (var aes = Aes.Create()) {
                aes.Mode = CipherMode.CBC; aes.Padding = PaddingMode.PKCS7; aes.Key = encKey; aes.IV = iv;
                using (var encryptor = aes.CreateEncryptor()) { var bytes = Encoding.UTF8.GetBytes(plain); ciphertext = encryptor.TransformFinalBlock(bytes, 0, bytes.Length); }
            }
            envelope.salt = Convert.ToBase64String(salt); envelope.iv = Convert.ToBase64String(iv); envelope.ciphertext = Convert.ToBase64String(ciphertext);
            envelope.mac = Convert.ToBase64String(Mac(macKey, salt, iv, ciphertext));
            return Logic.Encode(envelope);
        }
        /// <summary>
        /// Reads an encrypted or plain backup, or a bare data.json. A wrong password and any altered byte
        /// both throw before anything is decrypted. The result is validated.
        /// </summary>
        public static Database Unpack(string text, string password) {
            var head = Logic.Json().Deserialize<Dictionary<string, object>>(text ?? "");
            if (head == null) throw new Exception("Soubor neobsahuje zálohu.");
            if (head.ContainsKey("format") && Convert.ToString(head["format"]) == "GarteFenEncrypted") {
                var envelope = Logic.Json().Deserialize<CipherEnvelope>(text);
                byte[] salt, iv, ciphertext, mac, encKey, macKey;
                try { salt = Convert.FromBase64String(envelope.salt); iv = Convert.FromBase64String(envelope.iv); ciphertext = Convert.FromBase64String(envelope.ciphertext); mac = Convert.FromBase64String(envelope.mac); }
                catch { throw new Exception("Šifrovaná záloha je poškozená."); }
                Keys(password ?? "", salt, envelope.iterations, out encKey, out macKey);
                if (!Equal(Mac(macKey, salt, iv, ciphertext), mac)) throw new Exception("Nesprávné heslo nebo poškozená záloha.");
                using (var aes = Aes.Create()) {
                    aes.Mode = CipherMode.CBC; aes.Padding = PaddingMode.PKCS7; aes.Key = encKey; aes.IV = iv;
                    using (var decryptor = aes.CreateDecryptor()) text = Encoding.UTF8.GetString(decryptor.TransformFinalBlock(ciphertext, 0, ciphertext.Length));
                }
                head = Logic.Json().Deserialize<Dictionary<string, object>>(text);
            }
            Database d = head != null && head.ContainsKey("format") && Convert.ToString(head["format"]) == "GarteFenBackup" ? Logic.Json().Deserialize<Envelope>(text).data : Logic.Json().Deserialize<Database>(text);
            if (d == null) throw new Exception("Soubor neobsahuje data Rozpočítáno.");
            Logic.Validate(d);
            return d;
        }
        static byte[] Random(int length) { var bytes = new byte[length]; using (var rng = RandomNumberGenerator.Create()) rng.GetBytes(bytes); return bytes; }
        static void Keys(string password, byte[] salt, int iterations, out byte[] encKey, out byte[] macKey) {
            byte[] master;
            using (var kdf = new Rfc2898DeriveBytes(password, salt, iterations, HashAlgorithmName.SHA256)) master = kdf.GetBytes(32);
            // Separate keys for encryption and authentication are derived from the one PBKDF2 result.
            using (var h = new HMACSHA256(master)) { encKey = h.ComputeHash(Encoding.ASCII.GetBytes("aes")); macKey = h.ComputeHash(Encoding.ASCII.GetBytes("mac")); }
        }
        static byte[] Mac(byte[] key, byte[] salt, byte[] iv, byte[] ciphertext) {
            using (var h = new HMACSHA256(key)) return h.ComputeHash(salt.Concat(iv).Concat(ciphertext).ToArray());
        }
        /// <summary>Compares in constant time, so the position of the first difference is not revealed.</summary>
        static bool Equal(byte[] a, byte[] b) {
            if (a.Length != b.Length) return false;
            int diff = 0;
            for (int i = 0; i < a.Length; i++) diff |= a[i] ^ b[i];
            return diff == 0;
        }
    }
}
