/*
 * Validates and normalizes animal identification numbers and related data-entry codes, and packs
 * byte arrays into Base64 text with optional gzip compression. MLConstants holds the country
 * lists, allowed code sets and length rules that MLCisloKravy relies on. The MLCisloKravy
 * constructor cleans the raw input, its computed properties split the number into country code,
 * animal part and trailing three-digit part, and its formatting methods rebuild display and
 * database strings from those parts. ToBase64 and FromBase64 form a matched pair and must be
 * called with the same compression flag. MLException carries an error code and can append a status
 * text to its message.
 */
namespace QuadeTecCommon;
using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using TorteFen;

public static class MLConstants
{
    public const string ServerAdresa = "records-server.example";

    public const int AndroidServerPort = 3310;

    [Obsolete] public const int ServerPort = 3300;

    public const string SRV_VER = "1.1";

    public const int MaxDelkaCisla = 14;


    #region funkce pro format dat

        /// <summary>
        /// Cows need 9 digits and other types 8, plus 2 for the country prefix when AVcZeme is
        /// true; for example a cow with a prefix gives 11 and a sheep without one gives 8.
        /// </summary>
        public static int MinDelkaCisla( MLTypZvirat ATypZvirat, bool AVcZeme = true) => (AVcZeme ? 2 : 0) + ( ATypZvirat == MLTypZvirat.Kravy ? 9 : 8);

        public static double MaxNadojEku( MLTypZvirat ATypZvirat ) => ATypZvirat == MLTypZvirat.KozyOvce ? 10 : 111;

        public static double MinNadojEku( MLTypZvirat ATypZvirat ) => (ATypZvirat == MLTypZvirat.KozyOvce) ? 0.2 : 0.3;

        /// <summary>
        /// The lower bound is exclusive and the upper inclusive, so for goats and sheep 0.2 is
        /// rejected while 10 is accepted.
        /// </summary>
        public static bool JeNadojEkuOK(this double ANadoj, MLTypZvirat ATypZvirat ) => ANadoj > MinNadojEku(ATypZvirat) && ANadoj <= MaxNadojEku(ATypZvirat);
    #endregion
       


    #region data

    public static string[] cBezneZeme 
        = new[] { "CZ", "DE", "AT", "PL", "SK", "FR", "DK", "NL", "BE" };

    public static string[] cOstatniZeme 
        = new[] { "AL", "AD", "AZ", "AR", "AU", "AM", "BA", "BR", "BG", "BY",
                   "CA", "CL", "CN", "HR", "CU", "CY",  "EE", "FO", "FI", "GE", "GR",
                   "HU", "IE", "IL", "IT", "JP", "KZ", "JO", "KW", "KG", "LB", "LV",
                   "LI", "LT", "LU", "MT", "MC", "MD", "MN", "NZ", "NO", "PT", "RO",
                   "RU", "SA", "RS", "SI", "ZA", "ES", "SE", "CH", "TJ", "TN", "TR",
                   "TM", "UA", "MK", "UK", "US" };

    /// <summary>
    /// A new array is built on every access, with the common countries first.
    /// </summary>
    public static string[] cVsechnyZeme => cBezneZeme.Concat(cOstatniZeme).ToArray();

    public static string cCeskeZvire = "CZ";

    public static int[] cKombinaceDennidobaInterval
        = new[] { 30, 10, 11, 12, 13, 14, 20, 25, 26, 27, 28 };

    /// <summary>
    /// The day period and interval are packed as period times ten plus interval, so period 1 with
    /// interval 2 gives 12, which is allowed, and period 3 with interval 0 gives 30.
    /// </summary>
    public static bool CheckKombinaceDennidobaInterval(int ADenniDoba, int AInterval) => (ADenniDoba * 10 + AInterval).IsInSetOfValues(cKombinaceDennidobaInterval);

    public static int[] cVyrazovaciKodyKravy
        = new[] { 40, 51, 52, 53, 54, 55, 56, 57, 58, 70, 71, 72, 73, 74, 75 };

    public static int[] cVyrazovaciKodyOvce = new int[] { 40, 50, 60, 70, 80 };

    /// <summary>
    /// Any type other than Kravy is checked against the sheep list.
    /// </summary>
    public static bool CheckVyrazovaciKod(int AKod, MLTypZvirat ATypZvirat = MLTypZvirat.Kravy)
        => ATypZvirat == MLTypZvirat.Kravy ? AKod.IsInSetOfValues(cVyrazovaciKodyKravy) : AKod.IsInSetOfValues(cVyrazovaciKodyOvce);

