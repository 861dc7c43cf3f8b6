/*
 * Encrypts and decrypts text with AES-256-GCM through the Windows CNG functions in bcrypt.dll,
 * using a key derived from an access code with PBKDF2-HMAC-SHA256. Encrypt draws a fresh random
 * salt and nonce on each call, derives the key, and returns an EncryptedBundle of Base64 strings
 * with the 16-byte authentication tag appended to the ciphertext. Decrypt reverses each step using
 * the salt and nonce stored in the bundle. Both open the AES provider, switch it to GCM, import
 * the key, pin the nonce and tag for the native call, and release handles in finally blocks.
 * Failures surface as exceptions carrying the native status code.
 */
using System;
using System.Security.Cryptography;
using System.Text;
using System.Runtime.InteropServices;

namespace BriveVio
{
    /// <summary>
    /// Base64 of the 12-byte nonce, the 16-byte salt, and the ciphertext followed by its 16-byte
    /// tag; decryption needs all three.
    /// </summary>
    public class EncryptedBundle
    {
        public string iv { get; set; }
        public string salt { get; set; }
        public string ciphertext { get; set; }
    }

    public static class NativeCrypto
    {
        /// <summary>
        /// Each key derivation runs this many HMAC computations, so every Encrypt and Decrypt call
        /// pays that cost.
        /// </summary>
        private const int PBKDF2_ITERATIONS = 100000;
        private const int KEY_LENGTH = 32; // 256 bits
        /// <summary>
        /// 12 bytes is the standard GCM nonce size.
        /// </summary>
        private const int IV_LENGTH = 12;  // 96 bits for GCM
        private const int SALT_LENGTH = 16;
        private const int TAG_LENGTH = 16; // 128 bits for GCM tag

        private const string BCRYPT_CHAINING_MODE = "ChainingMode";
        private const string BCRYPT_CHAIN_MODE_GCM = "ChainingModeGCM";
        private const string BCRYPT_AES_ALGORITHM = "AES";

        /// <summary>
        /// Managed mirror of the native authenticated-cipher info structure; field order and types
        /// must match it, since it is passed by reference and read by native code.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        private struct BCRYPT_AUTHENTICATED_CIPHER_MODE_INFO
        {
            public int cbSize;
            public int dwInfoVersion;
            public IntPtr pbNonce;
            public int cbNonce;
            public IntPtr pbAuthData;
            public int cbAuthData;
            public IntPtr pbTag;
            public int cbTag;
            public IntPtr pbMacContext;
            public int cbMacContext;
            public int cbAAD;
            /// <summary>
            /// 64-bit to match the native layout; a different width would shift dwFlags and change
            /// the size written to cbSize.
            /// </summary>
            public long cbData;
            public int dwFlags;
        }

        [DllImport("bcrypt.dll", CharSet = CharSet.Unicode)]
        static extern int BCryptOpenAlgorithmProvider(out IntPtr phAlgorithm, string pszAlgId, string pszImplementation, int dwFlags);

        [DllImport("bcrypt.dll", CharSet = CharSet.Unicode)]
        static extern int BCryptSetProperty(IntPtr hObject, string pszProperty, byte[] pbInput, int cbInput, int dwFlags);

        [DllImport("bcrypt.dll")]
        static extern int BCryptGenerateSymmetricKey(IntPtr hAlgorithm, out IntPtr phKey, IntPtr pbKeyObject, int cbKeyObject, byte[] pbSecret, int cbSecret, int dwFlags);

        [DllImport("bcrypt.dll")]
        static extern int BCryptEncrypt(IntPtr hKey, byte[] pbInput, int cbInput, ref BCRYPT_AUTHENTICATED_CIPHER_MODE_INFO pPaddingInfo, byte[] pbIV, int cbIV, byte[] pbOutput, int cbOutput, out int pcbResult, int dwFlags);

        [DllImport("bcrypt.dll")]
        static extern int BCryptDecrypt(IntPtr hKey, byte[] pbInput, int cbInput, ref BCRYPT_AUTHENTICATED_CIPHER_MODE_INFO pPaddingInfo, byte[] pbIV, int cbIV, byte[] pbOutput, int cbOutput, out int pcbResult, int dwFlags);

        [DllImport("bcrypt.dll")]
        static extern int BCryptDestroyKey(IntPtr hKey);

        [DllImport("bcrypt.dll")]
        static extern int BCryptCloseAlgorithmProvider(IntPtr hAlgorithm, int dwFlags);

