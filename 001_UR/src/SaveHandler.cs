/*
 * Keeps a string-keyed value store in memory, loaded on first access from a JSON file in the
 * persistent data path and written back only after a change. Every public method runs CheckLoad
 * first. SetValue and RemoveValue only raise the shouldSave flag, and the file is written either
 * by a coroutine that checks the flag once per second or by SaveNow. Each save goes to a temporary
 * file that then replaces, or becomes, the save file. If the file cannot be read, a copy is kept
 * with a ".bad" suffix and the store starts empty.
 */
using UnityEngine;
using System;
using System.IO;
using System.Collections;
using System.Collections.Generic;


public class SaveHandler
{
    static string SAVE_PATH = Path.Combine(Application.persistentDataPath, "save.ur");
    static Dictionary<string, object> values;
    static bool shouldSave = false;
    static bool loaded = false;
    static Coroutine saveCheckCr;


    static void Load()
    {
        try
        {
            // A missing file, unparsable JSON or a top-level value that is not an object all leave
            // values null, through the exception or through the failed "as" cast.
            values = Json.Deserialize(File.ReadAllText(SAVE_PATH)) as Dictionary<string, object>;
        }
        catch
        {
            values = null;
        }

        if (values == null)
        {

            // The unreadable file is copied aside before the next Save overwrites it. A failed
            // copy is ignored so that loading still yields an empty store.
            if (File.Exists(SAVE_PATH))
            {
                try
                {
                    File.Copy(SAVE_PATH, SAVE_PATH + ".bad", true);
                }
                catch
                {

                }
            }

            values = new Dictionary<string, object>();
        }

        EnsureSaveTicker();
    }


    static void EnsureSaveTicker()
    {
        // A non-null handle is taken to mean the ticker is already running, so repeated calls do
        // not start a second loop.
        if (saveCheckCr != null)
        {
            return;
        }

        Coroutines.SecureStart(SaveCheck(), ref saveCheckCr);
    }


    public static bool HasValue(string key)
    {
        CheckLoad();

        return values.ContainsKey(key);
    }


    public static T GetValue<T>(string key, object defaultValue = null)
    {
        CheckLoad();

        if (HasValue(key))
        {
            try
            {
                // Values come back in whatever type the JSON parser produced, so ChangeType
                // converts them; for example, a stored number 3 read as string gives "3". If the
                // conversion throws, the default is used instead.
                return (T)Convert.ChangeType(values[key], typeof(T));
            }
            catch
            {

            }
        }

        // With no default given, the result is default(T): null, 0 or false.
        if (defaultValue != null)
        {
            return (T)Convert.ChangeType(defaultValue, typeof(T));
        }

        return default(T);
    }


    public static void SetValue(string key, object value)
    {
        CheckLoad();
        EnsureSaveTicker();

        values[key] = value;
        // Nothing is written here. The file is updated on the next ticker check or by SaveNow.
        shouldSave = true;
    }


    public static void RemoveValue(string key)
    {
        CheckLoad();

        if (HasValue(key))
        {
            values.Remove(key);
            shouldSave = true;
        }
    }


    public static void SaveNow()
    {
        CheckLoad();

        // Writes at once, but only when a change is pending.
        if (shouldSave)
        {
            Save();

            shouldSave = false;
        }
    }


    static void Save()
    {
        try
        {
            string json = Json.Serialize(values);
            string tmp = SAVE_PATH + ".tmp";

            // The JSON is written to the .tmp file first, so the save file is only swapped once
            // the new content is complete. Any exception is swallowed.
            File.WriteAllText(tmp, json);

            if (File.Exists(SAVE_PATH))
            {
                File.Replace(tmp, SAVE_PATH, null);
            }
            else
            {
                File.Move(tmp, SAVE_PATH);
            }
        }
        catch (Exception)
        {

        }
    }


    static IEnumerator SaveCheck()
    {
        while (true)
        {
            // At most one write per second, however many SetValue calls came in between.
            yield return new WaitForSeconds(1);

            if (shouldSave)
            {
                Save();

                shouldSave = false;
            }
        }
    }


    static void CheckLoad()
    {
        // The flag is set after Load, which never throws because its file operations are wrapped.
        if (!loaded)
        {
            Load();

            loaded = true;
        }
    }
}
