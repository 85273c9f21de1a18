/*
 * Reads the server's JSON (current entry, manifests, relay messages) through JavaScriptSerializer.
 * Anything missing or of another type is bad data from the server: UpdateException 4.
 */
using System;
using System.Collections.Generic;
using System.Web.Script.Serialization;

namespace Deckwreck
{
    internal static class Json
    {
        // A JSON object, or UpdateException 4 naming what was read.
        public static Dictionary<string, object> Object(string text, string what)
        {
            var d = TryObject(text);
            if (d == null) throw new UpdateException(ExitCode.BadData, what + " is not a JSON object");
            return d;
        }

        // A JSON object, or null for anything else.
        public static Dictionary<string, object> TryObject(string text)
        {
            try { return new JavaScriptSerializer { MaxJsonLength = int.MaxValue }.DeserializeObject(text) as Dictionary<string, object>; }
            catch (Exception) { return null; }
        }

        public static string Str(Dictionary<string, object> d, string key)
        {
            object v;
            var s = d.TryGetValue(key, out v) ? v as string : null;
            if (s == null) throw new UpdateException(ExitCode.BadData, "\"" + key + "\" is missing or not a string");
            return s;
        }

        // The string at key, or null when it is missing or not a string.
        public static string OptStr(Dictionary<string, object> d, string key)
        {
            object v;
            return d.TryGetValue(key, out v) ? v as string : null;
        }

        public static long Long(Dictionary<string, object> d, string key)
        {
            object v;
            d.TryGetValue(key, out v);
            // The serializer gives an int, or a long for larger whole numbers.
            if (v is int) return (int)v;
            if (v is long) return (long)v;
            throw new UpdateException(ExitCode.BadData, "\"" + key + "\" is missing or not a whole number");
        }
    }
}
