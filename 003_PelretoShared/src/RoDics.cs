/*
 * Wraps a Dictionary in a struct whose contents are fixed once built: lookups read the wrapped
 * dictionary directly, while SetValue, RemoveValue and RemoveValues copy it with the same key
 * comparer and return a new wrapper, or this one when nothing would change. The public
 * constructors fill the dictionary from any sequence of pairs. A default-valued struct holds no
 * dictionary, and only IsNull and SafeCount cope with that state.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Runtime.CompilerServices;

using Pelreto.Shared.ErrorHandling;

namespace Pelreto.Shared {
  // Immutable single Dictionary with some helper methods
  internal static class RoDics<TKey, TValue> {
    /// <summary>
    /// Built with an explicit default comparer and no pairs, so it takes the constructor's null
    /// branch and holds a real, empty dictionary, unlike default(RoDic).
    /// </summary>
    internal static readonly RoDic<TKey, TValue> Empty = new RoDic<TKey, TValue>(EqualityComparer<TKey>.Default, null);
  }
  // Note: all changes produce new copies!
  // Naming semantics: value, ItemPair - comfortable for Dictionary inputs; item - more strict rules.
  internal struct RoDic<TKey, TValue> : IEnumerable<KeyValuePair<TKey, TValue>> {
    /// <summary>
    /// Filled only during construction; because changes always go into a fresh copy, SetValue and
    /// the remove methods may hand back this same instance when nothing changes.
    /// </summary>
    private readonly Dictionary<TKey, TValue> dictionary;

    /// <summary>
    /// Takes the given dictionary as is, without copying; the mutating methods call it only with a
    /// copy they just built.
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    private RoDic(Dictionary<TKey, TValue> _dic) {
      dictionary = _dic;
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    internal RoDic(IEnumerable<KeyValuePair<TKey, TValue>> _itemPairs) : this(null, _itemPairs) {
    }

    /// <summary>
    /// A null comparer becomes the source's own comparer when the source is a Dictionary, otherwise
    /// the default one, so copying a case-insensitive Dictionary stays case-insensitive. A
    /// duplicate key makes Dictionary.Add throw ArgumentException.
    /// </summary>
    internal RoDic(IEqualityComparer<TKey> _comparer, IEnumerable<KeyValuePair<TKey, TValue>> _itemPairs) {
      if (_comparer == null) {
        var srcDic = _itemPairs as Dictionary<TKey, TValue>;
        if (srcDic != null) _comparer = srcDic.Comparer;
        if (_comparer == null) _comparer = EqualityComparer<TKey>.Default;
      }

      // Lists are indexed so their count is read once; other sequences are enumerated twice, first
      // to size the dictionary and then to fill it, so they must yield the same pairs both times.
      var list = _itemPairs as IList<KeyValuePair<TKey, TValue>>;
      if (list != null) {
        int len;
        checked {
          len = list.Count;
        }
        dictionary = new Dictionary<TKey, TValue>(Math.Max(len, 1), _comparer);
        for (var i = 0; i < len; i++) {
          var pair = list[i];
          dictionary.Add(pair.Key, pair.Value);
        }
      } else if (_itemPairs != null) {
        var len = 0;
        foreach (var pair in _itemPairs)
          checked { len++; }
        dictionary = new Dictionary<TKey, TValue>(Math.Max(len, 1), _comparer);
        foreach (var pair in _itemPairs)
          dictionary.Add(pair.Key, pair.Value);
      } else {
        dictionary = new Dictionary<TKey, TValue>(1, _comparer); // Empty, but not null
      }
    }

    // Some properties
    internal bool IsNull {
      // True only for a default-valued struct; then Count, the indexer and the other members that
      // touch the dictionary throw NullReferenceException.
      [MethodImpl(MethodImplOptions.AggressiveInlining)]
      get {
        return dictionary == null;
      }
    }

    internal int Count {
      [MethodImpl(MethodImplOptions.AggressiveInlining)]
      get {
        return dictionary.Count;
      }
    }

    internal IEqualityComparer<TKey> Comparer {
      [MethodImpl(MethodImplOptions.AggressiveInlining)]
      get {
        return dictionary.Comparer;
      }
    }

    internal int SafeCount {
      [MethodImpl(MethodImplOptions.AggressiveInlining)]
      get {
        return dictionary == null ? 0 : dictionary.Count;
      }
    }

    internal TValue this[TKey key] {
      [MethodImpl(MethodImplOptions.AggressiveInlining)]
      get {
        return dictionary[key];
      }
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    internal bool TryGetValue(TKey key, out TValue value) {
      return dictionary.TryGetValue(key, out value);
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    internal bool ContainsKey(TKey key) {
      return dictionary.ContainsKey(key);
    }

    // SetValue/AddOrUpdateItemPair
    // if key exists - then it replaces value, otherwise - new value pair is added
    internal RoDic<TKey, TValue> SetValue(TKey key, TValue value) {
      { TValue oldValue;
        // Values are compared with TValue's default equality, not the key comparer; setting key
        // "a" to 5 when it already maps to 5 returns this instance, while 6 or a new key copies
        // the dictionary.
        if (dictionary.TryGetValue(key, out oldValue) && EqualityComparer<TValue>.Default.Equals(oldValue, value)) return this;
      }
      // The indexer setter adds or overwrites, so an existing key does not throw here.
      return new RoDic<TKey, TValue>(new Dictionary<TKey, TValue>(dictionary, dictionary.Comparer) { [key] = value });
    }

    // RemoveItemPair
    // if key exists - then item pair is removed, otherwise - nothing happens (and the method returns the same instance)
    internal RoDic<TKey, TValue> RemoveValue(TKey key) {
      if (!dictionary.ContainsKey(key)) return this;
      var newDic = new Dictionary<TKey, TValue>(dictionary, dictionary.Comparer);
      newDic.Remove(key);
      return new RoDic<TKey, TValue>(newDic);
    }

    // RemoveItemPair
    // if any of keys exists - then its item pair is removed, otherwise - nothing happens (and the method returns the same instance)
    internal RoDic<TKey, TValue> RemoveValues(IEnumerable<TKey> keys) {
      // The first pass only checks whether any key is present, so removing nothing allocates
      // nothing; keys is then enumerated again, and absent keys are ignored by Remove.
      var anyRemoved = false;
      foreach (var key in keys) {
        if (dictionary.ContainsKey(key)) {
          anyRemoved = true;
          break;
        }
      }
      if (!anyRemoved) return this;
      var newDic = new Dictionary<TKey, TValue>(dictionary, dictionary.Comparer);
      foreach (var key in keys) newDic.Remove(key);
      return new RoDic<TKey, TValue>(newDic);
    }

    IEnumerator<KeyValuePair<TKey, TValue>> IEnumerable<KeyValuePair<TKey, TValue>>.GetEnumerator() {
      return dictionary.GetEnumerator();
    }

    IEnumerator IEnumerable.GetEnumerator() {
      return dictionary.GetEnumerator();
    }

    /// <summary>
    /// Returns a fresh array that callers may change without affecting this instance.
    /// </summary>
    internal TValue[] GetValues() {
      var arr = new TValue[dictionary.Count];
      dictionary.Values.CopyTo(arr, 0);
      return arr;
    }

    internal TKey[] GetKeys() {
      var arr = new TKey[dictionary.Count];
      dictionary.Keys.CopyTo(arr, 0);
      return arr;
    }
  }
}
