using System;
using System.Collections.Generic;

namespace CloudStorageService
{
    public static class UriExtension
    {
        /// <summary>
        /// Returns null, not an empty dictionary, when there is no query. A remainder that is empty
        /// after the '?' throws, because its single empty part has no '='.
        /// </summary>
        public static Dictionary<string, string> GetQueryData(this Uri uri)
        {
            string query = uri.Query;

            if (query.Length == 0)
            {
                return null;
            }
            
            // Remove the leading ?
            return GetRequestData(query.Substring(1));
        }

        public static Dictionary<string, string> GetFragmentData(this Uri uri)
        {
            string fragment = uri.Fragment;

            if (fragment.Length == 0)
            {
                return null;
            }

            // Remove the leading #
            return GetRequestData(fragment.Substring(1));
        }

        public static Dictionary<string, string> GetRequestData(string requestDataString)
        {
            Dictionary<string, string> queryDictionary = new Dictionary<string, string>();

            // Split on the & and turn into key value pairs.
            string[] vars = requestDataString.Split(new[] { '&' });

            foreach (string v in vars)
            {
                int index = v.IndexOf('=');

                // -1 means no '=' and 0 means an empty key. Either one fails the whole parse, so
                // "a&b=1" or a trailing '&' throws.
                if (index <= 0)
                {
                    // 1) The length of the key should be at least 1
                    // 2) We do not care if there is no value
                    throw new ArgumentException("Invalid request data", "uri");
                }

                string key = v.Substring(0, index);
                string value = Uri.UnescapeDataString(v.Substring(index + 1));
                // Only values are unescaped, not keys. A repeated key keeps its last value.
                queryDictionary[key] = value;
            }

            return queryDictionary;
        }
    }
}
