/*
 * Keeps one in-memory Settings object, together with an optional AES-256 key and IV, loads it from
 * a settings folder and saves it back, and tells subscribers when it changes. The base class swaps
 * the settings, key and IV together under a lock. The folder subclass chooses between a clear file
 * that uses built-in default encryption and an encrypted file that uses the user's key, and can
 * keep that key in an info file protected with the platform's per-user data protection. Callers
 * normally run CheckNeedsPassword and then Load, and they run the action returned by Init only
 * after leaving the mtcsSettings critical section. Saves go to a temp file that is then renamed.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Threading;
using Pelreto.BackupExpert.Data;
using Pelreto.Shared;
using Pelreto.Shared.Context;
using Pelreto.Shared.ErrorHandling;
using Pelreto.Shared.FileSystem;
using Pelreto.Shared.Streaming;
using Pelreto.Shared.Threading;


namespace Pelreto.BackupExpert.SettingsProviders
{
	/// <summary>
	/// CheckNeedsPassword returns this after it has resolved conflicting files: Encrypted is true
	/// when an encrypted settings file remains, and SavedKey is true when the key info file
	/// remains.
	/// </summary>
	internal struct SettingsEncState
	{
		internal readonly bool Encrypted;
		internal readonly bool SavedKey;

		internal SettingsEncState (bool _encrypted, bool _savedKey)
		{
			Encrypted = _encrypted;
			SavedKey = _savedKey;
		}
	}

	/// <summary>
	/// Readers that need the settings, key and IV to match each other must take them together
	/// through GetData_Locked, because the volatile getters read one field at a time.
	/// </summary>
	internal abstract class SettingsProvider
	{
		internal delegate void DlgSettingsChanged (Settings settingsNew, Settings settingsOld);

		/// <summary>
		/// Each salt goes through EncSalting.GetSalt before use. Load, SetSettingsPassword and
		/// CheckSettingsPassword all use these same four, so a given password gives the same key in
		/// each of them.
		/// </summary>
		protected const ulong settingsSalt1 = 15240957346438345932UL;
		protected const ulong settingsSalt2 = 9823742375654648368UL;
		protected const ulong settingsSalt3 = 9462802846552855635UL;
		protected const ulong settingsSalt4 = 5638745643869295230UL;

		internal const ulong ExternalSettingsSalt1 = 3238237477506648368UL;
		internal const ulong ExternalSettingsSalt2 = 2477628046588556305UL;
		internal const ulong ExternalSettingsSalt3 = 16124095124643459342UL;
		internal const ulong ExternalSettingsSalt4 = 8263987443829520301UL;

		/// <summary>
		/// A null value means the provider is not initialized, and IsInitialized reports exactly
		/// that.
		/// </summary>
		private Settings settings = null;
		/// <summary>
		/// A null key means saves use the default built-in encryption and the clear file name. A
		/// non-null key means AES-256 with this key and rgSettIV, written under the encrypted name.
		/// </summary>
		private byte[] rgSettKey = null; // In memory only
		private byte[] rgSettIV = null;

		#region Abstract methods
		internal abstract SettingsEncState CheckNeedsPassword ();
		internal abstract void Load (string password);
		internal abstract void SetSettingsPassword (string password);
		internal abstract void ClearSettingsKey ();
		internal abstract void SaveSettingsKey ();
		internal abstract void ResetSettingsFile ();

		protected abstract void DoSaveSettings ();
		internal abstract PelretoFolderInfo GetSettingsFolder ();
		#endregion

		#region Interface properties and events
		/// <summary>
		/// These lock-free reads can see a new settings reference before the matching key has been
		/// set, so use them only where a single field is enough.
		/// </summary>
		internal bool IsInitialized
		{[MethodImpl (MethodImplOptions.AggressiveInlining)] get { return Volatile.Read (ref settings) != null; } }
		protected bool HasEncKey
		{[MethodImpl (MethodImplOptions.AggressiveInlining)] get { return Volatile.Read (ref rgSettKey) != null; } }
		internal Settings Settings
		{[MethodImpl (MethodImplOptions.AggressiveInlining)] get { return Volatile.Read (ref settings); } }
		/// <summary>
		/// Taking the lock makes the read wait until an Init that is under way has finished all
		/// three of its assignments.
		/// </summary>
		internal Settings Settings_Locked
		{get { lock (syncObject) return settings; } }

		/// <summary>
		/// syncObject guards only the short field swaps. mtcsSettings serializes whole load, save
		/// and reset operations, which include file I/O, and DoSaveSettings asserts that it is
		/// held.
		/// </summary>
		protected readonly object syncObject = new object ();
		protected readonly MtCriticalSection mtcsSettings = new MtCriticalSection (null);

		internal event DlgSettingsChanged SettingsChanged;
		internal event DlgSettingsChanged SettingsChangedDelayed;
		#endregion


		#region Core logic
		/// <summary>
		/// Only when the caller's cached reference differs from the volatile value does this reread
		/// under the lock and update the cache. Example: the caller holds A and the provider holds
		/// B, so the call returns B and settingsOld becomes B; the next call with B returns at once
		/// without locking.
		/// </summary>
		internal Settings GetWithLockWhenChanged (ref Settings settingsOld)
		{
			var current = Settings;
			if (!ReferenceEquals (current, settingsOld))
				current = settingsOld = Settings_Locked;
			return current;
		}

		protected void GetData_Locked (out Settings _settings, out byte[] _rgSettKey, out byte[] _rgSettIV)
		{
			lock (syncObject)
			{
				_settings = settings;
				_rgSettKey = rgSettKey;
				_rgSettIV = rgSettIV;
			}
		}

		/// <returns>Known actions</returns>
		protected Action Init (Settings _settings, byte[] _rgSettKey, byte[] _rgSettIV)
		{
			Settings settingsOld = null;
			lock (syncObject)
			{
				settingsOld = settings;
				settings = _settings;
				rgSettKey = _rgSettKey;
				rgSettIV = _rgSettIV;
			}
			// When the same instance is set again, no events fire, although the key and IV have
			// still been replaced.
			if (ReferenceEquals (_settings, settingsOld))
				return null;

			// SettingsChanged runs synchronously, and in the shown callers that is still inside
			// the mtcsSettings section.
			SettingsChanged?.Invoke (_settings, settingsOld);
			// The delayed event comes back as an action that callers run in a finally block after
			// the critical section is released. It is null when nobody has subscribed at this
			// point, and the lambda checks for subscribers again when it runs.
			return null == SettingsChangedDelayed
				? null
				: (() => SettingsChangedDelayed?.Invoke (_settings, settingsOld));
		}

		/// <returns>Known action</returns>
		internal Action UnInitialize ()
		{
			// The caller must run the returned action so that delayed subscribers see the change
			// to null.
			return Init (null, null, null);
		}


		#region Lazy loading of Settings data
		/// <summary>
		/// This is an optimistic update. It returns true when settingsNew is already current, and
		/// false when settingsOld is given but no longer current, meaning another update got in
		/// first. The checks are done once without the critical section as a fast path, then again
		/// inside it, because another thread may change the settings in between.
		/// </summary>
		internal bool UpdateAndSaveSettings (Settings settingsNew, Settings settingsOld = null)
		{
			Settings settingsCurrent = Settings_Locked;
			if (ReferenceEquals (settingsCurrent, settingsNew))
				return true;
			if (settingsOld != null && !ReferenceEquals (settingsCurrent, settingsOld))
				return false;

			Action aKnownAction = null;
			try
			{
				using (var h = mtcsSettings.Enter ())
				{
					GetData_Locked (out settingsCurrent, out byte[] _rgSettKey, out byte[] _rgSettIV);
					if (ReferenceEquals (settingsCurrent, settingsNew))
						return true;
					if (settingsOld != null && !ReferenceEquals (settingsCurrent, settingsOld))
						return false;

					// The current key and IV are kept, so the new settings are saved in the same
					// encryption mode.
					aKnownAction = Init (settingsNew, _rgSettKey, _rgSettIV);
					// The save runs after Init because DoSaveSettings reads the new settings
					// through Settings_Locked. If the save throws, memory already holds
					// settingsNew and the delayed event still runs in the finally block.
					DoSaveSettings ();
					return true;
				}
			}
			finally { aKnownAction?.Invoke (); }
		}

		/// <summary>
		/// Settings, key and IV are taken from one snapshot, so the stream's encryption matches the
		/// object being written. The written settings are returned so the caller can apply their OS
		/// encryption flag.
		/// </summary>
		protected Settings DoSaveSettings (Stream targetStream)
		{
			GetData_Locked (out Settings _settings, out byte[] _rgSettKey, out byte[] _rgSettIV);
			using (var encStream
				= _rgSettKey == null
				? GetDefaultSettingsEncStream (targetStream, FileAccess.Write)
				: EncStream.CreateNew (null, EncStream.Encryption.AES256, EncStream.Hashing.SHA2_256, targetStream, _rgSettKey, _rgSettIV))
			{
				_settings.Save (
					encStream,
					new StreamUtil ());
			}
			return _settings;
		}

		/// <summary>
		/// The stream is protected with a password built at run time by EncSalting.MixChars and the
		/// four settings salts. Read opens an existing stream and Write creates a new one; any
		/// other access value, such as ReadWrite, throws CodeException.
		/// </summary>
		protected static EncStream GetDefaultSettingsEncStream (Stream baseStream, FileAccess access)
		{
			string password = EncSalting.MixChars (
				"kh8t3DF^7))KLMbFD23#$Tu(Y$FuJjUHpKOMCw@QQWs%G8I)NHcFB",
				15472808628434587858UL);

			ulong salt1 = EncSalting.GetSalt (settingsSalt1);
			ulong salt2 = EncSalting.GetSalt (settingsSalt2);
			ulong salt3 = EncSalting.GetSalt (settingsSalt3);
			ulong salt4 = EncSalting.GetSalt (settingsSalt4);

			if (access == FileAccess.Read)
				return EncStream.OpenForRead (null, baseStream, password, salt1, salt2, salt3, salt4);
			if (access == FileAccess.Write)
				return EncStream.CreateNew (null, EncStream.Encryption.AES256, EncStream.Hashing.SHA2_256, baseStream, password, salt1, salt2, salt3, salt4);

			throw new CodeException ("AATE");
		}

		/// <summary>
		/// When there is no key and no IV, the settings are unencrypted and only a null or empty
		/// password matches. Otherwise the key and IV are derived from the password with the same
		/// salts and compared byte by byte with the ones in memory.
		/// </summary>
		internal bool CheckSettingsPassword (string password)
		{
			GetData_Locked (out Settings _settings, out byte[] _rgSettKey, out byte[] _rgSettIV);
			if (_rgSettKey == null && _rgSettIV == null)
				return string.IsNullOrEmpty (password);

			byte[] rgKey = null;
			byte[] rgIV = null;
			EncStream.GetKeyAndIV (
				EncStream.Encryption.AES256,
				password,
				EncSalting.GetSalt (settingsSalt1),
				EncSalting.GetSalt (settingsSalt2),
				EncSalting.GetSalt (settingsSalt3),
				EncSalting.GetSalt (settingsSalt4),
				out rgKey,
				out rgIV);

			// The lengths are compared before the loops, so both loops stay inside the arrays held
			// in memory.
			if (rgKey.Length != _rgSettKey.Length || rgIV.Length != _rgSettIV.Length)
				return false;
			for (int i = 0; i < rgKey.Length; ++i)
				if (rgKey[i] != _rgSettKey[i])
					return false;
			for (int i = 0; i < rgIV.Length; ++i)
				if (rgIV[i] != _rgSettIV[i])
					return false;
			return true;
		}
		#endregion
		#endregion
	}

	/// <summary>
	/// A folder holds up to four files: the clear settings file, the encrypted settings file, the
	/// temp file used while saving, and the info file holding the protected key.
	/// </summary>
	internal abstract class SettingsProvider_Folder : SettingsProvider
	{
		internal const string SettingsFileNameClear = "bakex.settings";
		internal const string SettingsFileNameEncrypted = "bakex.enc.settings";
		internal const string SettingsFileNameTemp = "bakex.settings.temp";

		#region Settings informations
		/// <summary>
		/// It contains encrypted:
		///		Encryption key;
		///		IV.
		/// The password is stored not in the file, but in the registry as protected value.
		/// </summary>
		internal const string SettingsUserInfoFileName = "bakex.settings.info";
		/// <summary>
		/// Protect and Unprotect must receive this same entropy, or saved keys can no longer be
		/// read.
		/// </summary>
		static readonly byte[] protectedSettingsEntropy = new byte[] {
			0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00,
			0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00
		};
		#endregion

		internal override SettingsEncState CheckNeedsPassword ()
		{
			using (var h = mtcsSettings.Enter ())
			{
				PelretoFolderInfo settingsFolder = GetSettingsFolder ();

				PelretoItemInfo diClear = settingsFolder.TryGetItemInfo (SettingsFileNameClear);
				PelretoItemInfo diEncr = settingsFolder.TryGetItemInfo (SettingsFileNameEncrypted);
				PelretoItemInfo diSaved = settingsFolder.TryGetItemInfo (SettingsUserInfoFileName);

				PelretoFileInfo fiClear = diClear.TryAsFile;
				PelretoFileInfo fiEncr = diEncr.TryAsFile;
				PelretoFileInfo fiSaved = diSaved.TryAsFile;

				// An item with a settings name that is not a file, such as a folder, is deleted
				// and treated as absent.
				if (!diClear.IsNull && fiClear.IsNull)
				{
					diClear.TryDelete (null, false);
					diClear = default (PelretoItemInfo);
				}
				if (!diEncr.IsNull && fiEncr.IsNull)
				{
					diEncr.TryDelete (null, false);
					diEncr = default (PelretoItemInfo);
				}
				if (!diSaved.IsNull && fiSaved.IsNull)
				{
					diSaved.TryDelete (null, false);
					diSaved = default (PelretoItemInfo);
				}

				// When both files exist, the one written later wins. If the clear file is newer,
				// the encrypted file and any saved key are deleted; otherwise, equal times
				// included, the clear file is deleted.
				if (!fiClear.IsNull && !fiEncr.IsNull)
				{
					DateTime dt = fiClear.GetLastWriteTimeUtc (null);
					DateTime dtEncr = fiEncr.GetLastWriteTimeUtc (null);
					if (dt > dtEncr)
					{
						fiEncr.Delete ();
						diEncr = default (PelretoItemInfo);
						fiEncr = default (PelretoFileInfo);
						if (!fiSaved.IsNull)
						{
							fiSaved.Delete ();
							diSaved = default (PelretoItemInfo);
							fiSaved = default (PelretoFileInfo);
						}
					}
					else
					{
						fiClear.Delete ();
						diClear = default (PelretoItemInfo);
						fiClear = default (PelretoFileInfo);
					}
				}

				return new SettingsEncState (!fiEncr.IsNull, !fiSaved.IsNull);
			}
		}

		/// <param name="rgKey">
		///		null = f!encr;
		///		.Length == EncStream.ManagedAES256KeyLength
		///</param>
		private void Load (byte[] rgKey, byte[] rgIV)
		{
			Action aKnownAction = null;
			try
			{
				using (var h = mtcsSettings.Enter ())
				{
					// Once settings are loaded, Load does nothing, so it never replaces settings
					// that are already in memory.
					if (IsInitialized)
						return;

					PelretoFolderInfo settingsFolder = GetSettingsFolder ();
					PelretoFileInfo fileInfo = settingsFolder.TryGetItemInfo (rgKey == null ? SettingsFileNameClear : SettingsFileNameEncrypted).TryAsFile;
					var filePos = new FilePos ("<Local>\\" + (rgKey == null ? SettingsFileNameClear : SettingsFileNameEncrypted));
					Settings settings = null;
					if (!fileInfo.IsNull)
					{
						using (Stream local = fileInfo.OpenStreamForReading (null, true))
						using (Stream stream = rgKey == null ? GetDefaultSettingsEncStream (local, FileAccess.Read) : EncStream.OpenForRead (null, local, false, rgKey, rgIV))
						{
							settings = new Settings (stream, new StreamUtil (), filePos);
							aKnownAction = Init (settings, rgKey, rgIV);
							// The settings' own EncryptedByBakEx flag must agree with the kind of
							// file they were read from.
							ShipAssert.TestCode (settings.EncryptedByBakEx == (rgKey != null), "AAAL");
							return;
						}
					}
					else
					{
						// Settings file doesn't exist
						if (rgKey == null && settingsFolder.TryGetItemInfo (SettingsFileNameEncrypted).TryAsFile.IsNull == false)
							// We need password and we are expecting it
							return;

						// This branch is also reached when a key was given but no encrypted file
						// exists. The key is then dropped, and new default settings are written to
						// the clear file and initialized without a key.
						fileInfo = settingsFolder.CreateFileInfo (SettingsFileNameClear);
						settings = new Settings ();
						Stream stream = null;
						try
						{
							using (stream = fileInfo.CreateNewStream (null, OverwritePolicy.Overwrite_All_All, settings.EncryptedByTheOs, false))
							using (EncStream encStream = GetDefaultSettingsEncStream (stream, FileAccess.Write))
								settings.Save (encStream, new StreamUtil ());
							fileInfo.EncryptByTheOs (settings.EncryptedByTheOs);
						}
						catch (Exception ex)
						{
							// A non-null stream means the file was created, so the partial file is
							// removed before rethrowing. Init is skipped, so the provider stays
							// uninitialized.
							if (null != stream)
								fileInfo.TryDelete ();
							throw;
						}
						aKnownAction = Init (settings, null, null);
					}
				}
			}
			finally { aKnownAction?.Invoke (); }
		}

		/// <summary>
		/// A non-null password derives the key. With a null password, the saved key is used only if
		/// both parts have exact AES-256 lengths; otherwise the key stays null and the clear file
		/// is loaded.
		/// </summary>
		internal override void Load (string password)
		{
			byte[] rgKey = null;
			byte[] rgIV = null;
			if (password != null)
				EncStream.GetKeyAndIV (
					EncStream.Encryption.AES256,
					password,
					EncSalting.GetSalt (settingsSalt1),
					EncSalting.GetSalt (settingsSalt2),
					EncSalting.GetSalt (settingsSalt3),
					EncSalting.GetSalt (settingsSalt4),
					out rgKey,
					out rgIV);
			else
			{
				KeyValuePair<byte[], byte[]> pair = LoadSettingsKey ();
				if (pair.Key != null && pair.Value != null && pair.Key.Length == EncStream.ManagedAES256KeyLength && pair.Value.Length == EncStream.ManagedAES256IVLength)
				{
					rgKey = pair.Key;
					rgIV = pair.Value;
				}
			}

			Load (rgKey, rgIV);
			// Still uninitialized here means an encrypted file exists and no usable key was given,
			// so the caller has to ask for a password.
			if (!IsInitialized)
				return;

			// To be sure that this info is actual
			Settings settingsOld = Settings_Locked;
			// This compares the loaded flags with the files on disk. Example: RememberPassword is
			// false but the info file exists, so SavedKey is true and they disagree; the key file
			// is removed and the settings are saved again with Encrypted taken from the files.
			SettingsEncState sesNew = CheckNeedsPassword ();
			if (!Util.EqualsBool (settingsOld.EncryptedByBakEx, sesNew.Encrypted) || !Util.EqualsBool (settingsOld.RememberPassword, sesNew.SavedKey))
			{
				if (!settingsOld.RememberPassword)
					ClearSettingsKey ();
				UpdateAndSaveSettings (settingsOld.SetEncryptedByBakEx (sesNew.Encrypted), null);
				settingsOld = Settings_Locked;
			}
		}

		/// <summary>
		/// Every file is deleted, then every subfolder. The first exception that does not have to
		/// be rethrown is kept and thrown only after the provider has been reset to new unencrypted
		/// default settings and AppLocalSettings has been cleared, so a reset still happens when
		/// some deletes fail. No settings file is written here.
		/// </summary>
		internal override void ResetSettingsFile ()
		{
			Action aKnownAction = null;
			try
			{
				using (var h = mtcsSettings.Enter ())
				{
					Exception exception = null;
					PelretoFolderInfo dfiSettings = GetSettingsFolder ();
					List<PelretoFileInfo> files = dfiSettings.GetFilesInfo (false);
					List<PelretoFolderInfo> subFolders = dfiSettings.GetFoldersInfo (false);
					// Subfolders are sorted by path length, longest first; for example, a path of
					// length 20 is handled before one of length 10.
					subFolders.Sort ((PelretoFolderInfo f1, PelretoFolderInfo f2) => f2.FullPath.SafeLength () - f1.FullPath.SafeLength ());
					for (int i = 0; i < files.Count; ++i)
						try { files[i].TryDelete (null, true); }
						catch (Exception ex)
						{
							if (Util.DoesInterpretedExceptionHaveToBeReThrown (ref ex))
								throw;
							if (exception == null)
								exception = ex;
						}
					for (int i = 0; i < subFolders.Count; ++i)
						try { subFolders[i].TryDelete (null, true); }
						catch (Exception ex)
						{
							if (Util.DoesInterpretedExceptionHaveToBeReThrown (ref ex))
								throw;
							if (exception == null)
								exception = ex;
						}

					aKnownAction = Init (new Settings (), null, null);
					AppLocalSettings.ClearAll ();
					if (exception != null)
						throw exception;
				}
			}
			finally { aKnownAction?.Invoke (); }
		}

		/// <summary>
		/// Writing to the temp name first means a failure during the write leaves the previous
		/// settings file untouched. The rename then overwrites the clear or encrypted file, chosen
		/// by whether a key is held.
		/// </summary>
		protected override void DoSaveSettings ()
		{
			DebugAssert.TestCode (!mtcsSettings.IsAvailable, "AAAE");
			PelretoFolderInfo dfiSettings = GetSettingsFolder ();
			PelretoFileInfo fiSettings = dfiSettings.CreateFileInfo (SettingsFileNameTemp);
			Settings settings = Settings_Locked;
			Stream stream = null;
			try
			{
				using (stream = fiSettings.CreateNewStream (null, OverwritePolicy.Overwrite_All_All, settings.EncryptedByTheOs, false))
				{
					// The fallback to Settings_Locked only applies if the stream overload returns
					// null.
					settings = DoSaveSettings (stream) ?? Settings_Locked;
					fiSettings.EncryptByTheOs (settings.EncryptedByTheOs);
				}
			}
			catch (Exception ex)
			{
				if (null != stream)
					fiSettings.TryDelete ();
				throw;
			}
			fiSettings.RenameIfNotNull (
				HasEncKey ? SettingsFileNameEncrypted : SettingsFileNameClear,
				true)
				.EncryptByTheOs (settings.EncryptedByTheOs);
		}

		/// <summary>
		/// A null password removes encryption. Init installs the new key before DoSaveSettings so
		/// the file is written under the right name. The file in the other mode is then deleted so
		/// CheckNeedsPassword does not find both. The key is saved only when RememberPassword is
		/// set; removing encryption deletes any saved key.
		/// </summary>
		internal override void SetSettingsPassword (string password)
		{
			byte[] rgKey = null;
			byte[] rgIV = null;
			if (password != null)
				EncStream.GetKeyAndIV (
					EncStream.Encryption.AES256,
					password,
					EncSalting.GetSalt (settingsSalt1),
					EncSalting.GetSalt (settingsSalt2),
					EncSalting.GetSalt (settingsSalt3),
					EncSalting.GetSalt (settingsSalt4),
					out rgKey,
					out rgIV);

			Action aKnownAction = null;
			try
			{
				using (var h = mtcsSettings.Enter ())
				{
					Settings settings = Settings_Locked.SetEncryptedByBakEx (rgKey != null);
					aKnownAction = Init (settings, rgKey, rgIV);

					DoSaveSettings ();
					PelretoFolderInfo dfiSettings = GetSettingsFolder ();
					if (rgKey != null)
					{
						PelretoItemInfo diOld = dfiSettings.TryGetItemInfo (SettingsFileNameClear);
						if (!diOld.IsNull)
							diOld.TryDelete (null, false);
						if (settings.RememberPassword)
							SaveSettingsKey ();
					}
					else
					{
						PelretoItemInfo diOld = dfiSettings.TryGetItemInfo (SettingsFileNameEncrypted);
						if (!diOld.IsNull)
							diOld.TryDelete (null, false);
						ClearSettingsKey ();
					}
				}
			}
			finally { aKnownAction?.Invoke (); }
		}

		/// <summary>
		/// The unprotected data holds the key in its first ManagedAES256KeyLength bytes, followed
		/// by the IV. A missing item returns the default pair, whose key and value are null. A
		/// non-file item or empty data is also deleted. Any failure that does not have to be
		/// rethrown, including data too short for Array.Copy, deletes the info file and returns the
		/// default pair.
		/// </summary>
		internal KeyValuePair<byte[], byte[]> LoadSettingsKey ()
		{
			try
			{
				PelretoFolderInfo settingsFolder = GetSettingsFolder ();
				PelretoItemInfo diSaved = settingsFolder.TryGetItemInfo (SettingsUserInfoFileName);
				if (diSaved.IsNull)
					return default (KeyValuePair<byte[], byte[]>);
				if (!diSaved.IsFile)
				{
					diSaved.TryDelete ();
					return default (KeyValuePair<byte[], byte[]>);
				}

				byte[] rgData = null;
				using (Stream stream = diSaved.CheckedAsFile.OpenStreamForReading (null, true))
				{
					var su = new StreamUtil ();
					rgData = su.ReadByteArray (stream);
				}
				if (rgData == null || rgData.Length == 0)
				{
					diSaved.TryDelete ();
					return default (KeyValuePair<byte[], byte[]>);
				}

				rgData = ProtectedData.Unprotect (rgData, protectedSettingsEntropy, DataProtectionScope.CurrentUser);
				byte[] rgKey = new byte[EncStream.ManagedAES256KeyLength];
				byte[] rgIV = new byte[EncStream.ManagedAES256IVLength];
				Array.Copy (rgData, 0, rgKey, 0, EncStream.ManagedAES256KeyLength);
				Array.Copy (rgData, EncStream.ManagedAES256KeyLength, rgIV, 0, EncStream.ManagedAES256IVLength);
				return new KeyValuePair<byte[], byte[]> (rgKey, rgIV);
			}
			catch (Exception ex)
			{
				if (Util.DoesInterpretedExceptionHaveToBeReThrown (ref ex))
					throw;
				ClearSettingsKey ();
				return default (KeyValuePair<byte[], byte[]>);
			}
		}

		/// <summary>
		/// The key and IV must already be in memory with exact AES-256 lengths. They are joined key
		/// first, protected for the current user and written over any existing info file; a
		/// non-file item with that name is removed first, and a partial file is deleted on failure.
		/// </summary>
		internal override void SaveSettingsKey ()
		{
			GetData_Locked (out Settings _settings, out byte[] rgKey, out byte[] rgIV);
			ShipAssert.TestCode (rgKey != null && rgIV != null && rgKey.Length == EncStream.ManagedAES256KeyLength && rgIV.Length == EncStream.ManagedAES256IVLength, "AAAC");

			byte[] rgData = new byte[EncStream.ManagedAES256KeyLength + EncStream.ManagedAES256IVLength];
			Array.Copy (rgKey, 0, rgData, 0, EncStream.ManagedAES256KeyLength);
			Array.Copy (rgIV, 0, rgData, EncStream.ManagedAES256KeyLength, EncStream.ManagedAES256IVLength);
			rgData = ProtectedData.Protect (rgData, protectedSettingsEntropy, DataProtectionScope.CurrentUser);

			PelretoFolderInfo dfiSettings = GetSettingsFolder ();
			PelretoItemInfo diTemp = dfiSettings.TryGetItemInfo (SettingsUserInfoFileName);
			if (!diTemp.IsNull && !diTemp.IsFile)
				diTemp.TryDelete ();
			PelretoFileInfo fiSaved = dfiSettings.CreateFileInfo (SettingsUserInfoFileName);
			Stream stream = null;
			try
			{
				using (stream = fiSaved.CreateNewStream (null, OverwritePolicy.Overwrite_All_All, false, false))
				{
					var su = new StreamUtil ();
					su.WriteByteArray (stream, rgData);
				}
			}
			catch (Exception ex)
			{
				if (null != stream)
					fiSaved.TryDelete ();
				throw;
			}
		}

		/// <summary>
		/// Only the info file on disk is removed; the key held in memory does not change.
		/// </summary>
		internal override void ClearSettingsKey ()
		{
			PelretoFolderInfo dfi = GetSettingsFolder ();
			PelretoItemInfo item = dfi.TryGetItemInfo (SettingsUserInfoFileName);
			if (!item.IsNull)
				item.TryDelete ();
		}
	}

	internal class SettingsProvider_Folder_User : SettingsProvider_Folder
	{
		/// <summary>
		/// The local application folder is created if it does not exist yet. A null folder is
		/// returned unchanged.
		/// </summary>
		internal override PelretoFolderInfo GetSettingsFolder ()
		{
			PelretoFolderInfo folder = BakExApplication.GetLocalAppFolderInfo ();
			if (!folder.IsNull && !folder.Exists ())
				folder.TryCreate ();

			return folder;
		}
	}

	internal class SettingsProvider_Folder_Service : SettingsProvider_Folder
	{
		internal override PelretoFolderInfo GetSettingsFolder ()
		{
			// Every operation of this provider that needs the folder throws this CodeException.
			throw new CodeException ("AATF");
		}
	}
}
