using System;
using System.IO;
using System.Threading;
using Pelreto.Shared;
using Pelreto.Shared.Context;
using Pelreto.Shared.ErrorHandling;
using Pelreto.Shared.FileSystem;
using Pelreto.Shared.Streaming;
using Pelreto.Shared.Streaming.Wrappers;
using Xunit;

namespace Pelreto.BackupExpert.Tests
{
	public class SharedTests
	{
		//~ Helpers ------------------------------------------------------------------------------

		private static byte[] Data(int length, int seed)
		{
			byte[] data = new byte[length];
			new Random(seed).NextBytes(data);
			return data;
		}

		private static byte[] ReadExactly(Stream stream, int count)
		{
			byte[] buf = new byte[count];
			int done = 0;
			while (done < count)
			{
				int n = stream.Read(buf, done, count - done);
				if (n <= 0)
					break;
				done += n;
			}
			Assert.Equal(count, done);
			return buf;
		}

		private static MemoryStream WriteEncStream(byte[] data, string password)
		{
			MemoryStream ms = new MemoryStream();
			using (EncStream enc = EncStream.CreateNew(null, EncStream.Encryption.AES256, EncStream.Hashing.SHA2_256, ms, FilePos.None, true, password, 1, 2, 3, 4))
				enc.Write(data, 0, data.Length);
			ms.Position = 0;
			return ms;
		}

		//~ EncStream ----------------------------------------------------------------------------

		[Fact]
		public void EncStream_WrongPassword_IsRefused()
		{
			byte[] data = Data(3000, 2);
			MemoryStream ms = WriteEncStream(data, "secret");

			Assert.Throws<UserException>(() =>
			{
				using (EncStream dec = EncStream.OpenForRead(null, ms, FilePos.None, false, "Secret", 1, 2, 3, 4))
					ReadExactly(dec, data.Length);
			});
			// The refused stream still closes the file it was given.
			Assert.False(ms.CanRead);
		}

		//~ EncRndStream -------------------------------------------------------------------------

		[Fact]
		public void EncRndStream_ReadAtRandomPositions_GivesTheWrittenBytes()
		{
			byte[] data = Data(7000, 3);
			MemoryStream ms = new MemoryStream();
			using (EncRndStream enc = EncRndStream.CreateNew(null, EncRndStream.Encryption.AES256, ms, true, false, "secret", 5, 6, 7, 8))
				enc.Write(data, 0, data.Length);
			ms.Position = 0;

			Random rnd = new Random(4);
			using (EncRndStream dec = EncRndStream.OpenForRead(null, ms, true, false, "secret", 5, 6, 7, 8))
			{
				Assert.Equal(data.Length, dec.Length);
				for (int i = 0; i < 50; i++)
				{
					int pos = rnd.Next(data.Length);
					int count = Math.Min(rnd.Next(1, 3000), data.Length - pos);
					dec.Position = pos;
					Assert.Equal(data[pos..(pos + count)], ReadExactly(dec, count));
				}
			}
		}

		//~ BackupFlags --------------------------------------------------------------------------

		[Fact]
		public void BackupFlags_SavedAndReadBack_AreEqual()
		{
			BackupFlags flags = new BackupFlags(BackupFlagId.All_PropsFile);
			MemoryStream ms = new MemoryStream();
			flags.Save(ms, new StreamUtil());
			ms.Position = 0;

			BackupFlags read = new BackupFlags(ms, new StreamUtil());

			Assert.True(read == flags);
			Assert.Equal(0, ms.Length - ms.Position);
		}

		[Fact]
		public void BackupFlags_StoredFileAndFolderTogether_IsRefusedOnLoad()
		{
			MemoryStream ms = new MemoryStream();
			new StreamUtil().WriteULong(ms, (ulong)(BackupFlagId.UseBakFileFormat | BackupFlagId.Types_MaskAll));
			ms.Position = 0;

			Assert.Throws<CodeException>(() => new BackupFlags(ms, new StreamUtil()));
		}

		//~ MultiReader --------------------------------------------------------------------------

		[Fact]
		public void MultiReader_GivesEveryReaderTheSameBytes()
		{
			const int readers = 3;
			byte[] data = Data(50000, 5);
			byte[][] results = new byte[readers][];
			Exception[] errors = new Exception[readers];

			using (MultiReader mr = new MultiReader(null, new MemoryStream(data), false, readers, 4096))
			{
				Thread[] threads = new Thread[readers];
				for (int i = 0; i < readers; i++)
				{
					int iReader = i;
					threads[i] = new Thread(() =>
					{
						try
						{
							MemoryStream copy = new MemoryStream();
							mr[iReader].CopyTo(copy, 1000 + 777 * iReader);
							results[iReader] = copy.ToArray();
						}
						catch (Exception ex) { errors[iReader] = ex; }
					});
					threads[i].Start();
				}
				foreach (Thread t in threads)
					Assert.True(t.Join(30000));
			}

			for (int i = 0; i < readers; i++)
			{
				Assert.Null(errors[i]);
				Assert.Equal(data, results[i]);
			}
		}

		//~ PathUtil -----------------------------------------------------------------------------

		[Fact]
		public void PathUtil_WindowsPath_IsMadeAbsolute()
		{
			Assert.Equal(@"C:\b\c", PathUtils.Windows.GetAbsolutePath(@"C:\a\..\b\.\c\"));
		}

		[Fact]
		public void PathUtil_RelativeWindowsPath_WithoutCurrentDirectory_GivesNull()
		{
			Assert.Null(PathUtils.Windows.GetAbsolutePath(@"a\b", false));
			Assert.Null(PathUtils.Windows.GetAbsolutePath("   ", false));
		}
	}
}
