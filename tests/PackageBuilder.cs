using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using Sony.PelraVia.DWX.Updater;

namespace Tests
{
    /// <summary>
    /// Builds a package file the way CFile/CButton read it: a ZIP with every member at the root,
    /// encrypted whole with AES-256-CBC/PKCS7 under the program's own CAesDecrypt key and IV.
    ///
    /// PackageBuilder.Build(path, manage, members, firmwareList, channelPlanList, tamper) writes
    /// the ZIP members in this order: the hash file Package_Hash_V1.txt (member=SHA-256, uppercase,
    /// one line for every other member), the manage file PKG_Manage_V1.txt ("Key=Value" lines from
    /// `manage` in its order), the FW list and the CH list (only when given: one CSV row per string,
    /// no header; their names come from manage "PKGFWList"/"PKGCHList", which default to
    /// FirmwareList.csv/ChannelPlanList.csv and are added to the manage file), then `members`
    /// (firmware images, the UWP "PID_xxxx.txt" parameter file, ...) as raw bytes.
    /// `tamper` may change members after the hashes are taken (a member whose hash does not match);
    /// `hashIndex` puts the hash file at another place among the ZIP members (0 = first, as the code expects).
    /// Text(s) gives the UTF-16LE bytes with mark that every text member needs; FwRow/ChRow make
    /// the list rows (columns as CFile.makeUpdateFileList reads them).
    /// </summary>
    static class PackageBuilder
    {
        public const string HashFileName = "Package_Hash_V1.txt";
        public const string ManageFileName = "PKG_Manage_V1.txt";
        public const string FirmwareListName = "FirmwareList.csv";
        public const string ChannelPlanListName = "ChannelPlanList.csv";

        public static void Build(string path, IDictionary<string, string> manage, IDictionary<string, byte[]> members = null,
            IEnumerable<string> firmwareList = null, IEnumerable<string> channelPlanList = null,
            Action<IDictionary<string, byte[]>> tamper = null, int hashIndex = 0)
        {
            var keys = new List<KeyValuePair<string, string>>(manage ?? new Dictionary<string, string>());
            var files = new List<KeyValuePair<string, byte[]>>();
            if (firmwareList != null)
            {
                files.Add(new KeyValuePair<string, byte[]>(ListName(keys, "PKGFWList", FirmwareListName), Lines(firmwareList)));
            }
            if (channelPlanList != null)
            {
                files.Add(new KeyValuePair<string, byte[]>(ListName(keys, "PKGCHList", ChannelPlanListName), Lines(channelPlanList)));
            }
            files.Insert(0, new KeyValuePair<string, byte[]>(ManageFileName, Lines(keys.Select(k => k.Key + "=" + k.Value))));
            files.AddRange(members ?? new Dictionary<string, byte[]>());

            byte[] hash = Lines(files.Select(f => f.Key + "=" + Sha256(f.Value)));
            var stored = new Dictionary<string, byte[]>();
            foreach (var f in files) stored[f.Key] = f.Value;
            tamper?.Invoke(stored);

            byte[] zip;
            using (var ms = new MemoryStream())
            {
                using (var archive = new ZipArchive(ms, ZipArchiveMode.Create))
                {
                    for (int i = 0; i <= files.Count; i++)
                    {
                        if (i == hashIndex) Add(archive, HashFileName, hash);
                        if (i < files.Count) Add(archive, files[i].Key, stored[files[i].Key]);
                    }
                }
                zip = ms.ToArray();
            }
            Encrypt(zip, path);
        }

        /// <summary>One Intel HEX record of a type (0 data, 1 end, 4 upper address), without line end.</summary>
        public static string HexRecord(int address, int type, IEnumerable<byte> data)
        {
            byte[] record = new[] { (byte)data.Count(), (byte)(address >> 8), (byte)address, (byte)type }.Concat(data).ToArray();
            return ":" + BitConverter.ToString(record).Replace("-", "") + ((byte)-record.Sum(b => b)).ToString("X2");
        }

        /// <summary>Intel HEX text of data from address: a type 04 record first when upper is given,
        /// 16-byte records, the end record, every line ending in CRLF.</summary>
        public static string Hex(byte[] data, int address, int? upper = null)
        {
            var text = new StringBuilder();
            if (upper != null) text.Append(HexRecord(0, 4, new[] { (byte)(upper >> 8), (byte)upper }) + "\r\n");
            for (int i = 0; i < data.Length; i += 16) text.Append(HexRecord(address + i, 0, data.Skip(i).Take(16)) + "\r\n");
            return text.Append(HexRecord(0, 1, new byte[0]) + "\r\n").ToString();
        }

        /// <summary>UTF-16LE with mark, as StreamReader(..., Encoding.Unicode) reads it.</summary>
        public static byte[] Text(string text)
        {
            return Encoding.Unicode.GetPreamble().Concat(Encoding.Unicode.GetBytes(text)).ToArray();
        }

        /// <summary>Firmware list row: member, target (CPU, RM, FPGA, FPGA1, FPGA2), date/version, "binary" or "text".</summary>
        public static string FwRow(string file, string target, string dateVersion, string fileType)
        {
            return string.Join(",", file, target, dateVersion, fileType);
        }

        /// <summary>Channel plan row: member, region code ("0x01"), start and end (hex), "V1".."V4", date code, "binary" or "text".</summary>
        public static string ChRow(string file, string region, string start, string end, string formatVersion, string dateVersion, string fileType)
        {
            return string.Join(",", file, region, start, end, formatVersion, dateVersion, fileType);
        }

        /// <summary>Encrypts bytes into a package file with the key and IV that CAesDecrypt derives.</summary>
        public static void Encrypt(byte[] zip, string path)
        {
            MethodInfo getKey = typeof(CAesDecrypt).GetMethod("GetKey", BindingFlags.NonPublic | BindingFlags.Instance);
            var decrypt = new CAesDecrypt();
            using (Aes aes = Aes.Create())
            {
                aes.BlockSize = 128;
                aes.KeySize = 256;
                aes.Mode = CipherMode.CBC;
                aes.Padding = PaddingMode.PKCS7;
                aes.Key = (byte[])getKey.Invoke(decrypt, new object[] { 3, 8 });
                aes.IV = (byte[])getKey.Invoke(decrypt, new object[] { 71, 2 });
                using (FileStream fs = File.Create(path))
                using (var cs = new CryptoStream(fs, aes.CreateEncryptor(), CryptoStreamMode.Write))
                {
                    cs.Write(zip, 0, zip.Length);
                }
            }
        }

        public static string Sha256(byte[] data)
        {
            using (SHA256 sha = SHA256.Create())
            {
                return BitConverter.ToString(sha.ComputeHash(data)).Replace("-", "");
            }
        }

        static string ListName(List<KeyValuePair<string, string>> keys, string key, string name)
        {
            foreach (var k in keys)
            {
                if (k.Key == key) return k.Value;
            }
            keys.Add(new KeyValuePair<string, string>(key, name));
            return name;
        }

        static byte[] Lines(IEnumerable<string> lines)
        {
            return Text(string.Join("\r\n", lines));
        }

        static void Add(ZipArchive archive, string name, byte[] data)
        {
            using (Stream s = archive.CreateEntry(name).Open())
            {
                s.Write(data, 0, data.Length);
            }
        }
    }
}
