/*
 * Decrypts a file with AES-256 in CBC mode with PKCS7 padding and appends the plaintext to a
 * memory stream supplied by the caller. The key and IV are not stored as bytes but are rebuilt on
 * each call by GetKey from a seed and a grouping count. The scaled square root of the seed gives a
 * digit string, and each digit selects a fixed text fragment. The joined text goes to
 * CSub.convert, and its two-dimensional result is flattened into bytes.
 */
using System;
using System.IO;
using System.Security.Cryptography;

namespace Sony.PelraVia.DWX.Updater
{
	class CAesDecrypt
	{
		/// <summary>
		/// Returns true only when the file exists and its whole stream was read through the
		/// decryptor. A missing file returns false with memStream untouched. An exception while
		/// reading also returns false, but bytes already written stay in memStream.
		/// </summary>
		internal bool DecryptFile(string srcFile, ref MemoryStream memStream)
		{
			bool ret = false;

			Aes aesTool = Aes.Create();
			aesTool.BlockSize = 128;
			aesTool.KeySize = 256;
			aesTool.Mode = CipherMode.CBC;

			aesTool.Key = GetKey(3, 8);
			aesTool.IV = GetKey(71, 2);
			aesTool.Padding = PaddingMode.PKCS7;

			ICryptoTransform decryptor = aesTool.CreateDecryptor();

			try
			{
				if (File.Exists(srcFile))
				{
					using (FileStream fs = new FileStream(srcFile, FileMode.Open, FileAccess.Read))
                    using (CryptoStream cs = new CryptoStream(fs, decryptor, CryptoStreamMode.Read))
                    {
                        byte[] buf = new byte[1024];
                        int read;
                        while ((read = cs.Read(buf, 0, buf.Length)) > 0)
                        {
                            memStream.Write(buf, 0, read);
                        }
					}

					ret = true;
				}
			}
			catch
			{
			}
			finally
			{
				// The decryptor and the Aes instance are released here on every path, success or
				// failure.
				decryptor.Dispose();
				aesTool.Clear();
				aesTool.Dispose();
			}

			return ret;
		}

		private byte[] GetKey(int seed, int separate)
		{
			byte[] x = new byte[1];
			string strIn = "";
			string seedStr;
            // The square root of seed is multiplied by 10 raised to log2(separate) and truncated,
            // so a larger separate keeps more digits of the root.
            int convInt = (int)(Math.Sqrt((double)seed) * Math.Pow(10.0, Math.Log(separate, 2)));
            seedStr = convInt.ToString();

            try
            {
                for (int i = 0; i < seedStr.Length; i++)
                {
                    // Each character of the digit string is parsed on its own and selects one
                    // fragment, so strIn grows by one fragment per digit.
                    convInt = Convert.ToInt32(seedStr.Substring(i, 1));

                    switch (convInt)
                    {
                        case 0:
                            strIn += "KEYPART0";
                            break;
                        case 1:
                            strIn += "KEYPART1";
                            break;
                        case 2:
                            strIn += "KEYPART2";
                            break;
                        case 3:
                            strIn += "KEYPART3";
                            break;
                        case 4:
                            strIn += "KEYPART4";
                            break;
                        case 5:
                            strIn += "KEYPART5";
                            break;
                        case 6:
                            strIn += "KEYPART6";
                            break;
                        case 7:
                            strIn += "KEYPART7";
                            break;
                        case 8:
                            strIn += "KEYPART8";
                            break;
                        case 9:
                            strIn += "KEYPART9";
                            break;
                        default:
                            throw new Exception();
                    }
                }
            }
            catch
            {
            }

            try
            {
                byte[,] conv = CSub.convert(strIn, separate);

                int canceler = 0;
                // x is resized to hold every element of conv; if CSub.convert throws, x keeps its
                // single initial byte.
                Array.Resize(ref x, conv.Length);
                // When fewer bytes than separate are produced, the loops run separate over the
                // second index of conv. Otherwise separate rows of strIn.Length/separate entries
                // are read in row order.
                if (x.Length < separate)
                {
                    for (int j = 0; j < separate; j++)
                    {
                        for (int i = 0; i < strIn.Length/separate; i++)
                        {
                            x[canceler] = conv[i, j];
                            canceler++;
                        }
                    }
                }
                else
                {
                    for (int i = 0; i < separate; i++)
                    {
                        for (int j = 0; j < strIn.Length/separate; j++)
                        {
                            x[canceler] = conv[i, j];
                            canceler++;
                        }
                    }
                }
            }
            catch
            {
            }

            return x;
		}

	}
}
