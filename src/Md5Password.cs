using System;
using System.IO;
using System.Security.Cryptography;

namespace BriviZa
{
	public static class Md5Password
	{
		/// <summary>
		/// Puts the MD5 of the file into Handler.CalcedHash as lower-case hex; true when it equals hash, case ignored.
		/// </summary>
		public static bool VerifyMd5Hash(string file, string hash)
		{
			using (var md5 = MD5.Create())
			using (var stream = File.OpenRead(file))
			{
				Handler.CalcedHash = BitConverter.ToString(md5.ComputeHash(stream)).Replace("-", "").ToLowerInvariant();
			}

			return string.Equals(Handler.CalcedHash, hash, StringComparison.OrdinalIgnoreCase);
		}
	}
}