    public static string cRegexKodBedny = @"^(B|b)\d{4,}$";

    /// <summary>
    /// Null or empty input is rejected before the regex; "B1234" and "b98765" pass, while "B123"
    /// fails for having too few digits.
    /// </summary>
    public static bool CheckKodBedny(string AKodBedny) => AKodBedny.ToStringDef("") != "" && Regex.IsMatch(AKodBedny, cRegexKodBedny);

    public static string cBazenovyVzorek = "BAZ";

    /// <summary>
    /// Rounds up to whole crates of 100 samples: 250 gives 2 + 1 = 3, and 0 gives 0.
    /// </summary>
    public static int MinPocetBeden(int APocetVzorku) => APocetVzorku / 100 + (APocetVzorku % 100 > 0 ? 1 : 0);

    /// <summary>
    /// The pattern is an optional two-letter prefix, up to (14 minus minimum length) zeros, then
    /// (minimum length minus 5) sevens, then three digits; for cows the minimum is 11, giving up to
    /// 3 zeros and six sevens, so "CZ777777123" matches.
    /// </summary>
    public static bool CheckJeBazenovyVzorek(string ACislo, MLTypZvirat ATypZvirat= MLTypZvirat.Kravy) => Regex.IsMatch(ACislo.ToStringDef(""), "^([A-Z]{2})?0{0," + (MaxDelkaCisla - MinDelkaCisla(ATypZvirat)).ToString() + "}7{" + (MinDelkaCisla(ATypZvirat) - 5).ToString() + "}\\d{3}$");


    /// <summary>
    /// A null date is treated as DateTime.MinValue and so always counts as old; a date exactly 20
    /// days before today is old with the default limit.
    /// </summary>
    public static bool JeStara(this DateTime? ADatum, int AMaxDays= 20) => (DateTime.Today - (ADatum ?? DateTime.MinValue)).TotalDays >= AMaxDays;

    public static int[] cHzopPohlaviKravy = new int[] {1,2,11,22,31,32,41,42,51,52,61,62,63,64,65,64,65,71 } ;

    /// <summary>
    /// Goats and sheep, as well as null, always yield false.
    /// </summary>
    public static bool CheckPohlaviHzop( int? ACislo, MLTypZvirat ATypZvirat = MLTypZvirat.Kravy ) => ATypZvirat != MLTypZvirat.KozyOvce && ACislo != null && ( (int)ACislo ).IsInSetOfValues(cHzopPohlaviKravy);


    public static int[] cHzopPrubehKravy = new int[] { 1, 2, 3, 4, 9 };

    /// <summary>
    /// Goats and sheep, as well as null, always yield false.
    /// </summary>
    public static bool CheckPrubehHzop( int? ACislo, MLTypZvirat ATypZvirat = MLTypZvirat.Kravy ) => ATypZvirat != MLTypZvirat.KozyOvce && ACislo != null && ( (int)ACislo ).IsInSetOfValues(cHzopPrubehKravy);

    #endregion data

    #region obsolete functions


    /// <summary>
    /// Each cell is followed by '^' and each row ends with '~', so a 2x2 grid a,b,c,d becomes
    /// "a^b^~c^d^~".
    /// </summary>
    [Obsolete]
    public static string Arr2Seq2D_CE_safe(string[,] data)
    {
        var sbuilder = new StringBuilder();
        for (int row = 0; row < data.GetLength(0); row++)
        {
            for (int col = 0; col < data.GetLength(1); col++)
            {
                sbuilder.Append(data[row, col] + "^");
            }
            sbuilder.Append('~');
        }
        return sbuilder.ToString();
    }



    #endregion obsolete funtions

    #region compress + base64

