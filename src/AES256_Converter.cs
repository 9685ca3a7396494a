using System;

namespace Sony.PelraVia.DWX.Updater
{
    /// <summary>
    /// 転送データの AES-256 暗号化。
    /// </summary>
    internal class AES256_Converter
    {
        private static AES256_Converter instance = new AES256_Converter();

        public static AES256_Converter GetInstance()
        {
            return instance;
        }

        public bool RndFileContein(string pkgFilePath, ref string comment)
        {
            return false;
        }

        public bool SetRoundKey(string pkgFilePath)
        {
            return false;
        }

        public byte[] EncConverter(byte[] block)
        {
            return block;
        }
    }
}