        public static byte[] DeriveKey(string password, byte[] salt)
        {
            // The password bytes key the HMAC and the salt is the message, as PBKDF2 prescribes;
            // one hmac instance serves every round.
            using (var hmac = new HMACSHA256(Encoding.UTF8.GetBytes(password)))
            {
                int hashSize = hmac.HashSize / 8;
                // A 32-byte SHA-256 output and a 32-byte key give ceil(32/32) = 1 block, so the
                // outer loop runs once.
                int blocksNeeded = (int)Math.Ceiling((double)KEY_LENGTH / hashSize);
                byte[] derived = new byte[KEY_LENGTH];
                int pos = 0;

                for (int i = 1; i <= blocksNeeded; i++)
                {
                    byte[] intBytes = new byte[4];
                    // The block index is appended big-endian; block 1 adds the bytes 00 00 00 01.
                    intBytes[0] = (byte)(i >> 24);
                    intBytes[1] = (byte)(i >> 16);
                    intBytes[2] = (byte)(i >> 8);
                    intBytes[3] = (byte)i;

                    byte[] saltWithInt = new byte[salt.Length + 4];
                    Buffer.BlockCopy(salt, 0, saltWithInt, 0, salt.Length);
                    Buffer.BlockCopy(intBytes, 0, saltWithInt, salt.Length, 4);

                    // First round U1 = HMAC(salt || index); t accumulates the XOR of all rounds
                    // while u carries the latest one.
                    byte[] t = hmac.ComputeHash(saltWithInt);
                    byte[] u = (byte[])t.Clone();

                    // Starts at 1 because U1 is already in t, giving 100000 rounds in total.
                    for (int iter = 1; iter < PBKDF2_ITERATIONS; iter++)
                    {
                        u = hmac.ComputeHash(u);
                        for (int b = 0; b < hashSize; b++)
                        {
                            t[b] ^= u[b];
                        }
                    }

                    // Only the bytes still missing are copied, so a final partial block is cut to
                    // fit 32.
                    int copyLength = Math.Min(hashSize, KEY_LENGTH - pos);
                    Buffer.BlockCopy(t, 0, derived, pos, copyLength);
                    pos += copyLength;
                }

                return derived;
            }
        }

        public static EncryptedBundle Encrypt(string plaintext, string accessCode)
        {
            byte[] salt = new byte[SALT_LENGTH];
            byte[] nonce = new byte[IV_LENGTH];
            // Salt and nonce come from a cryptographic random source; a new salt per call also
            // means a new derived key for every message.
            using (var rng = new RNGCryptoServiceProvider())
            {
                rng.GetBytes(salt);
                rng.GetBytes(nonce);
            }

            // Derive AES key via PBKDF2
            byte[] key = DeriveKey(accessCode, salt);

            byte[] plainBytes = Encoding.UTF8.GetBytes(plaintext);

            IntPtr hAlg = IntPtr.Zero;
            IntPtr hKey = IntPtr.Zero;

            try
            {
                // Each failure after this point still reaches the outer finally, which releases
                // whatever handles were obtained.
                int ntstatus = BCryptOpenAlgorithmProvider(out hAlg, BCRYPT_AES_ALGORITHM, null, 0);
                if (ntstatus != 0) throw new Exception("BCryptOpenAlgorithmProvider failed: " + ntstatus);

                // CNG takes the mode name as a UTF-16 string, hence Encoding.Unicode.
                byte[] gcmModeBytes = Encoding.Unicode.GetBytes(BCRYPT_CHAIN_MODE_GCM);
                ntstatus = BCryptSetProperty(hAlg, BCRYPT_CHAINING_MODE, gcmModeBytes, gcmModeBytes.Length, 0);
                if (ntstatus != 0) throw new Exception("BCryptSetProperty GCM failed: " + ntstatus);

                // The key object buffer is left to CNG (null, size 0); the 32-byte secret selects
                // AES-256.
                ntstatus = BCryptGenerateSymmetricKey(hAlg, out hKey, IntPtr.Zero, 0, key, key.Length, 0);
                if (ntstatus != 0) throw new Exception("BCryptGenerateSymmetricKey failed: " + ntstatus);

                byte[] tag = new byte[TAG_LENGTH];
                // GCM adds no padding, so the ciphertext is exactly as long as the UTF-8
                // plaintext.
                byte[] ciphertext = new byte[plainBytes.Length];

                // Pinned so the addresses stored in info stay valid while the native call reads
                // the nonce and writes the tag.
                GCHandle hNonce = GCHandle.Alloc(nonce, GCHandleType.Pinned);
                GCHandle hTag = GCHandle.Alloc(tag, GCHandleType.Pinned);

                try
                {
                    BCRYPT_AUTHENTICATED_CIPHER_MODE_INFO info = new BCRYPT_AUTHENTICATED_CIPHER_MODE_INFO();
                    // cbSize and dwInfoVersion tell CNG which layout of the structure it is given.
                    info.cbSize = Marshal.SizeOf(info);
                    info.dwInfoVersion = 1;
                    info.pbNonce = hNonce.AddrOfPinnedObject();
                    info.cbNonce = nonce.Length;
                    info.pbTag = hTag.AddrOfPinnedObject();
                    info.cbTag = tag.Length;

                    int cbResult;
                    // No separate IV is passed: in GCM mode the nonce travels in info, and the tag
                    // is written into the pinned tag buffer.
                    ntstatus = BCryptEncrypt(hKey, plainBytes, plainBytes.Length, ref info, null, 0, ciphertext, ciphertext.Length, out cbResult, 0);
                    if (ntstatus != 0) throw new Exception("BCryptEncrypt failed: " + ntstatus);

                    // The tag goes after the ciphertext; a 5-byte plaintext yields 5 + 16 = 21
                    // bytes, or 28 Base64 characters.
                    byte[] encryptedData = new byte[ciphertext.Length + tag.Length];
                    Buffer.BlockCopy(ciphertext, 0, encryptedData, 0, ciphertext.Length);
                    Buffer.BlockCopy(tag, 0, encryptedData, ciphertext.Length, tag.Length);

                    return new EncryptedBundle
                    {
                        iv = Convert.ToBase64String(nonce),
                        salt = Convert.ToBase64String(salt),
                        ciphertext = Convert.ToBase64String(encryptedData)
                    };
                }
                finally
                {
                    // The pins are released whether the native call succeeded or threw.
                    hNonce.Free();
                    hTag.Free();
                }
            }
            finally
            {
                // The key is destroyed before the provider it came from is closed.
                if (hKey != IntPtr.Zero) BCryptDestroyKey(hKey);
                if (hAlg != IntPtr.Zero) BCryptCloseAlgorithmProvider(hAlg, 0);
            }
        }