        /// <summary>
        /// The compressed form is a 4-byte original length in the machine's byte order, followed by
        /// the gzip bytes. The gzip stream is left open and disposed before reading so that its
        /// final block is flushed into ms.
        /// </summary>
        public static string ToBase64(this byte[] AData, bool ACompress = true)
        {
            var data = AData;
            if (ACompress)
            {
                using var ms = new MemoryStream();
                using (var zipStream = new GZipStream(ms, CompressionMode.Compress, true))
                    zipStream.Write(data, 0, data.Length);

                ms.Position = 0;

                var tempBuffer = new byte[ms.Length];
                ms.Read(tempBuffer, 0, tempBuffer.Length);

                var buffer = new byte[tempBuffer.Length + 4];

                Buffer.BlockCopy(tempBuffer, 0, buffer, 4, tempBuffer.Length);
                Buffer.BlockCopy(BitConverter.GetBytes(data.Length), 0, buffer, 0, 4);
                data = null;
                return Convert.ToBase64String(buffer);
            }
            else
                return Convert.ToBase64String(data);

        }

        /// <summary>
        /// Reverses ToBase64: it reads the 4-byte length prefix, rejects negative values, and
        /// decompresses the remainder.
        /// </summary>
        public static byte[] FromBase64(this string AData, bool ACompressed = true)
        {

            var aBytes = Convert.FromBase64String(AData);
            if (ACompressed)
            {
                using var ms = new MemoryStream();
                var dataLength = BitConverter.ToInt32(aBytes, 0);
                if (dataLength < 0)
                    throw new InvalidDataException();
                ms.Write(aBytes, 4, aBytes.Length - 4);

                using var output = new MemoryStream();

                ms.Position = 0;
                using (var zipStream = new GZipStream(ms, CompressionMode.Decompress))
                {
                    var chunk = new byte[81920];
                    int count;
                    // Each read is capped at the bytes still missing, so output never grows past
                    // the prefixed length; reading stops early if the gzip data ends.
                    while (output.Length < dataLength && (count = zipStream.Read(chunk, 0, (int)Math.Min(chunk.Length, dataLength - output.Length))) > 0)
                        output.Write(chunk, 0, count);
                }

                // A stream that ends short of the announced length is rejected here.
                if (output.Length != dataLength)
                    throw new InvalidDataException();

                return output.ToArray();

            }
            else
                return aBytes;

        }

    #endregion


}

/// <summary>
/// Wraps an animal ID string and derives its parts from the type-specific length rules in
/// MLConstants.
/// </summary>
public class MLCisloKravy 
{
    public string? CeleCislo { get; private set; }

    private MLTypZvirat FTypZvirat;

     /// <summary>
     /// Spaces are removed and the text is uppercased; if the result is invalid but becomes valid
     /// with "CZ" in front, the prefix is added, so cow input "123456789" becomes "CZ123456789".
     /// </summary>
     public MLCisloKravy(string? ACeleCislo, MLTypZvirat ATypZvirat = MLTypZvirat.Kravy) {
         FTypZvirat = ATypZvirat;
         CeleCislo = ACeleCislo.ToStringDef("").Trim().ToUpper().Replace(" ", "");
         if (!JeSpravnyFormat && JeSpravnyFormatCisla(MLConstants.cCeskeZvire + CeleCislo))
             CeleCislo = MLConstants.cCeskeZvire + CeleCislo;
     }

    private int FMinDelkaCisla => MLConstants.MinDelkaCisla(FTypZvirat);

    /// <summary>
    /// Length of the Czech animal part: 11 - 5 = 6 for cows and 10 - 5 = 5 for other types.
    /// </summary>
    private int FDelkaCislaKusuCZ => FMinDelkaCisla - 5;
    private bool FJeCeska => KodZeme.ToStringDef("") == MLConstants.cCeskeZvire;

    #region read fields

    /// <summary>
    /// Requires two letters from cVsechnyZeme followed by (minimum - 2) to 12 digits. The
    /// pool-sample test reads CeleCislo rather than AKod, so while CeleCislo is a pool sample every
    /// argument is accepted.
    /// </summary>
    private bool JeSpravnyFormatCisla( string? AKod ) => !JeBazenovyVzorek ? (AKod?.Length ?? 0) > 2 && Regex.IsMatch(AKod, @"^[A-Z]{2}\d{" + (FMinDelkaCisla - 2).ToString() + "," + (MLConstants.MaxDelkaCisla - 2).ToString() + "}$")
                                && TorteFen.cExtensions.IsInSetOfValues(AKod.Substring(0, 2).ToStringDef(""), MLConstants.cVsechnyZeme) : true;

    public bool JeSpravnyFormat => JeSpravnyFormatCisla(CeleCislo);
        
