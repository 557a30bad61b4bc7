/*
 * Pairs a value with a fixed display text for UI use: ToString returns that text, and two wrappers
 * are equal only when the values match under T's default comparer and the texts match ordinally.
 */
using System;
using System.Collections.Generic;

namespace Pelreto.BackupExpert.UI
{
	  internal sealed class UiObjectWrapper<T>
	  {
		    internal readonly T Value;
		    private readonly string toString;
		    internal UiObjectWrapper(T _value, string _toString)
		    {
				    Value = _value;
				    toString = _toString;
		    }
		    public override string ToString()
		    {
				    return toString;
		    }
		    public bool Equals(UiObjectWrapper<T> other)
		    {
				    return (object)this == (object)other || other != null && Helper.EqComp.Equals(Value, other.Value) && StringComparer.Ordinal.Equals(toString, other.toString);
		    }
		    public override bool Equals(object obj)
		    {
				    return (object)this == obj || obj is UiObjectWrapper<T> other && Equals(other);
		    }
		    public override int GetHashCode()
		    {
				    // The hash mixes both parts, so it agrees with Equals, which needs both to
				    // match.
				    return Helper.EqComp.GetHashCode(Value) ^ toString.GetHashCode();
		    }
		    private static class Helper
		    {
			      internal static readonly EqualityComparer<T> EqComp = EqualityComparer<T>.Default;
		    }
	  }
}
