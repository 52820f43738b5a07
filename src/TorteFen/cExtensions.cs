/*
 * Converts values to and from text: it formats numbers, dates and strings as SQL literals or XML
 * text, and parses loosely typed objects and XML attributes into numbers, dates, bools and enums
 * with caller-chosen fallbacks. Most parsers first pass the value through ToStringDef, which turns
 * null and DBNull into a default string. The decimal parsers then use ReplaceNumChars to rewrite a
 * caller-given separator into the current culture's before TryParse. The XmlNode overloads read
 * one attribute with ParseAsString and hand the text to the matching object parser, so they share
 * its defaults. The other helpers cover string compression, symmetric encryption, reflection type
 * checks and DataTable export to CSV or JSON; only the two constants are shared state.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Security;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Xml;
using Newtonsoft.Json;

namespace TorteFen;

public static class cExtensions
{
    /// <summary>
    /// Key used by Encrypt and Decrypt when AKey is null; its UTF-8 bytes become the cipher key, so
    /// changing it makes text encrypted with the old value undecryptable.
    /// </summary>
    private const string DefaultEncyprionKey = "PLACEHOLDER_KEY_24_CHARS";
    /// <summary>
    /// Semicolon-separated tokens that ParseAsBool treats as true; input is lowercased before
    /// lookup, so entries here must be lowercase to ever match.
    /// </summary>
    private const string DefaultBoolValidValues = "1;true;t;yes;y;ano;a";
    /// <summary>
    /// Delegates with ANullToText false, so a null value is written as zero in the given format
    /// rather than as the text null.
    /// </summary>
    public static string ToPohodaXML(this double? f, string AFormat = "F4")
    {
        return ToMSSQL(f, false, AFormat);
    }
    /// <summary>
    /// The comma-to-dot swap undoes cultures whose decimal separator is a comma; for example 1234.5
    /// with "F2" in such a culture gives "1234,50", which is returned as "1234.50".
    /// </summary>
    public static string ToMSSQL(this double? f, bool ANullToText = false, string AFormat = "")
    {
        if (ANullToText)
        {
            if (f != null)
            {
                return f.Value.ToString(AFormat).Replace(',', '.');
            }
            return "null";
        }
        // With ANullToText false, null falls back to 0 through GetValueOrDefault and is formatted
        // like any other number.
        return f.GetValueOrDefault().ToString(AFormat).Replace(',', '.');
    }
    public static string ToPohodaXML(this double f, string AFormat = "F4")
    {
        return ToMSSQL(f, AFormat);
    }
    public static string ToMSSQL(this double f, string AFormat = "")
    {
        // Formatting uses the current culture, so the Replace is what keeps the decimal separator
        // a dot.
        return f.ToString(AFormat).Replace(',', '.');
    }
    public static string ToPohodaXML(this bool b)
    {
        // bool.ToString yields "True" or "False"; lowercasing gives "true" or "false".
        return b.ToString().ToLower();
    }
    /// <summary>
    /// Bit i of the result comes from ABits[i], so index 0 is the least significant bit; for
    /// example {true, false, true} gives 1 | 4 = 5. Entries past index 7 set bits above the byte
    /// and are dropped by the byte cast.
    /// </summary>
    public static byte GetByte(this bool[] ABits)
    {
        byte result = 0;
        for (int i = 0; i < ABits.Length; i++)
        {
            if (ABits[i])
            {
                result = (byte)(result | (1 << i));
            }
        }
        return result;
    }
    /// <summary>
    /// DBNull is mapped to null first, so both fall back to ADefaultValue; if that default is also
    /// null the result is null.
    /// </summary>
    public static string ToStringDef(this object obj, string ADefaultValue = "")
    {
        if (obj is DBNull)
        {
            obj = null;
        }
        return (obj ?? ADefaultValue)?.ToString();
    }
    /// <summary>
    /// Tries, in order, the exact ACustomFormat, a general parse in the current culture, an
    /// ISO-like pattern, then dotted day.month.year forms chosen by how many spaces and colons the
    /// text has. Null, DBNull and empty input return ADefaultValue, and so does any failure in the
    /// fallback patterns.
    /// </summary>
    public static DateTime? ParseAsDateTime(this object obj, DateTime? ADefaultValue = null, string ACustomFormat = null)
    {
        string text = obj.ToStringDef("");
        if (text == "")
        {
            return ADefaultValue;
        }
        // formatted date/time
        if (ACustomFormat != null)
        {
            // A failed custom-format parse is swallowed so the text still gets the general and
            // fallback attempts instead of returning the default at once.
            try
            {
                return DateTime.ParseExact(text, ACustomFormat, CultureInfo.InvariantCulture);
            }
            catch
            {
            }
        }
        if (DateTime.TryParse(text, out DateTime result))
        {
            return result;
        }
        // Collapses dotted dates written with spaces, so "5. 3. 2024" becomes "5.3.2024" before
        // the exact patterns below.
        text = text.Replace(". ", ".");
        try
        {
            // ISO 8601 date-time format
            if (Regex.IsMatch(text, @"-?([1-9][0-9]{3,}|0[0-9]{3})-(0[1-9]|1[0-2])-(0[1-9]|[12][0-9]|3[01])T(([01][0-9]|2[0-3]):[0-5][0-9]:[0-5][0-9](\.[0-9]+)?|(24:00:00(\.0+)?))(Z|(\+|-)((0[0-9]|1[0-3]):[0-5][0-9]|14:00))?"))
            {
                return DateTime.ParseExact(text, @"yyyy-MM-dd'T'HH:mm:sszzz", CultureInfo.InvariantCulture);
            }
            // date only
            if (text.Split(' ').Length == 1)
            {
                return DateTime.ParseExact(text, "d.M.yyyy", CultureInfo.InvariantCulture);
            }
            // date + h,m
            else if (text.Split(':').Length == 2)
            {
                return DateTime.ParseExact(text, "d.M.yyyy H:m", CultureInfo.InvariantCulture);
            }
            // date + h,m,s
            else
            {
                return DateTime.ParseExact(text, "d.M.yyyy H:m:s", CultureInfo.InvariantCulture);
            }
        }
        catch
        {
            return ADefaultValue;
        }
    }
    /// <summary>
    /// Trims the text, removes the thousand separator when one is given, then swaps the decimal
    /// separator (dot when none is given) for the current culture's. For example "1 234,5" with
    /// decimal "," and thousand " " becomes "1234,5", then "1234.5" in a dot culture.
    /// </summary>
    private static string ReplaceNumChars(object AInput, string ADecimalSeparator, string AThousandSeparator)
    {
        string text = ToStringDef(AInput).Trim();
        if (ToStringDef(AThousandSeparator) != "")
        {
            text = text.Replace(AThousandSeparator, "");
        }
        if (ToStringDef(ADecimalSeparator) == "")
        {
            ADecimalSeparator = ".";
        }
        return text.Replace(ADecimalSeparator, CultureInfo.CurrentCulture.NumberFormat.NumberDecimalSeparator);
    }
    public static float ParseAsFloat(this object obj, float ADefaultValue = 0)
    {
        return ParseAsFloat(obj, ".", "", ADefaultValue);
    }
    public static float ParseAsFloat(this object obj, string ADecimalSeparator, string AThousandSeparator = "", float ADefaultValue = 0)
    {
        // TryParse uses the current culture, which is why ReplaceNumChars has already rewritten
        // the separator to match it.
        if (float.TryParse(ReplaceNumChars(obj, ADecimalSeparator, AThousandSeparator), out float result))
        {
            return result;
        }
        return ADefaultValue;
    }
    public static double ParseAsDouble(this object obj, double ADefaultValue = 0)
    {
        return ParseAsDouble(obj, ".", "", ADefaultValue);
    }
    public static double ParseAsDouble(this object obj, string ADecimalSeparator, string AThousandSeparator = "", double ADefaultValue = 0)
    {
        // The cast cannot fail here because the nullable overload returns the non-null
        // ADefaultValue when parsing fails.
        return (double)ParseAsNullableDouble(obj, ADecimalSeparator, AThousandSeparator, ADefaultValue);
    }
    public static double? ParseAsNullableDouble(this object obj, double? ADefaultValue = null)
    {
        return ParseAsNullableDouble(obj, ".", "", ADefaultValue);
    }
    public static double? ParseAsNullableDouble(this object obj, string ADecimalSeparator, string AThousandSeparator = "", double? ADefaultValue = null)
    {
        // Null or empty input returns ADefaultValue before any parsing is tried.
        if ((obj != null) && (obj.ToString() != "") && double.TryParse(ReplaceNumChars(obj, ADecimalSeparator, AThousandSeparator), out double result))
        {
            return result;
        }
        return ADefaultValue;
    }
    public static decimal ParseAsDecimal(this object obj, decimal ADefaultValue = 0)
    {
        return ParseAsDecimal(obj, ".", "", ADefaultValue);
    }
    public static decimal ParseAsDecimal(this object obj, string ADecimalSeparator, string AThousandSeparator = "", decimal ADefaultValue = 0)
    {
        if (decimal.TryParse(ReplaceNumChars(obj, ADecimalSeparator, AThousandSeparator), out decimal result))
        {
            return result;
        }
        return ADefaultValue;
    }
    public static int ParseAsInt(this object obj, int ADefaultValue = -1)
    {
        // ADefaultValue is an int, so the nullable overload never returns null to this cast.
        return (int)ParseAsNullableInt(obj, ADefaultValue);
    }
    public static int? ParseAsNullableInt(this object obj, int? ADefaultValue = null)
    {
        // Whitespace around the number is trimmed; a fractional text such as "3.5" fails
        // int.TryParse and yields ADefaultValue.
        if (int.TryParse(ToStringDef(ToStringDef(obj)).Trim(), out int result))
        {
            return result;
        }
        return ADefaultValue;
    }
    public static long ParseAsLong(this object obj, long ADefaultValue = -1)
    {
        return (long)ParseAsNullableLong(obj, ADefaultValue);
    }
    public static long? ParseAsNullableLong(this object obj, long? ADefaultValue = null)
    {
        if (long.TryParse(ToStringDef(ToStringDef(obj)).Trim(), out long result))
        {
            return result;
        }
        return ADefaultValue;
    }
    /// <summary>
    /// Only empty input returns ADefaultValue; any other text not in AValidValues is false, so with
    /// the default lists "Yes" is true while "maybe" or " yes" with a leading space is false even
    /// when ADefaultValue is true.
    /// </summary>
    public static bool ParseAsBool(this object obj, bool ADefaultValue = false, string AValidValues = DefaultBoolValidValues)
    {
        string text = ToStringDef(obj).ToLower();
        if (text == "")
        {
            return ADefaultValue;
        }
        return AValidValues.Split(';').Contains(text);
    }
    /// <summary>
    /// Routes to the generic overload with T as object, so matching uses object.Equals on boxed
    /// values; a boxed int 1 does not equal a boxed long 1.
    /// </summary>
    public static bool IsInSetOfValues(this object obj, params object[] AValues)
    {
        return IsInSetOfValues<object>(obj, AValues);
    }
    public static bool IsInSetOfValues<T>(this T obj, params T[] AValues)
    {
        return IsInSetOfValues(obj, AValues.ToList());
    }
    public static bool IsInSetOfValues(this object obj, System.Collections.Generic.IEnumerable<object> AValues)
    {
        return IsInSetOfValues<object>(obj, AValues);
    }
    public static bool IsInSetOfValues<T>(this T obj, System.Collections.Generic.IEnumerable<T> AValues)
    {
        // A null or empty set of values always gives false; otherwise membership uses the default
        // equality comparer.
        return (AValues != null) && AValues.Count() > 0 && AValues.Contains(obj);
    }
    /// <summary>
    /// Null passes through unchanged. A negative AMaxLength makes the length check true and
    /// Substring throws.
    /// </summary>
    public static string ToMaxLength(this string str, int AMaxLength)
    {
        if (str == null)
        {
            return null;
        }
        if (str.Length > AMaxLength)
        {
            return str.Substring(0, AMaxLength);
        }
        return str;
    }
    /// <summary>
    /// Builds a fragment meant to be appended to an existing WHERE clause; "x=1" becomes " and
    /// (x=1) ", and null or empty text becomes "".
    /// </summary>
    public static string ToSQLWhereIfNotEmpty(this string str, string ADefaultOperator = "and")
    {
        if (ToStringDef(str) == "")
        {
            return "";
        }
        return " " + ADefaultOperator + " (" + str + ") ";
    }
    /// <summary>
    /// Each single quote is turned into a concatenation with character code 39 instead of being
    /// doubled, so "O'Neil" becomes 'O'+char(39)+'Neil', or uses chr(39) when AIsAccessDb is set;
    /// null becomes ''.
    /// </summary>
    public static string ToStringMSSQL(this string str, bool AIncludeSQLQuoting = true, bool AIsAccessDb = false)
    {
        string text = ToStringDef(str).Replace("'", AIsAccessDb ? "'+chr(39)+'" : "'+char(39)+'");
        if (AIncludeSQLQuoting)
        {
            text = "'" + text + "'";
        }
        return text;
    }
    /// <summary>
    /// Truncation happens before escaping, so the escaped result can be longer than ALength; for
    /// example "a&amp;b" with ALength 3 stays "a&amp;b" and is returned as "a&amp;amp;b".
    /// </summary>
    public static string ToXML(this string s, int ALength = 0)
    {
        s = ToStringDef(s);
        if ((ALength > 0) && (s.Length > ALength))
        {
            s = s.Substring(0, ALength);
        }
        return SecurityElement.Escape(s);
    }
    /// <summary>
    /// Output is Base64 of a 4-byte length prefix (the UTF-8 byte count, in the machine's byte
    /// order from BitConverter) followed by the gzip data; DecompressFromBase64 reads the same
    /// layout.
    /// </summary>
    public static string CompressToBase64(this string str)
    {
        byte[] bytes = Encoding.UTF8.GetBytes(str);
        using (MemoryStream msi = new())
        {
            // leaveOpen is true so the memory stream survives disposing the gzip stream, and
            // disposing it first flushes the gzip footer before the bytes are read back.
            using (GZipStream gs = new(msi, CompressionMode.Compress, true))
            {
                gs.Write(bytes, 0, bytes.Length);
            }
            msi.Position = 0;
            byte[] compressed = new byte[msi.Length];
            msi.Read(compressed, 0, compressed.Length);
            byte[] buffer = new byte[compressed.Length + 4];
            Buffer.BlockCopy(compressed, 0, buffer, 4, compressed.Length);
            Buffer.BlockCopy(BitConverter.GetBytes(bytes.Length), 0, buffer, 0, 4);
            bytes = null;
            return Convert.ToBase64String(buffer);
        }
    }
    /// <summary>
    /// The prefix sizes the output buffer, and reading loops because one Read can return fewer
    /// bytes than asked. If the gzip data ends early, the rest of the buffer stays zero and decodes
    /// as NUL characters.
    /// </summary>
    public static string DecompressFromBase64(this string str)
    {
        byte[] bytes = Convert.FromBase64String(str);
        using (MemoryStream msi = new())
        {
            int msgLength = BitConverter.ToInt32(bytes, 0);
            msi.Write(bytes, 4, bytes.Length - 4);
            byte[] result = new byte[msgLength];
            msi.Position = 0;
            using (GZipStream gs = new(msi, CompressionMode.Decompress))
            {
                int totalRead = 0;
                while (totalRead < result.Length)
                {
                    int read = gs.Read(result, totalRead, result.Length - totalRead);
                    if (read == 0)
                    {
                        break;
                    }
                    totalRead += read;
                }
            }
            return Encoding.UTF8.GetString(result);
        }
    }
    /// <summary>
    /// Null or empty input returns an empty string. Otherwise the UTF-8 bytes are encrypted with
    /// TripleDES in ECB mode with PKCS7 padding and returned as Base64; Decrypt must get the same
    /// key to reverse it.
    /// </summary>
    public static string Encrypt(this string str, string AKey = null)
    {
        if (str == null || str == "")
        {
            return String.Empty;
        }
        if (AKey == null)
        {
            AKey = DefaultEncyprionKey;
        }
        byte[] keyArray;
        byte[] Arr = Encoding.UTF8.GetBytes(str);
        TripleDES tdes = TripleDES.Create();
        // TripleDES accepts only 16- or 24-byte keys, so the key's UTF-8 length must match one of
        // those; characters outside ASCII take more than one byte each.
        tdes.Key = Encoding.UTF8.GetBytes(AKey);
        tdes.Mode = CipherMode.ECB;
        tdes.Padding = PaddingMode.PKCS7;
        ICryptoTransform cTransform = tdes.CreateEncryptor();
        keyArray = cTransform.TransformFinalBlock(Arr, 0, Arr.Length);
        tdes.Clear();
        return Convert.ToBase64String(keyArray, 0, keyArray.Length);
    }
    /// <summary>
    /// Reverses Encrypt with the same mode, padding and key handling. Text that is not valid Base64
    /// throws FormatException, and a wrong key usually fails the padding check and throws
    /// CryptographicException.
    /// </summary>
    public static string Decrypt(this string str, string AKey = null)
    {
        if (str == null || str == "")
        {
            return String.Empty;
        }
        if (AKey == null)
        {
            AKey = DefaultEncyprionKey;
        }
        byte[] keyArray;
        byte[] Arr = Convert.FromBase64String(str);
        TripleDES tdes = TripleDES.Create();
        tdes.Key = Encoding.UTF8.GetBytes(AKey);
        tdes.Mode = CipherMode.ECB;
        tdes.Padding = PaddingMode.PKCS7;
        ICryptoTransform cTransform = tdes.CreateDecryptor();
        keyArray = cTransform.TransformFinalBlock(Arr, 0, Arr.Length);
        tdes.Clear();
        return Encoding.UTF8.GetString(keyArray);
    }
    /// <summary>
    /// Decomposition splits a letter such as "é" into "e" plus a combining mark; dropping the
    /// non-spacing marks and recomposing turns "café" into "cafe". Null and empty input are
    /// returned as they are.
    /// </summary>
    public static string RemoveDiacritics(this string str)
    {
        if (str == null || str == "")
        {
            return str;
        }
        string sFormD = str.Normalize(NormalizationForm.FormD);
        StringBuilder sb = new();
        foreach (char c in sFormD)
        {
            if (CharUnicodeInfo.GetUnicodeCategory(c) != UnicodeCategory.NonSpacingMark)
            {
                sb.Append(c);
            }
        }
        return sb.ToString().Normalize(NormalizationForm.FormC);
    }
    /// <summary>
    /// Each UTF-16 code unit above 127 becomes a decimal character reference, so "é" becomes
    /// "&amp;#233;" and a surrogate pair becomes two references; ASCII, including &lt; and &amp;,
    /// is left as is.
    /// </summary>
    public static string HtmlSpecialCharEncode(this string str)
    {
        if (str.ToStringDef() == "")
        {
            return str;
        }
        StringBuilder sb = new();
        foreach (var c in str)
        {
            if (c > 127)
            {
                sb.Append(string.Format("&#{0};", (int)c));
            }
            else
            {
                sb.Append(c);
            }
        }
        return sb.ToString();
    }
    /// <summary>
    /// Reverses only decimal references; the group can be empty, so "&amp;#;" makes int.Parse throw
    /// FormatException.
    /// </summary>
    public static string HtmlSpecialCharDecode(this string str)
    {
        if (str.ToStringDef() == "")
        {
            return str;
        }
        Regex regex = new("&#([0-9]*);");
        return regex.Replace(str, x => ((char)int.Parse(x.Groups[1].Value)).ToString());
    }
    /// <summary>
    /// The old text is escaped so it matches literally, and "$" is doubled so the replacement is
    /// inserted literally; replacing "abc" with "$1" in "xABCx" gives "x$1x".
    /// </summary>
    public static string ReplaceCaseInsensitive(this string str, string AOldText, string ANewText)
    {
        return Regex.Replace(str, Regex.Escape(AOldText), ANewText.Replace("$", "$$"), RegexOptions.IgnoreCase);
    }
    /// <summary>
    /// With AIgnoreEmpty set, null and empty items are removed first; a single remaining item is
    /// returned without joining.
    /// </summary>
    public static string JoinToString(this string[] array, string ASeparator, bool AIgnoreEmpty = false)
    {
        if (AIgnoreEmpty)
        {
            array = array.NonEmpty();
        }
        if (array.Count() == 0)
        {
            return "";
        }
        if (array.Count() == 1)
        {
            return array[0];
        }
        return string.Join(ASeparator, array);
    }
    /// <summary>
    /// Removes null and empty strings only; whitespace-only entries are kept.
    /// </summary>
    public static string[] NonEmpty(this string[] array)
    {
        if (array.Count() == 0)
        {
            return array;
        }
        return array.Where(x => x.ToStringDef() != "").ToArray();
    }
    /// <summary>
    /// Two uppercase hex digits per byte, so {0x0A, 0xFF} gives "0AFF".
    /// </summary>
    public static string ToHexString(this byte[] data)
    {
        StringBuilder sb = new();
        for (int i = 0; i < data.Length; ++i)
        {
            sb.Append(string.Format("{0:X2}", data[i]));
        }
        return sb.ToString();
    }
    /// <summary>
    /// APos 0 is the least significant bit, the same order GetByte uses when packing.
    /// </summary>
    public static bool GetBit(this byte AByte, int APos)
    {
        return (AByte & (1 << APos)) != 0;
    }
    /// <summary>
    /// Values not defined in the enum throw ArgumentOutOfRangeException, so combined flag values
    /// that have no named member are rejected too. Enum.IsDefined throws ArgumentException when the
    /// enum's underlying type is not int.
    /// </summary>
    public static T Convert2Enum<T>(this int i)
    {
        if (typeof(T).IsEnum)
        {
            if (!Enum.IsDefined(typeof(T), i))
            {
                throw new ArgumentOutOfRangeException();
            }
            return (T)Enum.Parse(typeof(T), i.ToString());
        }
        else
        {
            throw new ArgumentException("T must be an enumerated type");
        }
    }
    /// <summary>
    /// Only the out-of-range case falls back to ADefaultValue; a non-enum T still throws
    /// ArgumentException.
    /// </summary>
    public static T Convert2Enum<T>(this int i, T ADefaultValue)
    {
        try
        {
            return Convert2Enum<T>(i);
        }
        catch (ArgumentOutOfRangeException)
        {
            return ADefaultValue;
        }
    }
    /// <summary>
    /// Divides by 1024 while the value is strictly above 1024, so 1536 gives 1.5 and "1.50kB",
    /// while exactly 1024 stays in bytes. The output uses the current culture's number format.
    /// </summary>
    public static string FormatFileSize(this int ASizeInByte)
    {
        var sizes = new[] { "B", "kB", "MB", "GB", "TB" };
        var order = 0;
        double len = ASizeInByte;
        while (len > 1024 && ++order < sizes.Length)
        {
            len = len / 1024;
        }
        return len.ToString("N" + (order == 0 ? "0" : "2")) + sizes[order];
    }
    /// <summary>
    /// Nullable types are unwrapped first, so double? counts as a float type.
    /// </summary>
    public static bool IsFloatType(this Type type)
    {
        if (type.IsGenericType && (type.GetGenericTypeDefinition() == typeof(Nullable<>)))
        {
            return IsFloatType(type.GetGenericArguments()[0]);
        }
        return (type == typeof(float) || type == typeof(double) || type == typeof(decimal));
    }
    /// <summary>
    /// char and bool are not counted as numeric.
    /// </summary>
    public static bool IsNumericType(this Type type)
    {
        if (type.IsGenericType && (type.GetGenericTypeDefinition() == typeof(Nullable<>)))
        {
            return IsNumericType(type.GetGenericArguments()[0]);
        }
        return (type == typeof(byte) || type == typeof(sbyte)
                || type == typeof(short) || type == typeof(int) || type == typeof(long)
                || type == typeof(ushort) || type == typeof(uint) || type == typeof(ulong) || IsFloatType(type));
    }
    /// <summary>
    /// For an interface, IsAssignableFrom also returns true for the interface itself. For a class,
    /// IsSubclassOf is strict, so sameness only counts through AOrIsSame. Any other AType returns
    /// false.
    /// </summary>
    public static bool InheritsFrom(this Type type, Type AType, bool AOrIsSame = false)
    {
        if (AOrIsSame && type.Equals(AType))
        {
            return true;
        }
        if (AType.IsInterface)
        {
            return AType.IsAssignableFrom(type);
        }
        else if (AType.IsClass)
        {
            return type.IsSubclassOf(AType);
        }
        return false;
    }
    /// <summary>
    /// IsPrimitive covers bool, char and the numeric types, so bool and char count as simple here
    /// while DateTime and Guid do not.
    /// </summary>
    public static bool IsSimple(this Type type)
    {
        // nullable type? check underlying type
        if (type.IsGenericType && (type.GetGenericTypeDefinition() == typeof(Nullable<>)))
        {
            return IsSimple(type.GetGenericArguments()[0]);
        }
        return type.IsPrimitive
          || type.IsEnum
          || type.Equals(typeof(string))
          || type.Equals(typeof(decimal));
    }
    /// <summary>
    /// Properties of the type itself come first. Properties from each interface, gathered
    /// recursively, are added only when no property with that name is already in the list, so on a
    /// name clash the first one found wins.
    /// </summary>
    public static System.Reflection.PropertyInfo[] GetPropertiesRecursive(this System.Type AType, System.Reflection.BindingFlags ABindingFlags = System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.FlattenHierarchy)
    {
        var objProps = AType.GetProperties(ABindingFlags).ToList();
        var ifaceProps = Array.Empty<System.Reflection.PropertyInfo>();
        if (AType.GetInterfaces().Length > 0)
        {
            foreach (Type iface in AType.GetInterfaces())
            {
                ifaceProps = GetPropertiesRecursive(iface, ABindingFlags);
                foreach (var oProp in ifaceProps)
                {
                    if (!objProps.Any(x => x.Name == oProp.Name))
                    {
                        // add interface property if does not exist on object
                        objProps.Add(oProp);
                    }
                }
            }
        }
        return objProps.ToArray();
    }
    /// <summary>
    /// Returns the text of the DescriptionAttribute on the enum member, or the member name when it
    /// has none.
    /// </summary>
    public static string GetDescription(this Enum enumValue)
    {
        var attribs = (DescriptionAttribute[])enumValue.GetType().GetField(enumValue.ToString()).GetCustomAttributes(typeof(System.ComponentModel.DescriptionAttribute), false);
        if ((attribs != null) && (attribs.Length > 0))
        {
            return attribs[0].Description;
        }
        return enumValue.ToString();
    }
    /// <summary>
    /// Null becomes the unquoted SQL keyword null, so it must not be wrapped in quotes again by the
    /// caller.
    /// </summary>
    public static string ToDateMSSQL(this DateTime? dt, bool AIncludeSQLQuoting = true, bool AIsAccessDB = false)
    {
        if (dt == null)
        {
            return "null";
        }
        return ToDateMSSQL(dt.Value, AIncludeSQLQuoting, AIsAccessDB);
    }
    public static string ToDateTimeMSSQL(this DateTime? dt, bool AIncludeSQLQuoting = true, bool AIsAccessDB = false)
    {
        if (dt == null)
        {
            return "null";
        }
        return ToDateTimeMSSQL(dt.Value, AIncludeSQLQuoting, AIsAccessDB);
    }
    /// <summary>
    /// Formats as yyyy-MM-dd, wrapped in '#' when AIsAccessDB is set or in single quotes otherwise;
    /// with AIncludeSQLQuoting false no delimiters are added.
    /// </summary>
    public static string ToDateMSSQL(this DateTime dt, bool AIncludeSQLQuoting = true, bool AIsAccessDB = false)
    {
        string result = dt.ToString("yyyy-MM-dd");
        string quoteChar = AIsAccessDB ? "#" : "'";
        if (AIncludeSQLQuoting)
        {
            result = quoteChar + result + quoteChar;
        }
        return result;
    }
    public static string ToDateTimeMSSQL(this DateTime dt, bool AIncludeSQLQuoting = true, bool AIsAccessDB = false)
    {
        string result = dt.ToString("yyyy-MM-dd HH:mm:ss");
        string quoteChar = AIsAccessDB ? "#" : "'";
        if (AIncludeSQLQuoting)
        {
            result = quoteChar + result + quoteChar;
        }
        return result;
    }
    /// <summary>
    /// zzz appends the offset as +hh:mm, matching the pattern ParseAsDateTime accepts for ISO-like
    /// text.
    /// </summary>
    public static string ToDateW3CXML(this DateTime dt)
    {
        return dt.ToString("yyyy-MM-dd'T'HH:mm:sszzz");
    }
    /// <summary>
    /// The inner exception is concatenated through its ToString, adding its type, message and
    /// stack; a null inner exception leaves an empty line.
    /// </summary>
    public static string GetFullReport(this Exception E)
    {
        return E.Message + Environment.NewLine + E.InnerException + Environment.NewLine + E.StackTrace;
    }
    /// <summary>
    /// Weighted luminance with channels in 0 to 255, compared against the midpoint; pure blue
    /// (0,0,255) scores about 18 and is dark, while pure green scores about 182 and is not.
    /// </summary>
    public static bool IsDark(this System.Drawing.Color AColor)
    {
        return (0.2126 * AColor.R) + (0.7152 * AColor.G) + (0.0722 * AColor.B) <= 127;
    }
    /// <summary>
    /// GetProcessById throws ArgumentException when no process has that id, which is read as not
    /// running.
    /// </summary>
    public static bool IsRunning(this System.Diagnostics.Process process)
    {
        try
        {
            System.Diagnostics.Process.GetProcessById(process.Id);
        }
        catch (ArgumentException)
        {
            return false;
        }
        return true;
    }
    /// <summary>
    /// Streams are closed and Android bitmaps recycled before Dispose. Errors in that step are
    /// swallowed so Dispose still runs.
    /// </summary>
    public static void DisposeAndNull(this System.IDisposable disposable, bool AForceGC2Collect = false)
    {
        if (disposable != null)
        {
            try
            {
                if (disposable is Stream)
                {
                    (disposable as Stream).Close();
                }
                else if (disposable is Android.Graphics.Bitmap)
                {
                    (disposable as Android.Graphics.Bitmap).Recycle();
                }
            }
            catch
            {
            }
            disposable.Dispose();
            disposable = null;
            if (AForceGC2Collect)
            {
                // WaitForPendingFinalizers follows Collect so finalizers queued by the collection
                // have run before the method returns.
                System.GC.Collect();
                System.GC.WaitForPendingFinalizers();
            }
        }
    }
    /// <summary>
    /// Count() enumerates the sequence to pick the Take size, so a sequence that can only be
    /// enumerated once cannot be used here.
    /// </summary>
    public static System.Collections.Generic.IEnumerable<T> Limit<T>(this System.Collections.Generic.IEnumerable<T> en, int AMaxCount)
    {
        return en.Take((en.Count() < AMaxCount) ? en.Count() : AMaxCount);
    }
    /// <summary>
    /// Mirrors the array overload: empties are filtered through NonEmpty, and a single item is
    /// returned without joining.
    /// </summary>
    public static string JoinToString(this List<string> list, string ASeparator, bool AIgnoreEmpty = false)
    {
        if (AIgnoreEmpty)
        {
            list = list.ToArray().NonEmpty().ToList();
        }
        if (list.Count() == 0)
        {
            return "";
        }
        if (list.Count() == 1)
        {
            return list[0];
        }
        return string.Join(ASeparator, list);
    }
    /// <summary>
    /// Appends the formatted text and a newline, and returns the builder so calls can be chained.
    /// </summary>
    public static StringBuilder AppendLineFormat(this StringBuilder sb, IFormatProvider AProvider, string ALine, params object[] AArgs)
    {
        sb.AppendFormat(AProvider, ALine, AArgs);
        sb.AppendLine();
        return sb;
    }
    public static StringBuilder AppendLineFormat(this StringBuilder sb, string ALine, params object[] AArgs)
    {
        sb.AppendFormat(ALine, AArgs);
        sb.AppendLine();
        return sb;
    }
    /// <summary>
    /// XmlNode.Attributes is null for nodes that are not elements, so this throws
    /// NullReferenceException on such nodes.
    /// </summary>
    public static bool HasAttribute(this System.Xml.XmlNode xn, string AName)
    {
        return xn.Attributes[AName] != null;
    }
    /// <summary>
    /// True when the attribute is missing or its value is empty.
    /// </summary>
    public static bool IsEmpty(this System.Xml.XmlNode xn, string AName)
    {
        if (!xn.HasAttribute(AName))
        {
            return true;
        }
        return xn.Attributes[AName].Value.ToStringDef() == "";
    }
    /// <summary>
    /// A present but empty attribute returns "", not ADefaultValue.
    /// </summary>
    public static string ParseAsString(this System.Xml.XmlNode xn, string AName, string ADefaultValue = null)
    {
        if (xn.Attributes[AName] != null)
        {
            return xn.Attributes[AName].Value;
        }
        return ADefaultValue;
    }
    /// <summary>
    /// The attribute holds a tick count; a missing attribute, a non-numeric value or ticks outside
    /// the DateTime range all end in the catch and return ADefaultValue.
    /// </summary>
    public static DateTime? ParseAsDateTicks(this XmlNode xn, string AName, DateTime? ADefaultValue = null)
    {
        try
        {
            return new DateTime(long.Parse(xn.Attributes[AName].Value));
        }
        catch
        {
            return ADefaultValue;
        }
    }
    public static DateTime? ParseAsDateTime(this XmlNode xn, string AName, DateTime? ADefaultValue = null)
    {
        // A missing attribute gives null, which the object parser treats as empty and maps to
        // ADefaultValue.
        return xn.ParseAsString(AName, null).ParseAsDateTime(ADefaultValue);
    }
    /// <summary>
    /// These attribute parsers all call the object overloads, so decimals use a dot separator, an
    /// integer default is -1, and a missing attribute yields the default.
    /// </summary>
    public static float ParseAsFloat(this XmlNode xn, string AName, float ADefaultValue = 0)
    {
        return xn.ParseAsString(AName, null).ParseAsFloat(ADefaultValue);
    }
    public static double ParseAsDouble(this XmlNode xn, string AName, double ADefaultValue = 0)
    {
        return xn.ParseAsString(AName, null).ParseAsDouble(ADefaultValue);
    }
    public static decimal ParseAsDecimal(this XmlNode xn, string AName, decimal ADefaultValue = 0)
    {
        return xn.ParseAsString(AName, null).ParseAsDecimal(ADefaultValue);
    }
    public static int ParseAsInt(this XmlNode xn, string AName, int ADefaultValue = -1)
    {
        return xn.ParseAsString(AName, null).ParseAsInt(ADefaultValue);
    }
    public static long ParseAsLong(this XmlNode xn, string AName, long ADefaultValue = -1)
    {
        return xn.ParseAsString(AName, null).ParseAsLong(ADefaultValue);
    }
    public static bool ParseAsBool(this XmlNode xn, string AName, bool ADefaultValue = false, string AValidValues = DefaultBoolValidValues)
    {
        return xn.ParseAsString(AName, null).ParseAsBool(ADefaultValue, AValidValues);
    }

    /// <summary>
    /// Booleans are written as "1" or "0" before the quoting rules apply.
    /// </summary>
    private static string QuoteValue(bool AValue, CSVExportSettings AExportSettings)
    {
        return QuoteValue((AValue ? "1" : "0"), AExportSettings);
    }

    private static string QuoteValue(double AValue, CSVExportSettings AExportSettings)
    {
        // The current culture's decimal separator is swapped for the configured one; 1.5 in a
        // comma culture is "1,5" and becomes "1.5" with a dot setting. Convert.ToChar throws when
        // that culture separator is longer than one character.
        return QuoteValue(AValue.ToString().Replace(Convert.ToChar(CultureInfo.CurrentCulture.NumberFormat.NumberDecimalSeparator), AExportSettings.DecimalSeparator), AExportSettings);
    }

    private static string QuoteValue(string AValue, CSVExportSettings AExportSettings)
    {
        string result = AValue;
        // && binds before ||, so values are quoted either when the mode is IfRequired and the text
        // contains the divider, the quote character, CR or LF, or whenever the mode is Always.
        if (AExportSettings.QuottingBehavior == CSVExportValueQuotting.IfRequired && AValue.IndexOfAny(new[] { AExportSettings.ValuesDivider, AExportSettings.QuotingChar, '\r', '\n' }) >= 0 || AExportSettings.QuottingBehavior == CSVExportValueQuotting.Always)
        {
            // Embedded quote characters are doubled; with divider ';' and quote '"', the text a;"b
            // becomes "a;""b".
            result = AExportSettings.QuotingChar.ToStringDef() + AValue.Replace(AExportSettings.QuotingChar.ToStringDef(), AExportSettings.QuotingChar.ToStringDef() + AExportSettings.QuotingChar.ToStringDef()) + AExportSettings.QuotingChar.ToStringDef();
        }
        return result;
    }

    /// <summary>
    /// Writes optional key/value header lines and a blank line, then a caption row when
    /// AddRowHeader is set, then one line per data row. An empty table writes no caption row.
    /// Columns whose ExcludeFromExportCSV extended property parses as true are skipped in both
    /// captions and rows, so the two stay aligned.
    /// </summary>
    public static string ExportToCSV(this DataTable dt, System.Collections.Generic.Dictionary<string, string> AHeaderData, CSVExportSettings AExportSettings = default)
    {
        StringBuilder csv = new();
        if (AHeaderData != null && AHeaderData.Count > 0)
        {
            // export header data values
            foreach (var hData in AHeaderData)
            {
                csv.AppendLine(hData.Key + AExportSettings.HeaderValuesDivider + hData.Value.ToStringDef());
            }
            csv.AppendLine();
        }
        if (dt.Rows.Count > 0)
        {
            // export table
            if (AExportSettings.AddRowHeader)
            {
                // Column captions, not column names, form the header, so captions set by
                // RenameColumnsByColumnName show up here.
                csv.AppendLine(AExportSettings.RowHeaderStartChar.ToStringDef() + string.Join(AExportSettings.ValuesDivider.ToStringDef(), dt.Columns.OfType<DataColumn>().Where(x => !x.ExtendedProperties.ContainsKey("ExcludeFromExportCSV") || x.ExtendedProperties.ContainsKey("ExcludeFromExportCSV") && !x.ExtendedProperties["ExcludeFromExportCSV"].ParseAsBool(false, DefaultBoolValidValues)).Select(x => QuoteValue(x.Caption, AExportSettings)).ToArray()));
            }
            List<string> vals = new();
            foreach (DataRow dr in dt.Rows)
            {
                vals.Clear();
                foreach (DataColumn dc in dt.Columns.OfType<DataColumn>().Where(x => !x.ExtendedProperties.ContainsKey("ExcludeFromExportCSV") || x.ExtendedProperties.ContainsKey("ExcludeFromExportCSV") && !x.ExtendedProperties["ExcludeFromExportCSV"].ParseAsBool(false, DefaultBoolValidValues)))
                {
                    // Null and DBNull cells become empty values, which are still quoted when
                    // quoting is Always.
                    if (dr[dc] == null || dr[dc] == DBNull.Value)
                    {
                        vals.Add(QuoteValue("", AExportSettings));
                    }
                    else if (dc.DataType == typeof(float) || dc.DataType == typeof(double) || dc.DataType == typeof(decimal))
                    {
                        // Float, double and decimal cells are converted to double through the text
                        // parser, then written with the configured decimal separator.
                        vals.Add(QuoteValue(dr[dc].ParseAsDouble(), AExportSettings));
                    }
                    else if (dc.DataType == typeof(bool))
                    {
                        vals.Add(QuoteValue((bool)dr[dc], AExportSettings));
                    }
                    else
                    {
                        vals.Add(QuoteValue(dr[dc].ToStringDef(), AExportSettings));
                    }
                }
                // Values are joined with the divider, and AppendLine ends each row with
                // Environment.NewLine.
                csv.AppendLine(string.Join(AExportSettings.ValuesDivider.ToStringDef(), vals.ToArray()));
            }
        }
        return csv.ToString();
    }
    public static string ExportToCSV(this DataTable dt, CSVExportSettings AExportSettings = default)
    {
        return dt.ExportToCSV(null, AExportSettings);
    }
    /// <summary>
    /// The instance is not used: a new table is returned, or null for null or empty JSON, so
    /// callers must use the return value.
    /// </summary>
    public static DataTable LoadFromSerializedJson(this DataTable dt, string AJsonDeserializedTable)
    {
        if ((AJsonDeserializedTable ?? "") != "")
        {
            return JsonConvert.DeserializeObject<DataTable>(AJsonDeserializedTable);
        }
        return null;
    }
    /// <summary>
    /// Serialized with Json.NET, whose DataTable converter writes the table as an array of row
    /// objects.
    /// </summary>
    public static string SaveAsDeserializedJson(this DataTable dt)
    {
        return JsonConvert.SerializeObject(dt);
    }
    /// <summary>
    /// Only Caption changes; ColumnName stays the same, so lookups by name keep working. Columns
    /// with no entry in ANames keep their caption, and keys are matched with the dictionary's own
    /// comparer.
    /// </summary>
    public static void RenameColumnsByColumnName(this DataTable dt, System.Collections.Generic.Dictionary<string, string> ANames)
    {
        foreach (DataColumn oCol in dt.Columns)
        {
            if (ANames.ContainsKey(oCol.ColumnName))
            {
                oCol.Caption = ANames[oCol.ColumnName];
            }
        }
    }
    /// <summary>
    /// Null rows give null. Each value is stored under its column name; if that key is already
    /// taken, a counter is appended, so a second "Name" becomes "Name1" and a third "Name2". DBNull
    /// values are kept as DBNull.
    /// </summary>
    public static System.Collections.Generic.Dictionary<string, object> ToDictionary(this DataRow row)
    {
        if (row == null)
        {
            return null;
        }
        var dictionary = new System.Collections.Generic.Dictionary<string, object>();
        for (int i = 0; i < row.Table.Columns.Count; i++)
        {
            int j = 1;
            string columnName = row.Table.Columns[i].ColumnName;
            while (dictionary.ContainsKey(columnName))
            {
                columnName = row.Table.Columns[i].ColumnName + j++;
            }
            dictionary.Add(columnName, row.ItemArray[i]);
        }
        return dictionary;
    }
}
