// Stand-in for the game's sorted dictionary of ZDO values: a dictionary that keeps its keys in order and can be
// cloned.
using System;
using System.Collections.Generic;

public class BinarySearchDictionary<TKey, TValue> : SortedList<TKey, TValue>, ICloneable where TKey : IComparable<TKey>
{
    public BinarySearchDictionary() { }
    public BinarySearchDictionary(IDictionary<TKey, TValue> values) : base(values) { }

    public object Clone() => new BinarySearchDictionary<TKey, TValue>(this);
}
