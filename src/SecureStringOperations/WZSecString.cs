/*
 * Wraps a SecureString and converts it to and from split tokens, Base64, UTF-8 bytes and replaced
 * text, keeping plaintext only in short-lived buffers. Unmanaged copies are made with Marshal's
 * SecureString helpers and released with the matching ZeroFree call in a finally block, while
 * managed temporaries are wiped with Array.Clear before returning. Several static factories and
 * ConvertUnicodeToUtf8 clear the array handed to them, so a caller's buffer reads as zeros
 * afterwards. StreamOperations relies on ToUTF8ByteArray to write secret values into a stream and
 * on UTF8ByteArrayToWZSecString to lift values out of a JSON buffer.
 */
using System.Runtime.InteropServices;
using System.Security;
using System.Collections.Generic;
using System.Text;
using System;
using System.Linq;
using System.Reflection;

namespace SecureStringOperations
{
    [Obfuscation(Exclude = true)]
    public class WZSecString
    {
        /// <summary>
        /// The wrapped instance; the constructor stores the reference it is given and
        /// ToSecureString hands that same reference back, so Clear here also empties it for any
        /// other holder.
        /// </summary>
        private SecureString _secString;
        public WZSecString(SecureString secString)
        {
            this._secString = secString;
        }

        public SecureString ToSecureString()
        {
            return this._secString;
        }

        /// <summary>
        /// Empties the shared SecureString; on a read-only one, as returned by ToBase64 and
        /// FromBase64, SecureString throws InvalidOperationException instead.
        /// </summary>
        public void Clear()
        {
            this._secString.Clear();
        }

        /// <summary>
        /// True for a zero-length string; StreamOperations.ParseStream uses this to skip fields
        /// that FindFieldInBuff did not find, since it returns an empty instance then.
        /// </summary>
        public bool IsEmpty 
        {
            get
            {
                return _secString.Length <= 0;
            }
        }

        /// <summary>
        /// Splits on the first character of delimiter only and keeps empty tokens: "a,,b" gives
        /// "a", "", "b", ",a" gives "", "a", and an empty string gives no tokens at all.
        /// </summary>
        public WZSecString[] SplitToTokens(WZSecString delimiter)
        {
            List<WZSecString> tokens = new List<WZSecString>();

            var currentToken = new List<char>();

            IntPtr delimiterPtr = IntPtr.Zero;
            IntPtr lookupStringPtr = IntPtr.Zero;

            // Both strings are read as BSTRs, two bytes per char, so char i sits at byte offset i
            // * 2.
            var subStringLookup = this._secString;

            try
            {
                lookupStringPtr = Marshal.SecureStringToBSTR(subStringLookup);
                delimiterPtr = Marshal.SecureStringToBSTR(delimiter._secString);

                for (int i = 0; i < subStringLookup.Length; i++)
                {
                    var currentLookupChar = (char)Marshal.ReadInt16(lookupStringPtr, i * 2);
                    // Only offset 0 of the delimiter is read, so a longer delimiter acts as its
                    // first char alone.
                    var delimiterChar = (char)Marshal.ReadInt16(delimiterPtr, 0);
                    if (currentLookupChar != delimiterChar)
                    {
                        currentToken.Add(currentLookupChar);
                    }
                    else
                    {
                        //delimiter found, close the current token and start over.
                        SecureString secCharArray = new SecureString();
                        foreach (var c in currentToken)
                        {
                            secCharArray.AppendChar(c);
                        }
                        tokens.Add(new WZSecString(secCharArray));
                        currentToken.Clear();

                        // This fires when the delimiter is the last char, so "a," gives "a" and
                        // then "".
                        if (i == (subStringLookup.Length - 1))
                        {
                            //This is the case where the input is NOT empty, and the delimiter is at the end.
                            //since we over run at this point, we treat this like an ideal case and add another empty string and break.
                            tokens.Add(new WZSecString(new SecureString()));
                        }
                    }
                }

                //if we have anything left over, add it at the end
                if (currentToken.Count > 0)
                {
                    SecureString secCharArray = new SecureString();
                    foreach (var c in currentToken)
                    {
                        secCharArray.AppendChar(c);
                    }
                    tokens.Add(new WZSecString(secCharArray));
                }
            }
            finally
            {
                // ZeroFreeBSTR wipes each plaintext copy before freeing it, also when a read above
                // throws.
                if (lookupStringPtr != IntPtr.Zero)
                {
                    Marshal.ZeroFreeBSTR(lookupStringPtr);
                }
                if (delimiterPtr != IntPtr.Zero)
                {
                    Marshal.ZeroFreeBSTR(delimiterPtr);
                }
            }
            return tokens.ToArray();
        }

