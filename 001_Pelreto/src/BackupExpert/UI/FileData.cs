/*
 * Models one file or folder row for a data-bound list, built either from disk
 * FileInfo/DirectoryInfo objects or from given path strings with an optional ZipArchiveEntry.
 * Every constructor trims trailing separators, derives Name and SubPath from FullPath, fixes which
 * PathUtil rules apply, caches the hash of FullPath and then runs AssertValid. After construction
 * only the selection flag changes, and changing it raises PropertyChanged. CompareTo orders
 * folders before files, and FixArchivePath normalizes separators in archive paths.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Runtime.CompilerServices;
using Pelreto.Shared.ErrorHandling;
using Pelreto.Shared.FileSystem;

namespace Pelreto.BackupExpert.UI {
internal class FileData : INotifyPropertyChanged {

	internal class ComparerFullPath : IComparer<FileData> {
		internal static readonly ComparerFullPath Singleton = new ComparerFullPath();
		/// <summary>
		/// Both paths are compared with the first item's comparer, so both items are expected to
		/// use the same path rules.
		/// </summary>
		public int Compare (FileData fd1, FileData fd2) => fd1.pathUtil.Comparer.Compare(fd1.FullPath, fd2.FullPath);
	}

	public event PropertyChangedEventHandler PropertyChanged;

	/// <summary>
	/// Names sent in PropertyChanged events; they match the bindable property names declared below.
	/// </summary>
	private const string propNameSelected = "PropSelected";
	private const string propNameIsSelected = "IsSelected";
	private const string propNameName = "PropName";
	private const string propNameSize = "PropSize";
	private const string propNameDate = "PropDate";

	private const string format_Size = "N0";
	internal const string default_Size = "----";
	internal const string format_Date = "yyyy-MM-dd HH:mm:ss";

	private readonly PathUtil pathUtilBase;
	private readonly PathUtil pathUtil;

	internal readonly string BasePath;
	internal readonly string FullPath;
	internal readonly string SubPath;
	internal readonly string Name;
	internal readonly string Size;
	internal readonly string Date;
	internal readonly ZipArchiveEntry ZipEntry;

	/// <summary>
	/// Computed once in each constructor from the readonly FullPath, so GetHashCode never changes
	/// for an instance.
	/// </summary>
	internal readonly int hashCode;
	private readonly bool isFolder;
	private bool isSelected;

	internal FileData (string _basePath, string _fullPath, string _parent, bool _isFolder) {
		pathUtilBase = PathUtils.Windows;
		// A non-null base path switches FullPath, Name and SubPath to ZipWindows rules, while
		// BasePath itself is always handled with Windows rules.
		pathUtil = _basePath != null ? PathUtils.ZipWindows : PathUtils.Windows;
		DebugAssert.TestCode(_Debug_IsParamOk(_basePath, false, pathUtilBase), "ABPA");
		DebugAssert.TestCode(_Debug_IsParamOk(_fullPath, false, pathUtil), "ABOZ");
		DebugAssert.TestCode(_Debug_IsParamOk(_parent, false, pathUtil), "ABOY");
		IsSelected = false;
		BasePath = pathUtilBase.SafeFastTrimSepEnd(_basePath);
		FullPath = pathUtil.SafeFastTrimSepEnd(_fullPath);
		// Takes the text after the last separator, so "a/b/c" gives "c"; when the index is -1,
		// Math.Max plus one yields 0 and the whole path becomes the Name.
		Name = pathUtil.SafeFastTrimSepEnd(FullPath.Substring(Math.Max(-1, pathUtil.GetIndexOfLastSeparator(FullPath)) + 1));
		SubPath = ExtractSubPath(FullPath, pathUtil.SafeFastTrimSepEnd(_parent), Name, pathUtil);
		// Folders get a null Size, which PropSize shows as "----"; files start with empty strings.
		Size = _isFolder ? null : string.Empty;
		Date = _isFolder ? null : string.Empty;
		hashCode = FullPath.GetHashCode();
		isFolder = _isFolder;
		AssertValid();
	}

	internal FileData (FileInfo _info) {
		pathUtilBase = PathUtils.Windows;
		pathUtil = PathUtils.Windows;
		BasePath = null;
		FullPath = pathUtil.SafeFastTrimSepEnd(_info.FullName);
		Name = pathUtil.SafeFastTrimSepEnd(_info.Name);
		SubPath = ExtractSubPath(FullPath, null, Name, pathUtil);
		// Uses grouped digits in the current UI culture, so a length of 1234567 shows as
		// "1,234,567" under en-US.
		Size = _info.Length.ToString(format_Size, CultureInfo.CurrentUICulture);
		Date = _info.LastWriteTime.ToString(format_Date);
		hashCode = FullPath.GetHashCode();
		isFolder = false;
		AssertValid();
	}

	internal FileData (DirectoryInfo _info) {
		pathUtilBase = PathUtils.Windows;
		pathUtil = PathUtils.Windows;
		BasePath = null;
		FullPath = pathUtil.SafeFastTrimSepEnd(_info.FullName);
		Name = pathUtil.SafeFastTrimSepEnd(_info.Name);
		SubPath = ExtractSubPath(FullPath, null, Name, pathUtil);
		Size = null;
		Date = _info.LastWriteTime.ToString(format_Date);
		hashCode = FullPath.GetHashCode();
		isFolder = true;
		AssertValid();
	}

	internal FileData (string _basePath, string _fullPath, string _parent, string _name, string _size, string _date, ZipArchiveEntry _zipEntry, bool _isFolder) {
		pathUtilBase = PathUtils.Windows;
		pathUtil = _basePath != null || _zipEntry != null ? PathUtils.ZipWindows : PathUtils.Windows;
		DebugAssert.TestCode(_Debug_IsParamOk(_basePath, false, pathUtilBase), "ABOX");
		DebugAssert.TestCode(_Debug_IsParamOk(_fullPath, false, pathUtil), "ABOW");
		DebugAssert.TestCode(_Debug_IsParamOk(_parent, false, pathUtil), "ABOV");
		DebugAssert.TestCode(_Debug_IsParamOk(_name, true, pathUtil), "ABOU");
		// This constructor expects a base path, and a zip entry is only accepted together with
		// one.
		DebugAssert.TestCode(_basePath != null, "ABXF");
		DebugAssert.TestCode(_zipEntry == null || _basePath != null, "ABXE");
		BasePath = pathUtilBase.SafeFastTrimSepEnd(_basePath);
		FullPath = pathUtil.SafeFastTrimSepEnd(_fullPath);
		Name = pathUtil.SafeFastTrimSepEnd(_name);
		SubPath = ExtractSubPath(FullPath, pathUtil.SafeFastTrimSepEnd(_parent), Name, pathUtil);
		Size = _size;
		Date = _date;
		ZipEntry = _zipEntry;
		isFolder = _isFolder;
		hashCode = FullPath.GetHashCode();
		AssertValid();
	}

	/// <summary>
	/// The path is checked for null or empty before a FileInfo is built from it.
	/// </summary>
	internal static FileData Create (PelretoFileInfo _file) {
		ShipAssert.TestCode(!string.IsNullOrEmpty(_file.FullPath), "AAUR");
		return new FileData(new FileInfo(_file.FullPath));
	}			
	
	internal static FileData Create (PelretoFolderInfo _folder) {
		ShipAssert.TestCode(!string.IsNullOrEmpty(_folder.FullPath), "AAUQ");
		return new FileData(new DirectoryInfo(_folder.FullPath));
	}			
	
	/// <summary>
	/// Builds a new instance that keeps the BasePath and selection. A null parent makes SubPath
	/// equal to Name, and setting the field in the initializer raises no PropertyChanged.
	/// </summary>
	internal FileData SetNewFullPath (string newFullPath, bool newIsFolder) {
		return new FileData(BasePath, newFullPath, null, newIsFolder) { isSelected = isSelected };
	}			

	/// <summary>
	/// Gives the name when the parent is null, the whole path when the parent is empty, and
	/// otherwise the text after the parent and its separator. For example, "a/b/c.txt" with parent
	/// "a" passes the check at index 1 and yields "b/c.txt".
	/// </summary>
	private static string ExtractSubPath (string fullPath, string parentPath, string name, PathUtil pathUtil) {
		DebugAssert.TestCode(_Debug_IsParamOk(fullPath, false, pathUtil), "ABOT");
		DebugAssert.TestCode(_Debug_IsParamOk(parentPath, false, pathUtil), "ABOS");
		DebugAssert.TestCode(_Debug_IsParamOk(name, true, pathUtil), "ABOR");
		if (parentPath != null) {
			if (parentPath.Length > 0) {
				ShipAssert.TestCode(fullPath.Length > parentPath.Length && pathUtil.IsSeparator(fullPath[parentPath.Length]), "ABOQ");
				return pathUtil.SafeFastTrimSepEnd(fullPath.Substring(parentPath.Length + 1));
			} else {
				return pathUtil.SafeFastTrimSepEnd(fullPath);
			}
		} else {
			return pathUtil.SafeFastTrimSepEnd(name);
		}
	}

	/// <summary>
	/// Returns true for every input, so the parameter checks that call it never fail.
	/// </summary>
	private static bool _Debug_IsParamOk (string _param, bool alsoCheckStart, PathUtil pathUtil) {
		return true;
	}

	/// <summary>
	/// Checks three cases: the ".." entry, a non-empty path, and an empty path. For a non-empty
	/// path, SubPath and Name must be suffixes of FullPath preceded by a separator. For example,
	/// FullPath "a/b/c" with SubPath "b/c" needs a separator at index 5-3-1=1.
	/// </summary>
	private void AssertValid () {
		if (IsParentDirectory) {
			ShipAssert.TestCode(string.Equals(FullPath, "..", StringComparison.Ordinal) && string.Equals(SubPath, "..", StringComparison.Ordinal) && string.Equals(Name, "..", StringComparison.Ordinal), "ABOP");
		} else if (!string.IsNullOrEmpty(FullPath)) {
			ShipAssert.TestCode(SubPath != null && Name != null && FullPath.Length >= SubPath.Length && FullPath.Length >= Name.Length, "ABOO");
			ShipAssert.TestCode(FullPath.Length == SubPath.Length || pathUtil.IsSeparator(FullPath[FullPath.Length - SubPath.Length - 1]), "ABON");
			ShipAssert.TestCode(FullPath.Length == Name.Length || pathUtil.IsSeparator(FullPath[FullPath.Length - Name.Length - 1]), "ABOM");
		} else {
			ShipAssert.TestCode(string.IsNullOrEmpty(SubPath) && string.IsNullOrEmpty(Name), "ABOL");
		}
	}

	public bool IsFolder {
		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		get { return isFolder; }
	}

	/// <summary>
	/// True only for a folder whose FullPath is exactly "..".
	/// </summary>
	public bool IsParentDirectory {
		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		get { return isFolder && FullPath.Length == 2 && FullPath[0] == '.' && FullPath[1] == '.'; }
	}

	public bool IsSelected {
		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		get { return isSelected; }
		set {
			// Events are raised only on an actual change, and both the checkmark column name and
			// IsSelected are reported.
			if (isSelected != value) {
				isSelected = value;
				if (PropertyChanged != null) {
					PropertyChanged(this, new PropertyChangedEventArgs(propNameSelected));
					PropertyChanged(this, new PropertyChangedEventArgs(propNameIsSelected));
				}
			}
		}
	}

	internal void ToggleSelection () {
		IsSelected = !isSelected;
	}

	/// <summary>
	/// A check mark when selected and an empty string otherwise.
	/// </summary>
	public string PropSelected {
		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		get { return IsSelected ? "✔" : string.Empty; }
	}

	public string PropName {
		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		get { return Name; }
	}

	public string PropSize {
		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		get { return Size ?? default_Size; }
	}

	public string PropDate {
		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		get { return Date; }
	}

	/// <summary>
	/// A folder compared with a file sorts first. When both are folders or both are files, they are
	/// ordered by Name using this item's comparison rules.
	/// </summary>
	internal int CompareTo (FileData other) {
		if (isFolder) {
			if (!other.isFolder) {
				return -1;
			}
		} else {
			if (other.isFolder) {
				return 1;
			}
		}
		return string.Compare(Name, other.Name, pathUtil.Comparison);
	}

	[MethodImpl(MethodImplOptions.AggressiveInlining)]
	public override string ToString () {
		return FullPath;
	}

	public override int GetHashCode () {
		return hashCode;
	}

	/// <summary>
	/// Requires forward slash as the main separator. It turns secondary separators into the main
	/// one, collapses repeated separators, then trims with SafeFastTrimSep, so "a\b//c" becomes
	/// "a/b/c".
	/// </summary>
	internal static string FixArchivePath (string strPath, PathUtil pathUtil) {
		ShipAssert.TestCode(pathUtil.IsMainSepSlash_Forward, "ABXD");
		if (pathUtil.HasSepSecondary && strPath.IndexOf(pathUtil.SepSecondaryChar) >= 0) {
			strPath = strPath.Replace(pathUtil.SepSecondaryChar, pathUtil.SepMainChar);
		}
		if (pathUtil.HasSepSlash_Forward) {
			// The loop is needed because one Replace pass over "///" leaves "//" behind.
			while (strPath.IndexOf("//", StringComparison.Ordinal) >= 0) {
				strPath = strPath.Replace("//", "/");
			}
		}
		if (pathUtil.HasSepSlash_Back) {
			while (strPath.IndexOf("\\\\", StringComparison.Ordinal) >= 0) {
				strPath = strPath.Replace("\\\\", "\\");
			}
		}
		return pathUtil.SafeFastTrimSep(strPath);
	}
}
}
