using System.Security;
using System.Collections.Generic;
using System.Text;
using System.IO;
using System;
using System.Reflection;
using System.Linq;
using System.Runtime.Serialization.Json;

namespace SecureStringOperations
{
    [Obfuscation(Exclude = true)]
    public partial class StreamOperations
    {
        /// <summary>
        /// Replaces each "[%]" in the pattern with the UTF-8 bytes of the secret at the same index.
        /// Markers beyond the secret count become empty, and extra secrets are ignored. For
        /// example, {"p":"[%]"} with one secret gives {"p":"&lt;secret&gt;"}.
        /// </summary>
        public static MemoryStream CreateStreamWithSecretData(string pattern, params WZSecString[] secretData)
        {
            string[] bufferParts = pattern.Split(new string[] { "[%]" }, StringSplitOptions.None);
            // Starting capacity allows 255 bytes per secret. The stream grows if a secret is
            // longer.
            MemoryStream outputStream = new MemoryStream((bufferParts.Sum(part => part.Length) + (secretData.Length * 255)));

            int injectionSites = bufferParts.Length - 1;
            int injectCount = (injectionSites < secretData.Length) ? injectionSites : secretData.Length;

            for (int i = 0; i < bufferParts.Length; i++)
            {
                byte[] utf8BuffPart = Encoding.UTF8.GetBytes(bufferParts[i].ToCharArray());
                outputStream.Write(utf8BuffPart, 0, utf8BuffPart.Length);

                if (i < injectCount)
                {
                    byte[] bytes = secretData[i].ToUTF8ByteArray();
                    outputStream.Write(bytes, 0, bytes.Length);
                    Array.Clear(bytes, 0, bytes.Length);
                }
            }
            // Rewound so the caller reads from the start.
            outputStream.Seek(0, System.IO.SeekOrigin.Begin);
            return outputStream;
        }

        /// <summary>
        /// Overwrites the current length with zeros and leaves the length unchanged. The stream
        /// must be seekable and writable.
        /// </summary>
        public static void ZeroStream(Stream stream)
        {
            byte[] emptyBytes = new byte[stream.Length];
            Array.Clear(emptyBytes, 0, emptyBytes.Length);
            stream.Seek(0, System.IO.SeekOrigin.Begin);
            stream.Write(emptyBytes, 0, (int)stream.Length);
            stream.Seek(0, System.IO.SeekOrigin.Begin);
        }

        /// <summary>
        /// Copies the rest of the input in 4096-byte chunks. The copy is returned positioned at its
        /// start.
        /// </summary>
        private static MemoryStream ToMemoryStream(Stream stream)
        {
            MemoryStream cache = new MemoryStream();
            byte[] buffer = new byte[4096];
            int read;
            while ((read = stream.Read(buffer, 0, buffer.Length)) > 0)
            {
                cache.Write(buffer, 0, read);
            }

            Array.Clear(buffer, 0, buffer.Length);

            cache.Seek(0, System.IO.SeekOrigin.Begin);
            return cache;
        }

        /// <summary>
        /// Only for fields typed WZSecString. Uses the first named argument of the field's first
        /// attribute as the JSON key. An empty result means the field is skipped.
        /// </summary>
        private static string GetDataMemberName(FieldInfo fieldInfo)
        {
            if (fieldInfo.FieldType != null && fieldInfo.FieldType.Name == "WZSecString"
                && fieldInfo.CustomAttributes != null && fieldInfo.CustomAttributes.FirstOrDefault() != null)
            {
                CustomAttributeData dataMemberInfo = fieldInfo.CustomAttributes.First();
                if (dataMemberInfo.NamedArguments == null || dataMemberInfo.NamedArguments.Count <= 0) return string.Empty;
                CustomAttributeNamedArgument dataMemberArg = dataMemberInfo.NamedArguments.First();
                if (dataMemberArg.TypedValue.Value == null) return string.Empty;
                return dataMemberArg.TypedValue.Value.ToString();
            }
            return string.Empty;
        }

        /// <summary>
        /// Returns every start index, overlaps included.
        /// </summary>
        private static List<int> FindSubarrayPositions(byte[] array, byte[] subarray)
        {
            List<int> foundPositions = new List<int>();

            for (int i = 0; i <= array.Length - subarray.Length; i++)
            {
                bool match = true;
                for (int j = 0; j < subarray.Length; j++)
                {
                    if (array[i + j] != subarray[j])
                    {
                        match = false;
                        break;
                    }
                }

                if (match)
                {
                    foundPositions.Add(i);
                }
            }

            return foundPositions;
        }

        /// <summary>
        /// Returns at most the first two quote positions at or after offset. Fewer than two means
        /// no complete quoted value was found.
        /// </summary>
        private static List<int> FindQuotePositions(byte[] utf8Bytes, int offset)
        {
            List<int> quoteFoundPositions = new List<int>();

            for (int offsetPosition = offset; offsetPosition < utf8Bytes.Length; offsetPosition++)
            {
                if (utf8Bytes[offsetPosition] == '"')
                {
                    quoteFoundPositions.Add(offsetPosition);
                    if (quoteFoundPositions.Count >= 2) //dont need to look past two
                    {
                        return quoteFoundPositions;
                    }
                }
            }
            return quoteFoundPositions;
        }

