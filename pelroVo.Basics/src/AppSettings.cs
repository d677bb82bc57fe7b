/*
 * Saves chosen public fields or properties of an object as a JSON name-to-value map in per-user,
 * per-assembly isolated storage, and later writes them back onto an object. Save reads the named
 * members by reflection. Load matches stored names back to members but assigns only string and int
 * ones.
 */
using System;
using System.IO.IsolatedStorage;
using System.Text.Json;
using System.Collections.Generic;
using System.Diagnostics;
using System.Reflection;
using System.IO;

namespace pelroVo.Basics
{
    public static class AppSettings
    {
        public static void Save(Object src, string targ, string fileName)
        {
            Dictionary<string, Object> tSrcD = new Dictionary<string, Object>();
            Type tType = src.GetType();
            // targ is a comma-separated list of member names, each trimmed, so "Width, Name" gives
            // Width and Name; a name listed twice makes Dictionary.Add throw before anything is
            // written.
            String[] tFields = targ.Split(',');
            foreach (var f in tFields)
            {
                if (tType.GetField(f.Trim()) != null) tSrcD.Add(f.Trim(), tType.GetField(f.Trim()).GetValue(src));
                else tSrcD.Add(f.Trim(), tType.GetProperty(f.Trim()).GetValue(src));
            }
            try
            {
                IsolatedStorageFile isoStore = IsolatedStorageFile.GetUserStoreForAssembly();
                // FileMode.Create replaces any earlier file, so the file holds only the last
                // call's list; write errors are swallowed by the catch below.
                using (var isoStream = new IsolatedStorageFileStream(fileName, FileMode.Create, isoStore))
                using (var writer = new System.IO.StreamWriter(isoStream))
                {
                    writer.Write(JsonSerializer.Serialize(tSrcD));
                }
            }
            catch (Exception e) { }
        }
        public static void Load(Object tar, String fileName)
        {
            Dictionary<string, Object> tSrcD = new Dictionary<string, Object>();
            Type tType = tar.GetType();
            try
            {
                IsolatedStorageFile isoStore = IsolatedStorageFile.GetUserStoreForAssembly();
                using (var isoStream = new IsolatedStorageFileStream(fileName, FileMode.Open, isoStore))
                using (var reader = new System.IO.StreamReader(isoStream))
                {
                    // Values come back as JsonElement objects, whose ToString gives a string's
                    // text or a number's raw digits, which the conversions below rely on.
                    tSrcD = JsonSerializer.Deserialize<Dictionary<string, Object>>(reader.ReadToEnd());
                }
            }
            catch (Exception e)
            {
                return; // no file
            }
            foreach (var pair in tSrcD)
            {
                // A stored 42 for an int member becomes int.Parse("42"), and members of other
                // types keep their value. A key matching no member throws here, is printed to
                // debug output and skipped.
                try
                {
                    if (tType.GetField(pair.Key) != null)
                    {
                        if (tType.GetField(pair.Key).FieldType.ToString().Equals("System.String")) tType.GetField(pair.Key).SetValue(tar, pair.Value.ToString());
                        else if (tType.GetField(pair.Key).FieldType.ToString().Equals("System.Int32")) tType.GetField(pair.Key).SetValue(tar, int.Parse(pair.Value.ToString()));
                    }
                    else
                    {
                        if (tType.GetProperty(pair.Key).PropertyType.ToString().Equals("System.String")) tType.GetProperty(pair.Key).SetValue(tar, pair.Value.ToString());
                        else if (tType.GetProperty(pair.Key).PropertyType.ToString().Equals("System.Int32")) tType.GetProperty(pair.Key).SetValue(tar, int.Parse(pair.Value.ToString()));
                    }
                }
                catch (Exception e) { Debug.Print(e.Message); }
            }
        }
    }
}
