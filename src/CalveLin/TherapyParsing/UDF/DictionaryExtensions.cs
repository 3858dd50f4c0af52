/*
 * Copies every entry of one string dictionary into another; a key already in the target makes
 * Dictionary.Add throw, leaving earlier entries added.
 */
using System;
using System.Collections.Generic;

namespace CalveLin.TherapyParsing.UDF
{
    internal static class DictionaryExtensions
    {
        internal static void AddRange(this Dictionary<String, String> dictionary,
            Dictionary<String, String> listtoadd)
        {
            foreach (KeyValuePair<String, String> kvp in listtoadd)
            {
                dictionary.Add(kvp.Key, kvp.Value);
            }
        }
    }
}