        public static string Decrypt(EncryptedBundle bundle, string accessCode)
        {
            // A malformed Base64 field throws FormatException here, before any native work.
            byte[] salt = Convert.FromBase64String(bundle.salt);
            byte[] nonce = Convert.FromBase64String(bundle.iv);
            byte[] encryptedData = Convert.FromBase64String(bundle.ciphertext);

            // Fewer than 16 bytes cannot hold the tag; exactly 16 means an empty message.
            if (encryptedData.Length < TAG_LENGTH)
            {
                throw new Exception("Ciphertext too short to contain tag.");
            }

            // The last 16 bytes are the tag; 21 bytes split into 5 of ciphertext and a 16-byte
            // tag.
            int ciphertextLength = encryptedData.Length - TAG_LENGTH;
            byte[] ciphertext = new byte[ciphertextLength];
            byte[] tag = new byte[TAG_LENGTH];
            Buffer.BlockCopy(encryptedData, 0, ciphertext, 0, ciphertextLength);
            Buffer.BlockCopy(encryptedData, ciphertextLength, tag, 0, TAG_LENGTH);

            // The same salt and access code reproduce Encrypt's key; a different code gives a
            // different key and the tag check below fails.
            byte[] key = DeriveKey(accessCode, salt);

            IntPtr hAlg = IntPtr.Zero;
            IntPtr hKey = IntPtr.Zero;

            try
            {
                int ntstatus = BCryptOpenAlgorithmProvider(out hAlg, BCRYPT_AES_ALGORITHM, null, 0);
                if (ntstatus != 0) throw new Exception("BCryptOpenAlgorithmProvider failed: " + ntstatus);

                byte[] gcmModeBytes = Encoding.Unicode.GetBytes(BCRYPT_CHAIN_MODE_GCM);
                ntstatus = BCryptSetProperty(hAlg, BCRYPT_CHAINING_MODE, gcmModeBytes, gcmModeBytes.Length, 0);
                if (ntstatus != 0) throw new Exception("BCryptSetProperty GCM failed: " + ntstatus);

                ntstatus = BCryptGenerateSymmetricKey(hAlg, out hKey, IntPtr.Zero, 0, key, key.Length, 0);
                if (ntstatus != 0) throw new Exception("BCryptGenerateSymmetricKey failed: " + ntstatus);

                // In GCM the plaintext has the same length as the ciphertext.
                byte[] plaintext = new byte[ciphertextLength];

                GCHandle hNonce = GCHandle.Alloc(nonce, GCHandleType.Pinned);
                GCHandle hTag = GCHandle.Alloc(tag, GCHandleType.Pinned);

                try
                {
                    BCRYPT_AUTHENTICATED_CIPHER_MODE_INFO info = new BCRYPT_AUTHENTICATED_CIPHER_MODE_INFO();
                    info.cbSize = Marshal.SizeOf(info);
                    info.dwInfoVersion = 1;
                    info.pbNonce = hNonce.AddrOfPinnedObject();
                    info.cbNonce = nonce.Length;
                    info.pbTag = hTag.AddrOfPinnedObject();
                    info.cbTag = tag.Length;

                    int cbResult;
                    // Tag verification happens inside this call; a wrong access code or any
                    // altered byte of nonce, salt, ciphertext or tag yields a nonzero status.
                    ntstatus = BCryptDecrypt(hKey, ciphertext, ciphertext.Length, ref info, null, 0, plaintext, plaintext.Length, out cbResult, 0);
                    if (ntstatus != 0) throw new Exception("BCryptDecrypt failed (Authentication failed): " + ntstatus);

                    // Only the cbResult bytes that CNG reports as written are decoded.
                    return Encoding.UTF8.GetString(plaintext, 0, cbResult);
                }
                finally
                {
                    hNonce.Free();
                    hTag.Free();
                }
            }
            finally
            {
                if (hKey != IntPtr.Zero) BCryptDestroyKey(hKey);
                if (hAlg != IntPtr.Zero) BCryptCloseAlgorithmProvider(hAlg, 0);
            }
        }
    }
}