        /// <summary>
        /// Joins tokens with the whole delimiter between neighbours and none at either end; tokens
        /// "ab" and "c" with "," give "ab,c".
        /// </summary>
        public static WZSecString MergeTokens(WZSecString[] tokens, WZSecString delimiter)
        {
            IntPtr delimiterPtr = IntPtr.Zero;
            IntPtr combinedPtr = IntPtr.Zero;

            try
            {
                delimiterPtr = Marshal.SecureStringToBSTR(delimiter._secString);

                int combinedLength = 0;
                foreach (var token in tokens)
                {
                    combinedLength += token._secString.Length;
                }
                // For "ab", "c" and "," this is 2 + 1 + 1 * 1 = 4; Math.Max keeps an empty token
                // array at length 0 instead of going negative by one delimiter.
                combinedLength += Math.Max(tokens.Length - 1, 0) * delimiter._secString.Length; //add in the delimiter
                // One char more than the text needs, to hold the terminating zero written after
                // the loop.
                combinedPtr = Marshal.AllocHGlobal(sizeof(char) * (combinedLength + 1));

                // Position counts chars written and reaches combinedLength exactly after the last
                // token, which the delimiter check compares against; trailing empty tokens still
                // get their delimiters, so "a", "", "" with "," step through 1, 2, 3 and give
                // "a,,".
                int position = 0;
                foreach (var token in tokens)
                {
                    IntPtr currentTokenStringPtr = Marshal.SecureStringToBSTR(token._secString);
                    for (int i = 0; i < token._secString.Length; i++)
                    {
                        Marshal.WriteInt16(combinedPtr, position * sizeof(char), Marshal.ReadInt16(currentTokenStringPtr, i * sizeof(char)));
                        position++;
                    }

                    Marshal.ZeroFreeBSTR(currentTokenStringPtr);


                    // The position check keeps a delimiter from being written after the last
                    // token.
                    if (position < combinedLength && !delimiter.IsEmpty)
                    {
                        IntPtr delimiterStrPtr = Marshal.SecureStringToBSTR(delimiter._secString);
                        for (int i = 0; i < delimiter._secString.Length; i++)
                        {
                            Marshal.WriteInt16(combinedPtr, position * sizeof(char), Marshal.ReadInt16(delimiterStrPtr, i * sizeof(char)));
                            position++;
                        }
                        Marshal.ZeroFreeBSTR(delimiterStrPtr);
                    }
                }
                Marshal.WriteInt16(combinedPtr, position * sizeof(char), 0); //Null at the end
                SecureString secSubs = new SecureString();
                // Only combinedLength chars go into the result; the terminating zero is not
                // copied.
                for (int i = 0; i < combinedLength; i++)
                {
                    var c = (char)Marshal.ReadInt16(combinedPtr, i * sizeof(char));
                    secSubs.AppendChar(c);
                }
                return new WZSecString(secSubs);
            }
            finally
            {
                if (delimiterPtr != IntPtr.Zero)
                {
                    Marshal.ZeroFreeBSTR(delimiterPtr);
                }
                if (combinedPtr != IntPtr.Zero)
                {
                    Marshal.FreeHGlobal(combinedPtr);
                } 
            }
        }

        /// <summary>
        /// Returns the plaintext as an ordinary managed string, which cannot be wiped; only the
        /// intermediate BSTR is zeroed.
        /// </summary>
        public override string ToString()
        {
            IntPtr str = Marshal.SecureStringToBSTR(this._secString);
            try
            {
                return Marshal.PtrToStringBSTR(str);
            }
            finally
            {
                Marshal.ZeroFreeBSTR(str);
            }
        }

