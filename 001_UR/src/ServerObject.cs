using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Reflection;
using UnityEngine;

/// <summary>
/// Represents a generic object received from the server with his attributes.
/// </summary>
public abstract class ServerObject {
    private const BindingFlags FIELD_FLAGS = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.FlattenHierarchy;

    // field metadata cached per type (reflection is expensive and runs for every object/message)
    private static readonly ConcurrentDictionary<Type, Dictionary<string, FieldInfo>> fieldCache = new ConcurrentDictionary<Type, Dictionary<string, FieldInfo>>();
    private static readonly ConcurrentDictionary<Type, Dictionary<string, FieldInfo>> looseFieldCache = new ConcurrentDictionary<Type, Dictionary<string, FieldInfo>>();

    protected Data rawData;
    public Data RawData { get { return rawData; } }

    public virtual void SetData(Data data) {
        // A null payload leaves every field untouched.
        if(data != null) {
            AddToRawData(data);

            foreach(KeyValuePair<string, object> item in data.GetData()) {
                // A server field for this object may be declared by a base class; when a name
                // appears more than once in the hierarchy, the most derived field wins.
                //
                // Keys can legitimately differ from the C# field name in case (e.g. server sends
                // ELO while the field is elo), so when the raw key does not match we retry with
                // a case-insensitive comparison.
                FieldInfo fieldInfo = FindField(item.Key);
                object fieldValue = item.Value;

                // A JSON null never clears a field, so the previous value is kept when the same
                // object is reloaded.
                if(fieldInfo != null && fieldValue != null) {
                    Type fieldType = fieldInfo.FieldType;
                    Type valueType = fieldValue.GetType();

                    // MiniJSON yields long, double, string, bool, List and Dictionary, so int
                    // fields reach the conversion branch. A long 5 becomes an int 5 through
                    // ChangeType.
                    if(fieldType == valueType) {
                        // same type: assign straight
                        fieldInfo.SetValue(this, fieldValue);
                    }
                    else if(fieldValue is IConvertible) {
                        // the server may send a number as a string (or vice versa);
                        // safe coercions (string/number/bool) instead of silently dropping the value
                        try {
                            fieldInfo.SetValue(this, Convert.ChangeType(fieldValue, fieldType));
                        }
                        catch(Exception) {
                            // bad type (e.g. a dictionary where a scalar is expected) -> ignored
                        }
                    }
                }

                // Called for every key, even those with no matching field, so subclasses can parse
                // nested objects such as "bonus".
                SetSpecificData(item.Key, fieldValue);
            }
        }
    }

    // per-type caches of the visible fields (own + inherited), keyed by the exact name and,
    // as a fallback, case-insensitively so server keys like ELO or TIME still resolve
    private static Dictionary<string, FieldInfo> GetFields(Type t) {
        return fieldCache.GetOrAdd(t, type => {
            Dictionary<string, FieldInfo> cache = new Dictionary<string, FieldInfo>();

            // private fields of base classes are only returned when each level is queried itself
            for(Type level = type; level != null; level = level.BaseType) {
            foreach(FieldInfo fi in level.GetFields(FIELD_FLAGS | BindingFlags.DeclaredOnly)) {
                FieldInfo current;
                // Walking the hierarchy can meet a name declared at several levels;
                // the subclass declaration replaces the base one.
                if(!cache.TryGetValue(fi.Name, out current) || fi.DeclaringType.IsSubclassOf(current.DeclaringType)) cache[fi.Name] = fi;
            }
            }

            return cache;
        });
    }

    private static Dictionary<string, FieldInfo> GetLooseFields(Type t) {
        return looseFieldCache.GetOrAdd(t, type => {
            Dictionary<string, FieldInfo> cache = new Dictionary<string, FieldInfo>(StringComparer.OrdinalIgnoreCase);

            foreach(KeyValuePair<string, FieldInfo> kv in GetFields(type)) {
                // If two fields differ only in case, the first one met wins for loose matching;
                // exact matches are tried first in FindField.
                if(!cache.ContainsKey(kv.Key)) cache[kv.Key] = kv.Value;
            }

            return cache;
        });
    }

    private FieldInfo FindField(string key) {
        FieldInfo fieldInfo;
        if(GetFields(this.GetType()).TryGetValue(key, out fieldInfo)) return fieldInfo;

        FieldInfo looseInfo;
        return GetLooseFields(this.GetType()).TryGetValue(key, out looseInfo) ? looseInfo : null;
    }

    protected virtual void SetSpecificData(string key, object value) {

    }

    // subclasses that rebuild themselves (e.g. Clan) keep the full payload so it can be
    // redistributed to the app. Everything else discards the payload once the fields are set.
    protected virtual bool KeepRawData {
        get { return false; }
    }

    /// <summary>
    /// Copies every instance field, inherited ones included, from another object sharing a
    /// base type with this one. "rawData" is skipped.
    /// </summary>
    protected void CopyFieldsFrom(ServerObject source) {
        if(source == null) return;

        // walk up from the source until we reach a type this instance inherits
        Type srcType = source.GetType();
        // Climbs to the nearest common ancestor, so only fields both objects share get copied. A
        // source of unrelated type ends at null and copies nothing.
        while(srcType != null && !srcType.IsAssignableFrom(this.GetType())) {
            srcType = srcType.BaseType;
        }

        for(Type current = srcType; current != null && current != typeof(object); current = current.BaseType) {
            foreach(FieldInfo fieldInfo in current.GetFields(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.DeclaredOnly)) {
                // Keeps this instance's accumulated payload rather than sharing the source's Data.
                if(fieldInfo.Name == "rawData") continue;

                fieldInfo.SetValue(this, fieldInfo.GetValue(source));
            }
        }
    }

    protected virtual void AddToRawData(Data data) {
        if(!KeepRawData) return;

        // Raw data accumulates across calls; keys repeated in later payloads replace the earlier
        // ones.
        if(this.rawData == null) this.rawData = new Data(null);

        foreach(KeyValuePair<string, object> item in data.GetData()) {
            this.rawData.AddSingleData(item.Key, item.Value);
        }
    }
}
