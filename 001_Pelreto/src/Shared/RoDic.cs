/*
 * Wraps a Dictionary as a read-only value. Its change methods return a new RoDic over a copied
 * dictionary and leave the original untouched, or return the same instance when the change would
 * have no effect. Construction copies the given pairs into a presized dictionary and takes the
 * comparer from the argument, else from a source Dictionary, else the default. A default(RoDic)
 * has no dictionary: IsNull and SafeCount handle that case, while the other members dereference
 * it.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Runtime.CompilerServices;

namespace Pelreto.Shared {
  internal static class RoDics<TKey, TValue> {
    /// <summary>
    /// Built from a null source, so it holds an empty dictionary with the default comparer, and its
    /// IsNull is false.
    /// </summary>
    internal static readonly RoDic<TKey, TValue> Empty = new RoDic<TKey, TValue>(EqualityComparer<TKey>.Default, null);
  }
  internal struct RoDic<TKey, TValue>: IEnumerable<KeyValuePair<TKey, TValue>> {
    private readonly Dictionary<TKey, TValue> dictionary;

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    private RoDic(Dictionary<TKey, TValue> _dic) {
      this.dictionary=_dic;
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    internal RoDic(IEnumerable<KeyValuePair<TKey, TValue>> _itemPairs): this(null, _itemPairs) {}

    internal RoDic(IEqualityComparer<TKey> _comparer, IEnumerable<KeyValuePair<TKey, TValue>> _itemPairs) {
      if(_comparer==null) {
        // Only a Dictionary source lends its comparer; any other enumerable falls back to the
        // default comparer.
        Dictionary<TKey, TValue> _srcDic = _itemPairs as Dictionary<TKey, TValue>;
        if(_srcDic!=null) {
          _comparer=_srcDic.Comparer;
        }
        if(_comparer==null) {
          _comparer=EqualityComparer<TKey>.Default;
        }
      }
      // An IList is read by index once. Any other sequence is enumerated twice, first to count for
      // presizing and then to copy, so it must yield the same pairs both times. A duplicate key
      // makes Add throw ArgumentException. Capacity is at least 1, so an empty list gives capacity
      // 1.
      IList<KeyValuePair<TKey, TValue>> _list = _itemPairs as IList<KeyValuePair<TKey, TValue>>;
      if(_list!=null) {
        int _count = _list.Count;
        this.dictionary=new Dictionary<TKey, TValue>(Math.Max(_count, 1), _comparer);
        for(int i = 0;i<_count;i=checked(i+1)) {
          KeyValuePair<TKey, TValue> _itemPair = _list[i];
          this.dictionary.Add(_itemPair.Key, _itemPair.Value);
        }
        return;
      }
      if(_itemPairs!=null) {
        int _count = 0;
        foreach(KeyValuePair<TKey, TValue> _pair in _itemPairs) {
          checked {
            ++_count;
          }
        }
        this.dictionary=new Dictionary<TKey, TValue>(Math.Max(_count, 1), _comparer);
        foreach(KeyValuePair<TKey, TValue> _itemPair in _itemPairs) {
          this.dictionary.Add(_itemPair.Key, _itemPair.Value);
        }
      } else {
        // A null source yields an empty dictionary rather than the null state.
        this.dictionary=new Dictionary<TKey, TValue>(1, _comparer);
      }
    }

    internal bool IsNull {
      [MethodImpl(MethodImplOptions.AggressiveInlining)]
      get { return this.dictionary==null; }
    }

    internal int Count {
      [MethodImpl(MethodImplOptions.AggressiveInlining)]
      get { return this.dictionary.Count; }
    }

    internal IEqualityComparer<TKey> Comparer {
      [MethodImpl(MethodImplOptions.AggressiveInlining)]
      get { return this.dictionary.Comparer; }
    }

    internal int SafeCount {
      [MethodImpl(MethodImplOptions.AggressiveInlining)]
      get { return this.dictionary==null? 0: this.dictionary.Count; }
    }

    internal TValue this[TKey key] {
      [MethodImpl(MethodImplOptions.AggressiveInlining)]
      get { return this.dictionary[key]; }
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    internal bool TryGetValue(TKey key, out TValue value) {
      return this.dictionary.TryGetValue(key, out value);
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    internal bool ContainsKey(TKey key) {
      return this.dictionary.ContainsKey(key);
    }

    internal RoDic<TKey, TValue> SetValue(TKey key, TValue value) {
      TValue _value;
      // object.Equals compares the values, so setting a key to an equal value returns this without
      // copying; a new key or a different value copies all entries and then assigns.
      if(this.dictionary.TryGetValue(key, out _value) && object.Equals(_value, value)) {
        return this;
      }
      return new RoDic<TKey, TValue>(new Dictionary<TKey, TValue>(this.dictionary, this.dictionary.Comparer) { [key]=value });
    }

    internal RoDic<TKey, TValue> RemoveValue(TKey key) {
      if(!this.dictionary.ContainsKey(key)) {
        return this;
      }
      Dictionary<TKey, TValue> _dic = new Dictionary<TKey, TValue>(this.dictionary, this.dictionary.Comparer);
      _dic.Remove(key);
      return new RoDic<TKey, TValue>(_dic);
    }

    /// <summary>
    /// The first pass stops at the first key that is present, and when none is present nothing is
    /// copied. keys is enumerated again for removal, and Remove ignores any key the copy lacks.
    /// </summary>
    internal RoDic<TKey, TValue> RemoveValues(IEnumerable<TKey> keys) {
      bool _anyFound = false;
      foreach(TKey key in keys) {
        if(this.dictionary.ContainsKey(key)) {
          _anyFound=true;
          break;
        }
      }
      if(!_anyFound) {
        return this;
      }
      Dictionary<TKey, TValue> _dic = new Dictionary<TKey, TValue>(this.dictionary, this.dictionary.Comparer);
      foreach(TKey key in keys) {
        _dic.Remove(key);
      }
      return new RoDic<TKey, TValue>(_dic);
    }

    IEnumerator<KeyValuePair<TKey, TValue>> IEnumerable<KeyValuePair<TKey, TValue>>.GetEnumerator() {
      return this.dictionary.GetEnumerator();
    }

    IEnumerator IEnumerable.GetEnumerator() {
      return ((IEnumerable)this.dictionary).GetEnumerator();
    }

    /// <summary>
    /// Returns fresh arrays, so callers may change them without touching the dictionary.
    /// </summary>
    internal TValue[] GetValues() {
      TValue[] _values = new TValue[this.dictionary.Count];
      this.dictionary.Values.CopyTo(_values, 0);
      return _values;
    }

    internal TKey[] GetKeys() {
      TKey[] _keys = new TKey[this.dictionary.Count];
      this.dictionary.Keys.CopyTo(_keys, 0);
      return _keys;
    }
  }
}
