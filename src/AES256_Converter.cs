using System;
using System.Security.Cryptography;

namespace Sony.PelraVia.DWX.Updater
{
    /// <summary>
    /// 転送データの AES-256 暗号化。
    /// The transfer key travels in the package as the text member TransferKey.txt (encoded like
    /// the other text members): its first line is the 32-byte key as 64 hex digits. A package
    /// without that member carries no key, and its firmware is sent plain.
    /// </summary>
    internal class AES256_Converter
    {
        /// <summary>転送鍵を持つパッケージ内のファイル名</summary>
        public const string KEY_FILE_NAME = "TransferKey.txt";

        private static AES256_Converter instance = new AES256_Converter();
        private CFile cFile = new CFile();
        private ICryptoTransform encryptor;

        public static AES256_Converter GetInstance()
        {
            return instance;
        }

        /// <summary>
        /// パッケージが転送鍵を持っているか調べます。
        /// </summary>
        /// <param name="pkgFilePath">パッケージファイルのパス</param>
        /// <param name="comment">鍵の行(戻り値)</param>
        /// <returns>鍵があれば true</returns>
        public bool RndFileContein(string pkgFilePath, ref string comment)
        {
            string[] lines = null;
            if (!cFile.OpenEncryptedFile(pkgFilePath, KEY_FILE_NAME, ref lines) || lines.Length == 0 || ParseKey(lines[0]) == null)
            {
                return false;
            }
            comment = lines[0].Trim();
            return true;
        }

        /// <summary>
        /// パッケージの転送鍵を AES-256 の鍵に設定します。
        /// </summary>
        /// <param name="pkgFilePath">パッケージファイルのパス</param>
        /// <returns>鍵があれば true</returns>
        public bool SetRoundKey(string pkgFilePath)
        {
            string keyText = null;
            if (!RndFileContein(pkgFilePath, ref keyText))
            {
                return false;
            }
            Aes aes = Aes.Create();
            aes.KeySize = 256;
            aes.Mode = CipherMode.ECB;       // 16バイト単位で独立に暗号化(連鎖なし)
            aes.Padding = PaddingMode.None;
            aes.Key = ParseKey(keyText);
            encryptor = aes.CreateEncryptor();
            return true;
        }

        /// <summary>
        /// 16バイトを1ブロックとして暗号化します。SetRoundKey の後に呼びます。
        /// </summary>
        /// <param name="block">平文16バイト</param>
        /// <returns>暗号文16バイト</returns>
        public byte[] EncConverter(byte[] block)
        {
            byte[] result = new byte[16];
            encryptor.TransformBlock(block, 0, 16, result, 0);
            return result;
        }

        private static byte[] ParseKey(string text)
        {
            text = text.Trim();
            if (text.Length != 64)
            {
                return null;
            }
            byte[] key = new byte[32];
            for (int i = 0; i < key.Length; i++)
            {
                if (!Uri.IsHexDigit(text[2 * i]) || !Uri.IsHexDigit(text[2 * i + 1]))
                {
                    return null;
                }
                key[i] = Convert.ToByte(text.Substring(2 * i, 2), 16);
            }
            return key;
        }
    }
}