        /// <summary>
        /// Encodes the UTF-8 bytes of the text, not its UTF-16 bytes, so "ab" (bytes 61 62) becomes
        /// "YWI=".
        /// </summary>
        public WZSecString ToBase64()
        {
            IntPtr secureStringPtr = IntPtr.Zero;
            SecureString secString = this._secString;
            try
            {
                secureStringPtr = Marshal.SecureStringToGlobalAllocUnicode(secString);
                // SecureString length counts UTF-16 chars, two bytes each.
                int size = secString.Length * 2;

                byte[] bytes = new byte[size]; // will pull the unicode bytes out and then convert to UTF8
                Marshal.Copy(secureStringPtr, bytes, 0, size); // this pulls out 16bit chars, so will need to convert to UTF8

                // Convert the data from Unicode to UTF8
                byte[] utf8Bytes = Encoding.Convert(Encoding.Unicode, Encoding.UTF8, bytes);

                //convert to base64
                char[] base64Chars = new char[Encoding.UTF8.GetMaxCharCount(utf8Bytes.Length) * 2];
                // The char buffer is larger than the Base64 output; only the first
                // toBase64OutputLen chars are copied out.
                int toBase64OutputLen = Convert.ToBase64CharArray(utf8Bytes, 0, utf8Bytes.Length, base64Chars, 0);


                SecureString outputString = new SecureString();
                for (int i = 0; i < toBase64OutputLen; i++)
                {
                    outputString.AppendChar(base64Chars[i]);
                }
                // The result is read-only, so Clear or AppendChar on it throws; FromBase64 returns
                // a read-only result too.
                outputString.MakeReadOnly();

                Array.Clear(bytes, 0, bytes.Length);
                Array.Clear(utf8Bytes, 0, utf8Bytes.Length);
                Array.Clear(base64Chars, 0, base64Chars.Length);

                return new WZSecString(outputString);
            }
            finally
            {
                if (secureStringPtr != IntPtr.Zero)
                {
                    Marshal.ZeroFreeGlobalAllocUnicode(secureStringPtr);
                }
            }
        }

        /// <summary>
        /// Reverses ToBase64: the text is taken as Base64, decoded to bytes and those bytes read as
        /// UTF-8, so "YWI=" gives "ab". Text that is not valid Base64 makes Convert throw
        /// FormatException, and the finally block still wipes the unmanaged copy.
        /// </summary>
        public WZSecString FromBase64()
        {
            IntPtr secureStringPtr = IntPtr.Zero;
            SecureString secString = this._secString;
            try
            {
                secureStringPtr = Marshal.SecureStringToGlobalAllocUnicode(secString);
                byte[] wideByte = new byte[secString.Length * 2];
                // Base64 text is ASCII, so its UTF-8 byte count equals its char count; that is why
                // base64Bytearray.Length serves as the char count passed to FromBase64CharArray.
                Marshal.Copy(secureStringPtr, wideByte, 0, wideByte.Length);

                // This is the b64 string as utf8 bytes. we can convert it back to chars and create a string.
                byte[] base64Bytearray = Encoding.Convert(Encoding.Unicode, Encoding.UTF8, wideByte);

                // convert back to chars
                char[] base64String = Encoding.UTF8.GetChars(base64Bytearray);

                //At this point we're back to the original base64 encoding, but we need to get back the utf8 bytes, then decode
                byte[] base64bytes = Convert.FromBase64CharArray(base64String, 0, base64Bytearray.Length); //utf8 chars replicated back as Char

                // We've got back the original utf8 bytes. Should be equal to the original => ToUTF8().
                // Now we can turn this to secString
                char[] secChars = Encoding.UTF8.GetChars(base64bytes);

                SecureString outputString = new SecureString();
                for (int i = 0; i < secChars.Length; i++)
                {
                    outputString.AppendChar(secChars[i]);
                }
                outputString.MakeReadOnly();

                Array.Clear(wideByte, 0, wideByte.Length);
                Array.Clear(base64Bytearray, 0, base64Bytearray.Length);
                Array.Clear(base64String, 0, base64String.Length);
                Array.Clear(base64bytes, 0, base64bytes.Length);
                Array.Clear(secChars, 0, secChars.Length);
                
                return new WZSecString(outputString);
            }
            finally
            {
                if (secureStringPtr != IntPtr.Zero)
                {
                    Marshal.ZeroFreeGlobalAllocUnicode(secureStringPtr);
                }
            }
        }

        /// <summary>
        /// Decodes like FromBase64 but returns the raw bytes; the returned array is not cleared
        /// here, so wiping it is left to the caller.
        /// </summary>
        public byte[] FromBase64ByteArray()
        {
            IntPtr secureStringPtr = IntPtr.Zero;
            SecureString secString = this._secString;
            try
            {
                secureStringPtr = Marshal.SecureStringToGlobalAllocUnicode(secString);
                byte[] wideByte = new byte[secString.Length * 2];
                Marshal.Copy(secureStringPtr, wideByte, 0, wideByte.Length);

                // This is the b64 string as utf8 bytes. we can convert it back to chars and create a string.
                byte[] base64Bytearray = Encoding.Convert(Encoding.Unicode, Encoding.UTF8, wideByte);

                // convert back to chars
                char[] base64String = Encoding.UTF8.GetChars(base64Bytearray);

                //At this point we're back to the original base64 encoding, but we need to get back the utf8 bytes, then decode
                byte[] base64bytes = Convert.FromBase64CharArray(base64String, 0, base64Bytearray.Length); //utf8 chars replicated back as Char

                Array.Clear(wideByte, 0, wideByte.Length);
                Array.Clear(base64Bytearray, 0, base64Bytearray.Length);
                Array.Clear(base64String, 0, base64String.Length);

                return base64bytes;
            }
            finally
            {
                if (secureStringPtr != IntPtr.Zero)
                {
                    Marshal.ZeroFreeGlobalAllocUnicode(secureStringPtr);
                }
            }
        }

