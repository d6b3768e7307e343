using System.Security.Cryptography;
using Microsoft.Extensions.Logging;

namespace FenneRia.Persistence.Configuration
{
    /// <summary>
    /// AES-256-GCM encryption for the Linux credential file. Replaces the previous
    /// base64 plaintext envelope so credentials at rest are actually confidential.
    ///
    /// Key material: machine ID (/etc/machine-id) + username, hashed
    /// via Rfc2898DeriveBytes with 100,000 PBKDF2-SHA256 iterations and a new
    /// 16-byte random salt stored in the file header alongside the nonce and
    /// auth tag.
    ///
    /// File format:
    ///   Offset 0..15    — PBKDF2 salt (16 bytes, randomly generated per encryption)
    ///   Offset 16..27   — AES-GCM nonce (12 bytes, randomly generated per encryption)
    ///   Offset 28..43   — AES-GCM auth tag (16 bytes, from the encryption)
    ///   Offset 44..     — Ciphertext (variable length)
    ///
    /// Derived key is zeroed from memory after each use via CryptographicOperations.ZeroMemory.
    /// </summary>
    internal static class LinuxEncryption
    {
        /// <summary>
        /// The constants define the on-disk layout; changing any of them makes existing files
        /// unreadable.
        /// </summary>
        private const int KeySizeBytes = 32;          // AES-256
        private const int NonceSizeBytes = 12;        // GCM standard nonce size
        private const int TagSizeBytes = 16;          // GCM standard auth tag
        private const int SaltSizeBytes = 16;         // PBKDF2 salt
        private const int Pbkdf2Iterations = 100_000;

        private static string? _cachedMachineId;
        internal static ILogger? Logger { get; set; }

        /// <summary>
        /// Encrypt plaintext bytes using AES-256-GCM. Returns the serialised
        /// buffer (salt + nonce + tag + ciphertext) ready to be written to disk.
        /// </summary>
        internal static byte[] Encrypt(byte[] plaintext)
        {
            byte[] machineKeyMaterial = GetMachineKeyMaterial();
            // A fresh salt and nonce per call mean saving the same credentials twice gives
            // different bytes, and a nonce is never reused under one key.
            byte[] salt = RandomNumberGenerator.GetBytes(SaltSizeBytes);
            byte[] key = DeriveKey(machineKeyMaterial, salt);
            try
            {
                byte[] nonce = RandomNumberGenerator.GetBytes(NonceSizeBytes);
                byte[] ciphertext = new byte[plaintext.Length];
                byte[] tag = new byte[TagSizeBytes];

                using var aesGcm = new AesGcm(key, TagSizeBytes);
                aesGcm.Encrypt(nonce, plaintext, ciphertext, tag);

                // Serialise: salt + nonce + tag + ciphertext
                byte[] encrypted = new byte[SaltSizeBytes + NonceSizeBytes + TagSizeBytes + ciphertext.Length];
                salt.CopyTo(encrypted, 0);
                nonce.CopyTo(encrypted, SaltSizeBytes);
                tag.CopyTo(encrypted, SaltSizeBytes + NonceSizeBytes);
                ciphertext.CopyTo(encrypted, SaltSizeBytes + NonceSizeBytes + TagSizeBytes);

                return encrypted;
            }
            finally
            {
                CryptographicOperations.ZeroMemory(machineKeyMaterial);
                CryptographicOperations.ZeroMemory(key);
            }
        }

        /// <summary>
        /// Decrypt AES-256-GCM serialised buffer. Input must match the format
        /// produced by <see cref="Encrypt"/>.
        /// </summary>
        internal static byte[] Decrypt(byte[] encryptedData)
        {
            // A 44-byte input passes and decrypts an empty ciphertext; anything shorter is
            // rejected before slicing.
            if (encryptedData.Length < SaltSizeBytes + NonceSizeBytes + TagSizeBytes)
            {
                throw new CryptographicException("Encrypted data is too short.");
            }

            byte[] salt = encryptedData[0..SaltSizeBytes];
            byte[] nonce = encryptedData[SaltSizeBytes..(SaltSizeBytes + NonceSizeBytes)];
            byte[] tag = encryptedData[(SaltSizeBytes + NonceSizeBytes)..(SaltSizeBytes + NonceSizeBytes + TagSizeBytes)];
            byte[] ciphertext = encryptedData[(SaltSizeBytes + NonceSizeBytes + TagSizeBytes)..];

            byte[] machineKeyMaterial = GetMachineKeyMaterial();
            byte[] key = DeriveKey(machineKeyMaterial, salt);
            try
            {
                byte[] plaintext = new byte[ciphertext.Length];
                using var aesGcm = new AesGcm(key, TagSizeBytes);
                // Throws when the tag does not verify, which is how a wrong key or a tampered file
                // is detected.
                aesGcm.Decrypt(nonce, ciphertext, tag, plaintext);
                return plaintext;
            }
            finally
            {
                CryptographicOperations.ZeroMemory(machineKeyMaterial);
                CryptographicOperations.ZeroMemory(key);
            }
        }

        /// <summary>
        /// Runs 100,000 SHA-256 iterations on every Encrypt and Decrypt, so each call has a
        /// noticeable CPU cost.
        /// </summary>
        private static byte[] DeriveKey(byte[] keyMaterial, byte[] salt)
        {
            using var kdf = new Rfc2898DeriveBytes(
                keyMaterial, salt, Pbkdf2Iterations, HashAlgorithmName.SHA256);
            return kdf.GetBytes(KeySizeBytes);
        }

        // ── Machine key derivation ────────────────────────────────────────────

        /// <summary>
        /// Builds the key-material blob for this machine+user pair as a SHA-256
        /// hash; stretched afterwards by PBKDF2 in <see cref="DeriveKey"/>.
        /// </summary>
        internal static byte[] GetMachineKeyMaterial()
        {
            // The key depends on machine id and OS user name, so the file cannot be decrypted on
            // another machine or by another account.
            string machineId = ReadMachineId();
            string username = Environment.UserName;
            var sb = new System.Text.StringBuilder();
            sb.Append("FenneRia:");
            sb.Append(machineId);
            sb.Append(':');
            sb.Append(username);
            return SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(sb.ToString()));
        }

        private static string ReadMachineId()
        {
            // The cache is static and never refreshed, so a changed machine id is seen only after
            // a restart; there is no locking, and racing threads may read the file twice.
            if (_cachedMachineId is not null)
            {
                return _cachedMachineId;
            }

            if (File.Exists("/etc/machine-id"))
            {
                // Trim drops the trailing newline the file usually has; without it the derived key
                // would include it.
                _cachedMachineId = File.ReadAllText("/etc/machine-id").Trim();
                return _cachedMachineId;
            }

            if (File.Exists("/var/lib/dbus/machine-id"))
            {
                _cachedMachineId = File.ReadAllText("/var/lib/dbus/machine-id").Trim();
                return _cachedMachineId;
            }

            // Fallback — hostname (changes between hosts, so credentials become
            // non-portable with this fallback; only used when machine-id is
            // genuinely unavailable).
            Logger?.LogWarning("Neither /etc/machine-id nor /var/lib/dbus/machine-id found. " +
                "Falling back to hostname for credential encryption key derivation. " +
                "Credential portability between hosts is not supported");
            // The hostname is cached like a machine id; renaming the host after saving makes the
            // file undecryptable.
            _cachedMachineId = Environment.MachineName;
            return _cachedMachineId;
        }
    }
}
