using System;
using System.IO;
using Pelreto.Shared;
using Pelreto.Shared.Context;
using Pelreto.Shared.Streaming;
using Xunit;

namespace Pelreto.BackupExpert.Tests
{
	public class DecryptFileTests
	{
		/// <summary>
		/// A *.bakex-encd file as a task target writes it (key and IV from the password and the
		/// default salts, the plain length first) is read back as the restore page decrypts it:
		/// by password and the default salts, the length, then the content, then the signature.
		/// </summary>
		[Fact]
		public void EncryptedTargetFile_DecryptedByPassword_GivesTheSourceBytes()
		{
			byte[] plain = new byte[70001];
			new Random(9).NextBytes(plain);
			EncStream.GetKeyAndIV(EncStream.Encryption.AES256, "secret", EncSalting.GetDefaultSalt1(), EncSalting.GetDefaultSalt2(),
				EncSalting.GetDefaultSalt3(), EncSalting.GetDefaultSalt4(), out byte[] key, out byte[] iv);

			MemoryStream file = new MemoryStream();
			using (EncStream enc = EncStream.CreateNew(null, EncStream.Encryption.AES256, EncStream.Hashing.SHA2_256, file, FilePos.None, true, key, iv))
			{
				new StreamUtil().WriteLong(enc, plain.Length);
				enc.Write(plain, 0, plain.Length);
			}
			file.Position = 0;

			MemoryStream target = new MemoryStream();
			using (EncStream dec = EncStream.OpenForRead(null, file, FilePos.None, true, "secret", EncSalting.GetDefaultSalt1(),
				EncSalting.GetDefaultSalt2(), EncSalting.GetDefaultSalt3(), EncSalting.GetDefaultSalt4()))
			{
				long fileSize = new StreamUtil().ReadLong(dec);
				Assert.Equal(plain.Length, fileSize);
				byte[] buffer = new byte[262144];
				while (fileSize > 0)
				{
					int readNow = dec.Read(buffer, 0, (int)Math.Min(buffer.Length, fileSize));
					if (readNow <= 0)
						break;
					target.Write(buffer, 0, readNow);
					fileSize -= readNow;
				}
			}

			Assert.Equal(plain, target.ToArray());
		}
	}
}