        /// <summary>
        /// Reads byte pairs as little-endian UTF-16 chars and re-encodes them as UTF-8; null, empty
        /// or odd-length input yields an empty array.
        /// </summary>
        private static byte[] ConvertUnicodeToUtf8(byte[] byteArray)
        {
            if (byteArray == null || byteArray.Length == 0)
            {
                return new byte[] { };
            }

            // An odd-length input returns here before its bytes are cleared.
            if (byteArray.Length % 2 != 0) return new byte[] { };

            //build wide char array
            int nWideChars = byteArray.Length / 2;

            char[] wideChars = new char[nWideChars];

            for (int i = 0; i < nWideChars; i++)
            {
                // Low byte first: 0x41 0x00 becomes 'A', and 0xE9 0x00 becomes 'é', which UTF-8
                // then writes as two bytes.
                char c = (char)(byteArray[i * 2] | (byteArray[i * 2 + 1]) << 8);
                wideChars[i] = c;
            }

            byte[] utf8Bytes = new byte[Encoding.UTF8.GetByteCount(wideChars)];
            Encoding.UTF8.GetBytes(wideChars, 0, wideChars.Length, utf8Bytes, 0);

            // Clears the caller's array, so ToUTF8ByteArray's unicodeBytes are wiped by this call.
            Array.Clear(byteArray, 0, byteArray.Length);
            Array.Clear(wideChars, 0, wideChars.Length);

            return utf8Bytes;
        }

        /// <summary>
        /// Empty text yields an empty array; CreateStreamWithSecretData and Replace both call this
        /// and clear what it returns.
        /// </summary>
        public byte[] ToUTF8ByteArray()
        {
            IntPtr buffer = IntPtr.Zero;
            try
            {
                buffer = Marshal.SecureStringToCoTaskMemUnicode(this._secString);
                byte[] unicodeBytes = new byte[_secString.Length * 2];
                Marshal.Copy(buffer, unicodeBytes, 0, unicodeBytes.Length);
                return ConvertUnicodeToUtf8(unicodeBytes);
            }
            finally
            {
                if (buffer != IntPtr.Zero)
                {
                    Marshal.ZeroFreeCoTaskMemUnicode(buffer);
                }
            }
        }

        /// <summary>
        /// Decodes UTF-8 into chars and then clears the caller's byte array; FindFieldInBuff passes
        /// the value bytes it copied out of its JSON buffer.
        /// </summary>
        public static WZSecString UTF8ByteArrayToWZSecString(byte[] byteArray)
        {
            SecureString secEncContent = new SecureString();
            char[] chars = Encoding.UTF8.GetChars(byteArray);
            foreach (var ch in chars)
            {
                secEncContent.AppendChar(ch);
            }
            Array.Clear(byteArray, 0, byteArray.Length);
            Array.Clear(chars, 0, chars.Length);
            return new WZSecString(secEncContent);
        }

        /// <summary>
        /// Widens each byte to one char without decoding, so the UTF-8 bytes of 'é' (0xC3 0xA9)
        /// become the two chars U+00C3 and U+00A9; UTF8ByteArrayToWZSecString is the decoding
        /// variant. The input is cleared.
        /// </summary>
        public static WZSecString ByteArrayToWZSecString(byte[] byteArray)
        {
            SecureString secEncContent = new SecureString();
            foreach (var ch in byteArray)
            {
                secEncContent.AppendChar((char)ch);
            }
            Array.Clear(byteArray, 0, byteArray.Length);
            return new WZSecString(secEncContent);
        }

        /// <summary>
        /// Appends each char in order and then clears the caller's array.
        /// </summary>
        public static WZSecString CharArrayToWZSecString(char[] charArray)
        {
            SecureString secCharArray = new SecureString();
            foreach (var c in charArray)
            {
                secCharArray.AppendChar(c);
            }
            Array.Clear(charArray, 0, charArray.Length);
            return new WZSecString(secCharArray);
        }

