/*
 * Lets Unity serialize a dictionary by mirroring it into parallel key and value lists.
 * OnBeforeSerialize copies every pair into the lists, and OnAfterDeserialize rebuilds the
 * dictionary from them and then empties them. Outside those callbacks, only the dictionary holds
 * the data.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Serializable Dictionary
/// </summary>
[Serializable]
public class SerializedDictionary<Key, Value> : ISerializationCallbackReceiver
{
  [SerializeField]
  List<Key> keys = new List<Key>();

  [SerializeField]
  List<Value> values = new List<Value>();

  readonly Dictionary<Key, Value> dictionary = new Dictionary<Key, Value>();


  /// <summary>
  /// will be zero when deserializing
  /// </summary>
  public int Count { get { return dictionary.Count; } }


  public void Remove(Key key)
  {
    dictionary.Remove(key);
  }


  public bool TryGetValue(Key key, out Value value)
  {
    return dictionary.TryGetValue(key, out value);
  }


  /// <summary>
  /// Returns default(Value) for a missing key, so the result can't tell an absent key from a stored
  /// default.
  /// </summary>
  public Value Get(Key key)
  {
    Value value;
    dictionary.TryGetValue(key, out value);
    return value;
  }


  public void Set(Key key, Value value)
  {
    dictionary[key] = value;
  }


  public void OnBeforeSerialize()
  {
    keys.Clear();
    values.Clear();
    foreach (var pair in dictionary)
    {
      keys.Add(pair.Key);
      values.Add(pair.Value);
    }
  }


  public void OnAfterDeserialize()
  {
    dictionary.Clear();
    for (int i = 0; i < keys.Count; ++i)
    {
      // Pairs keys[i] with values[i]; a duplicate key makes Add throw.
      dictionary.Add(keys[i], values[i]);
    }
    keys.Clear();
    values.Clear();
  }
}


[Serializable]
public class GlyphDictionary : SerializedDictionary<int, TGlyph>
{
}


[Serializable]
public class KerningDictionary : SerializedDictionary<int, float>
{
}