        //When we say "UNSAFE" we don't mean actually from a memory access point of view.
        //We mean unsafe in the sense that we're returning stuff back to plaintext.
        private static WZSecString FindFieldInBuff(byte[] buffer, string propName)
        {
            char[] propNameArray = propName.ToCharArray();
            byte[] propNameAsUTF8Chars = Encoding.UTF8.GetBytes(propName);
            byte[] quotedPropName = new byte[propNameAsUTF8Chars.Length + 2];
            quotedPropName[quotedPropName.Length - 1] = (byte)'"';
            quotedPropName[0] = (byte)'"';
            Array.Copy(propNameAsUTF8Chars, 0, quotedPropName, 1, propNameAsUTF8Chars.Length);

            List<int> subPositions = FindSubarrayPositions(buffer, quotedPropName);
            if (subPositions.Count == 0)
            {
                return new WZSecString(new SecureString());
            }

            // Skips the key's closing quote and one more byte, the expected colon. For "pw" at 0,
            // the quoted key is 4 bytes and offset is 5.
            int offset = subPositions[0] + quotedPropName.Length + 1;
            List<int> quotePositions = FindQuotePositions(buffer, offset); // If the property is not null, this will find the value quotes
            // A value that is not a string (null, a number) has no quotes of its own: the quotes
            // found then belong to a later key, so only a colon and blanks may come before them.
            if (quotePositions.Count != 2 || Encoding.UTF8.GetString(buffer, offset - 1, quotePositions[0] - offset + 1).Trim() != ":")
            {
                return new WZSecString(new SecureString());
            }

            int searchLength = quotePositions[1] - quotePositions[0] - 1;
            // An empty value "" returns an empty result.
            if (searchLength <= 0)
            {
                return new WZSecString(new SecureString());
            }

            byte[] utf8Bytes = new byte[searchLength];
            Array.Copy(buffer, quotePositions[0] + 1, utf8Bytes, 0, searchLength);
            for (var i = quotePositions[0] + 1; i < quotePositions[1]; i++)
            {
                buffer[i] = (byte)' '; 
            } 

            WZSecString ret = WZSecString.UTF8ByteArrayToWZSecString(utf8Bytes);
            Array.Clear(utf8Bytes, 0, utf8Bytes.Length);
            return ret;
        }

        /// <summary>
        /// Sets the field whose data member name is dataMemberName. The write goes to a boxed copy
        /// that is then copied back through ref, so it also reaches a struct.
        /// </summary>
        private static void AssignToVal<T>(string dataMemberName, WZSecString value, ref T target)
        {
            FieldInfo field = typeof(T).GetFields().First(f => GetDataMemberName(f) == dataMemberName);
            object boxed = target;
            field.SetValue(boxed, value);
            target = (T)boxed;
        }

        /// <summary>
        /// Strips each WZSecString field of TPrivateData out of the JSON, blanking the values in
        /// the byte copy. The rest is then deserialized as TData. Returns both objects.
        /// </summary>
        public static Tuple<TData, TPrivateData> ParseStream<TData, TPrivateData>(Stream stream)
        {
            var privateDataType = typeof(TPrivateData);

            // Construct valueObj with default values
            var valueObj = Activator.CreateInstance(privateDataType);
            // TPrivateData needs a parameterless constructor, or Activator throws.
            ConstructorInfo defaultPrivateDataConstructor = privateDataType.GetConstructor(new Type[] { });

            if (defaultPrivateDataConstructor != null)
            {
                object[] args = new object[] { };
                // Invoke constructor not static type, but the type we need to operate on
                defaultPrivateDataConstructor.Invoke(valueObj, args);
            }

            TPrivateData privateDataValues = (TPrivateData)valueObj;

            // Copy stream into memorystream that is zeroable
            // Read the stream and find all (random) instances of actual secret data we need to remove
            MemoryStream writableStream = ToMemoryStream(stream);
            byte[] strippedBytes = writableStream.ToArray();
            // Zeroes only the stream copy. strippedBytes still holds the content and is blanked
            // field by field below.
            ZeroStream(writableStream);
            // Create memory stream for correct data output
            MemoryStream streamPostStrip = new MemoryStream((int)writableStream.Length);

            FieldInfo[] fields = typeof(TPrivateData).GetFields(); // only get fields since we're only comparing on fields (for properties we want nonpublic)
            foreach (FieldInfo fieldInfo in fields)
            {
                string dataMemberName = GetDataMemberName(fieldInfo);
                // Strip the secret values from the buffer and assign them to the output object to reinject later.

                if (dataMemberName == string.Empty) continue;

                WZSecString fieldValue = FindFieldInBuff(strippedBytes, dataMemberName);
                // Empty or missing values are skipped, so the field keeps its default.
                if (fieldValue.IsEmpty) continue;

                AssignToVal<TPrivateData>(dataMemberName, fieldValue, ref privateDataValues); // Proprty should only be the WZSecStrings we work with here
            }

            streamPostStrip.Write(strippedBytes, 0, strippedBytes.Length);
            streamPostStrip.Seek(0, System.IO.SeekOrigin.Begin);

            // Below will leave edited contents of data not removed by parsing untouched
            DataContractJsonSerializer serializer = new DataContractJsonSerializer(typeof(TData));
            // The serializer sees spaces where the secret values were.
            TData retDataObj = (TData)serializer.ReadObject(streamPostStrip);

            return new Tuple<TData, TPrivateData>(retDataObj, privateDataValues);
        }
    }
}
