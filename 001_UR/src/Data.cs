/*
 * Wraps a string-keyed dictionary decoded from server JSON. Keys are matched exactly first, then
 * case-insensitively through an index built on first need. Methods that add, remove or rename
 * single keys keep that index in step, while SetData and AddData drop it so the next lookup
 * rebuilds it. ServerObject and its subclasses read their payloads through these accessors.
 */
using System;
using System.Collections.Generic;

public class Data {
    public Dictionary<string, object> DataDict {
        get { return data; }
    }

    Dictionary<string, object> data = new Dictionary<string, object>();

    // Case-insensitive key lookup, built lazily.
    Dictionary<string, string> looseIndex;

    public Data() {
    }

    /// <summary>
    /// Keeps the given dictionary itself rather than a copy, and substitutes an empty one for null.
    /// </summary>
    public Data(Dictionary<string, object> content) {
        data = content;

        if(data == null)
            data = new Dictionary<string, object>();
    }

    /// <summary>
    /// Any value that is not a string-keyed dictionary, such as a list or a number, yields an empty
    /// Data.
    /// </summary>
    public Data(object content) {
        data = content as Dictionary<string, object>;

        if(data == null)
            data = new Dictionary<string, object>();
    }

    public void SetData(Dictionary<string, object> content) {
        data = content;

        if(data == null)
            data = new Dictionary<string, object>();

        looseIndex = null;
    }

    /// <summary>
    /// Dictionary.Add throws if a key with exactly the same spelling already exists.
    /// </summary>
    public void AddData(Dictionary<string, object> content) {
        foreach(KeyValuePair<string, object> item in content) {
            data.Add(item.Key, item.Value);
        }

        looseIndex = null;
    }

    public void AddSingleData(string key, object value) {
        string actual;

        // Removes any key that matches ignoring case, so adding "Name" over "name" leaves one
        // entry, "Name".
        if(TryResolveKey(key, out actual)) {
            data.Remove(actual);
            if(looseIndex != null) looseIndex.Remove(actual);
        }

        data[key] = value;
        if(looseIndex != null) looseIndex[key] = key;
    }

    public void RemoveData(string key) {
        string actual;

        if(TryResolveKey(key, out actual)) {
            data.Remove(actual);
            if(looseIndex != null) looseIndex.Remove(actual);
        }
    }

    public Dictionary<string, object> GetData() {
        return data;
    }

    public override string ToString() {
        string str = "";

        foreach(KeyValuePair<string, object> item in data) {
            str += "{" + item.Key + "=" + item.Value.ToString() + "} ";
        }

        return str;
    }

    // Resolves a value by key: exact match first, then a case-insensitive fallback.
    bool TryResolveValue(string key, out object value) {
        if(data.TryGetValue(key, out value)) return true;

        string actual;
        if(TryResolveKey(key, out actual)) {
            value = data[actual];
            return true;
        }

        value = null;
        return false;
    }

    // Resolves a key exactly, then through a case-insensitive index built lazily.
    bool TryResolveKey(string key, out string actual) {
        if(data.ContainsKey(key)) {
            actual = key;
            return true;
        }

        if(looseIndex == null) {
            // Built once from the current keys; when two keys differ only in case, the one
            // enumerated last wins.
            looseIndex = new Dictionary<string, string>(data.Count, StringComparer.OrdinalIgnoreCase);
            foreach(string stored in data.Keys) looseIndex[stored] = stored;
        }

        return looseIndex.TryGetValue(key, out actual);
    }

    public object Get(string key) {
        object value;
        // When no key matches, the indexer throws KeyNotFoundException, whereas Get<T> returns the
        // default value.
        return TryResolveValue(key, out value) ? value : data[key];
    }

    public T Get<T>(string key) {
        object value;
        // A stored long 5 read through Get<int> becomes the int 5 through Convert.ChangeType.
        return TryResolveValue(key, out value) ? (T) Convert.ChangeType(value, typeof(T)) : default(T);
    }

    public Data GetData(string key) {
        return new Data(Get(key));
    }

    public bool Exist(string key) {
        string actual;
        return TryResolveKey(key, out actual);
    }

    public bool IsNull() {
        return data == null;
    }

    public void ChangeKey(string oldKey, string newKey) {
        // Does nothing if oldKey is absent or newKey already exists, case-insensitively in both
        // checks.
        if(!Exist(oldKey) || Exist(newKey)) return;

        object val = Get(oldKey);
        RemoveData(oldKey);
        // data.Add bypasses looseIndex, so the index is given newKey separately.
        data.Add(newKey, val);
        if(looseIndex != null) looseIndex[newKey] = newKey;
    }
}