        /// <summary>
        /// A null string makes the foreach throw NullReferenceException, which is caught, so null
        /// gives an empty instance. The managed string passed in stays in memory unchanged.
        /// </summary>
        public static WZSecString ToWZSecString(string regularString)
        {
            SecureString secString = new SecureString();
            try
            {
                foreach (char c in regularString)
                {
                    secString.AppendChar(c);
                }
            }
            catch (NullReferenceException) { } //Ignore null strings
            return new WZSecString(secString);
        }

        /// <summary>
        /// Replaces every non-overlapping occurrence of subString, scanning left to right with
        /// ordinal char comparison: "abab" with "ab" to "x" gives "xx", and "aaa" with "aa" to "b"
        /// gives "ba".
        /// </summary>
        public WZSecString Replace(string subString, string replacement)
        {
            char[] charArray = { };
            byte[] Utf8Bytes = { };
            char[] tweaked = { };
            char[] cleaned = { };

            try
            {
                Utf8Bytes = this.ToUTF8ByteArray();

                char[] subStringCharArray = subString.ToCharArray();
                char[] replacementCharArray = replacement.ToCharArray();


                // The chars come from a UTF-8 round trip of the secret; both buffers are cleared
                // in the finally block.
                charArray = new char[Encoding.UTF8.GetCharCount(Utf8Bytes)];
                Encoding.UTF8.GetChars(Utf8Bytes, 0, Utf8Bytes.Length, charArray, 0);

                int growSize = replacement.Length - subStringCharArray.Length;
                growSize = growSize < 0 ? 0 : growSize;

                // Sized for the worst case, where every subString-length chunk matches and each
                // grows by growSize: for "aaa" with "a" to "bb" this is 3 / 1 * 1 + 3 + 1 = 7
                // slots, of which 6 are used. An empty subString makes this division throw
                // DivideByZeroException.
                int extraBufferSpace = (charArray.Length / subStringCharArray.Length) * growSize + charArray.Length + 1;

                tweaked = new char[extraBufferSpace];
                Array.Clear(tweaked, 0, extraBufferSpace);

                int sourceCharArrayOffset = 0;
                int destCharArrayOffset = 0;
                int tweakedArraySize = 0;

                while (sourceCharArrayOffset < charArray.Length)
                {
                    bool isMatch = false;
                    // The bound on i + sourceCharArrayOffset stops a partial match at the end of
                    // the text from reading past it; that tail is then copied unchanged.
                    for (int i = 0; i < subStringCharArray.Length && i + sourceCharArrayOffset < charArray.Length; i++)
                    {
                        if (subStringCharArray[i] != charArray[i + sourceCharArrayOffset])
                        {
                            break;
                        }
                        // Reaching the last index means every char matched; the offsets advance
                        // here, and the for loop then ends because i passes the subString length.
                        if (i == subStringCharArray.Length - 1)
                        {
                            //found a match.
                            isMatch = true;
                            Array.Copy(replacementCharArray, 0, tweaked, destCharArrayOffset, replacementCharArray.Length);
                            sourceCharArrayOffset += subStringCharArray.Length;
                            destCharArrayOffset += replacementCharArray.Length;
                            tweakedArraySize += replacementCharArray.Length;
                        }
                    }

                    // Without a match one char is copied and the scan moves on by one, so a match
                    // can start at any offset.
                    if (!isMatch)
                    {
                        tweaked[destCharArrayOffset++] = charArray[sourceCharArrayOffset++];
                        tweakedArraySize++;
                    }
                }

                //clean up empty buffer space in the end
                cleaned = new char[tweakedArraySize];
                // tweakedArraySize counts the chars actually written, trimming the unused tail of
                // the worst-case buffer.
                Array.Copy(tweaked, cleaned, tweakedArraySize);

                return CharArrayToWZSecString(cleaned); //cleans up all char arrays on its own.
            }
            finally
            {
                // Wipes every temporary, also on exceptions; cleaned was already cleared by
                // CharArrayToWZSecString, and arrays still at their empty initial value clear
                // without effect.
                Array.Clear(charArray, 0, charArray.Length);
                Array.Clear(tweaked, 0, tweaked.Length);
                Array.Clear(Utf8Bytes, 0, Utf8Bytes.Length);
                Array.Clear(cleaned, 0, cleaned.Length);
            }
        }
    }
}
