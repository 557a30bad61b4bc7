using System;
using System.IO;
using Pelreto.Shared.Context;
using Pelreto.Shared.Streaming;
using Xunit;

namespace Pelreto.BackupExpert.Tests
{
	public class RestoreFilesTests
	{
		/// <summary>
		/// Restoring a *.bakex-encd file reads its 8-byte plain length, then asks for the content
		/// in buffers and takes a shorter read as its end; the encrypted stream must give every
		/// byte asked for until its content ends.
		/// </summary>
		[Fact]
		public void EncryptedFile_ReadAsRestoreReadsIt_GivesTheWholeContent()
		{
			byte[] plain = new byte[100000];
			new Random(11).NextBytes(plain);
			MemoryStream file = new MemoryStream();
			using (EncStream enc = EncStream.CreateNew(null, EncStream.Encryption.AES256, EncStream.Hashing.SHA2_256, file, FilePos.None, true, "secret", 1, 2, 3, 4))
			{
				new StreamUtil().WriteLong(enc, plain.Length);
				enc.Write(plain, 0, plain.Length);
			}
			Assert.NotEqual(plain, file.ToArray()[..plain.Length]);
			file.Position = 0;

			byte[] buffer = new byte[262144];
			using (EncStream dec = EncStream.OpenForRead(null, file, FilePos.None, true, "secret", 1, 2, 3, 4))
			{
				Assert.Equal(8, dec.Read(buffer, 0, 8));
				Assert.Equal(plain.Length, BitConverter.ToInt64(buffer, 0));
				Assert.Equal(plain.Length, dec.Read(buffer, 0, plain.Length));
			}

			Assert.Equal(plain, buffer[..plain.Length]);
		}
	}
}