    public bool JeBazenovyVzorek => MLConstants.CheckJeBazenovyVzorek(CeleCislo, FTypZvirat);
    /// <summary>
    /// Pool samples report "CZ"; numbers with an invalid format yield null.
    /// </summary>
    public string? KodZeme => !JeBazenovyVzorek ? (JeSpravnyFormat ? CeleCislo!.Substring(0, 2) : null) : MLConstants.cCeskeZvire;

        /// <summary>
        /// For Czech cows "CZ000123456789" gives "123456", the six characters just before the last
        /// three. Other countries drop the prefix, strip leading zeros and pad to 9 digits for
        /// cows, so "DE0012345678" gives "012345678".
        /// </summary>
        public string? KodKusu => !JeBazenovyVzorek ? (FJeCeska ? CeleCislo.Substring(CeleCislo.Length - FDelkaCislaKusuCZ - 3, FDelkaCislaKusuCZ) :
                                (JeSpravnyFormat ? CeleCislo!.Substring(2).TrimStart('0').PadLeft(MLConstants.MinDelkaCisla(FTypZvirat, false), '0') : null)) :
                                    MLConstants.cBazenovyVzorek;

        /// <summary>
        /// Only Czech numbers and pool samples have this trailing three-digit part.
        /// </summary>
        public string? KodKodexu => !FJeCeska && !JeBazenovyVzorek ? null : CeleCislo.Substring(CeleCislo!.Length - 3);

    #endregion

    /// <summary>
    /// Invalid numbers are returned as stored. "CZ000123456789" becomes "CZ123456 789", or "123456
    /// 789" with ABezZeme, and non-Czech numbers lose the trailing space through TrimEnd.
    /// </summary>
    public string FormatovaneCislo( bool ABezZeme = false, bool AFormatovatBazenoveVzorky = true )
            => !JeSpravnyFormat ? CeleCislo : ((ABezZeme || (JeBazenovyVzorek && AFormatovatBazenoveVzorky) ? "" : KodZeme) +
                                  (JeBazenovyVzorek && !AFormatovatBazenoveVzorky ? "".PadLeft(MLConstants.MinDelkaCisla(FTypZvirat, false) - 3, '7') : KodKusu) + " " + KodKodexu).TrimEnd();

    /// <summary>
    /// The animal part and trailing digits are parsed as a number and zero-padded to 12 digits, so
    /// "CZ000123456789" yields "CZ" + "000123456789". For invalid input, dashes are replaced with
    /// zeros.
    /// </summary>
    public string GetCeleCisloProDB() => !JeSpravnyFormat ? CeleCislo.Replace("-", "0") : KodZeme + (((JeBazenovyVzorek ? "".PadLeft(MLConstants.MinDelkaCisla(FTypZvirat, false) - 3, '7') : KodKusu) + KodKodexu.ToStringDef("")).ParseAsLong(0).ToString().PadLeft(12, '0'));

    #region obsolete functions

    /// <summary>
    /// AFormatovat is ignored and the type is always Kravy.
    /// </summary>
    [Obsolete] public MLCisloKravy( string? ACeleCislo, bool AFormatovat ) : this(ACeleCislo) { }

    [Obsolete] public string GetCisloKravy() => !JeSpravnyFormat ? CeleCislo : KodKusu;

    [Obsolete] public string GetFormatedCeleCislo() => FormatovaneCislo(false, true);

    #endregion

}

#region Exceptions

public class MLException : Exception
{
    public const string DATA_TRACE = "TRACE";
    public const string DATA_STATUS = "STATUS";

    public MLExceptionType ErrCode { get; private set; }

        /// <summary>
        /// The message text comes from the description of the code.
        /// </summary>
        public MLException( MLExceptionType ACode, Exception AInnerException = null ) : base(ACode.GetDescription(), AInnerException) {
            ErrCode = ACode;
        }

        /// <summary>
        /// The status is always stored in Data; the trace is stored only when one is given.
        /// </summary>
        public MLException( MLExceptionType ACode, string AStatus, string ATraceLog = null ) : this( ACode, (Exception)null ) {
            Data.Add(DATA_STATUS, AStatus);
            if (ATraceLog != null)
                Data.Add(DATA_TRACE, ATraceLog);
        }


    /// <summary>
    /// The status is appended directly, without a separator.
    /// </summary>
    public override string Message {
        get {
            var s = base.Message;
            if (Data.Contains(DATA_STATUS)) s += Data[DATA_STATUS]?.ToString();
                return s;
        }
    }

}


#endregion
