/*
 * Holds a source file path for error reporting; the default value, also returned by None, has a
 * null File that IsNone detects.
 */
using System;
using Pelreto.Shared.ErrorHandling;


namespace Pelreto.Shared.Context
{
  internal struct FilePos
  {
    internal readonly string File;

    internal static FilePos None
    {
      get { return new FilePos(); }
    }

    internal FilePos(string _file)
    {
      if (string.IsNullOrEmpty(_file))
        throw new CodeException("AANB");

      this.File = _file;
    }

    public override string ToString()
    {
      return File;
    }

    internal bool Equals(FilePos pos)
    {
      // Compares ordinally and case-insensitively, so "A.txt" equals "a.TXT".
      return string.Equals(this.File, pos.File, StringComparison.OrdinalIgnoreCase);
    }

    public bool IsNone
    {
      get { return File == null; }
    }
  }
}
