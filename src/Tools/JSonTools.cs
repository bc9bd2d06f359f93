/*
 * Reads text embedded in this assembly and deserializes it, and saves or loads JSON files on disk,
 * all with Newtonsoft.Json. Embedded loads go through ReadResource, which finds a resource by a
 * short name. The disk methods catch every exception and report only true or false, while
 * LoadFromResource lets malformed JSON throw.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using Newtonsoft.Json;

namespace CalvoMex.Tools
{
    /// <summary>
    /// Reads embedded JSON/CSV resources and saves or loads JSON files on disk.
    /// </summary>
    public class JSonTools
    {
        /// <summary>
        /// Deserializes an embedded resource; string-keyed dictionaries ignore case. On failure the result is empty.
        /// </summary>
        public bool LoadFromResource<T>(string resourceName, out T result)
        {
            string text = ReadResource(resourceName);
            result = default;
            if (text != null)
            {
                result = JsonConvert.DeserializeObject<T>(text);
            }
            // A missing resource or the JSON text null lands here: the result becomes a new empty
            // instance, such as an empty dictionary, when T has a public parameterless
            // constructor, and false is returned.
            if (result == null)
            {
                result = typeof(T).GetConstructor(Type.EmptyTypes) != null ? Activator.CreateInstance<T>() : default;
                return false;
            }
            Type type = typeof(T);
            if (type.IsGenericType && type.GetGenericTypeDefinition() == typeof(Dictionary<,>) && type.GetGenericArguments()[0] == typeof(string))
            {
                // Copies the result into a new dictionary with a case-insensitive comparer, so
                // "en-gb" finds "en-GB". Only the outer dictionary changes, and keys that differ
                // only by case make this copy throw.
                result = (T)Activator.CreateInstance(type, result, StringComparer.InvariantCultureIgnoreCase);
            }
            return true;
        }

        /// <summary>
        /// Text of the embedded CSV size table of an item group.
        /// </summary>
        public bool LoadCSVFromResource(string name, out string fileString)
        {
            fileString = ReadResource(name + ".csv");
            return fileString != null;
        }

        public bool SaveToDisk<T>(string path, string name, T data)
        {
            try
            {
                File.WriteAllText(Path.Combine(path, name), JsonConvert.SerializeObject(data, Formatting.Indented));
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        public bool LoadFromDisk<T>(string path, string fileName, out T result)
        {
            result = default;
            try
            {
                result = JsonConvert.DeserializeObject<T>(File.ReadAllText(Path.Combine(path, fileName)));
                // The JSON text null gives false as well, just as a missing file or bad JSON does.
                return result != null;
            }
            catch (Exception)
            {
                return false;
            }
        }

        static string ReadResource(string name)
        {
            Assembly assembly = typeof(JSonTools).Assembly;
            // Matches the exact name, or any name that ends in "." plus it, ignoring case, so
            // "guistrings.json" finds a resource with a namespace prefix; the first match in
            // manifest order wins.
            string resource = assembly.GetManifestResourceNames().FirstOrDefault(n => n.Equals(name, StringComparison.OrdinalIgnoreCase) || n.EndsWith("." + name, StringComparison.OrdinalIgnoreCase));
            if (resource == null) return null;
            using (var reader = new StreamReader(assembly.GetManifestResourceStream(resource)))
            {
                return reader.ReadToEnd();
            }
        }
    }
}
