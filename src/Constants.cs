/*
 * Holds app-wide constants and two extension helpers: the SQLite file name and open flags, date,
 * time and number format strings, intent and query keys, user-facing message texts, and the
 * database location under the MAUI app data directory. TranslateMessage maps an MLException's
 * ErrCode to a message shown to the user. ConvertForSend turns stored dbSvozPozadavky records into
 * MLSvozPozadavek objects for sending.
 */
using SQLite;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using QuadeTec.Model;
using QuadeTecCommon;

namespace QuadeTec
{
  public static class Constants
  {
    public const String cDatabaseFilename = "QuadeTec.db3";
    /// <summary>
    /// These flags are passed by SQLdatabase.CreateConnection to every connection it opens, so the
    /// database file is created on the first Init.
    /// </summary>
    public const SQLiteOpenFlags Flags = // open the database in read/write mode
        SQLiteOpenFlags.ReadWrite |
        // create the database if it doesn't exist
        SQLiteOpenFlags.Create |
        // enable multi-threaded database access
        SQLiteOpenFlags.SharedCache;

    // Intent message keys
    public const String CW_BARCODE_DEFAULT_BROADCAST_NAME = "com.scanner.broadcast";
    public const String CW_DEFAULT_BROADCAST_KEY = "data";
    public const String cDateFormat = "dd.MM.yyyy";
    public const String cTimeFormat = "HH:mm";
    /// <summary>
    /// Built at compile time from the two formats above, giving "dd.MM.yyyy HH:mm", so changing
    /// either part also changes this one.
    /// </summary>
    public const String cDateTimeFormat = $"{cDateFormat} {cTimeFormat}";
    /// <summary>
    /// The space is a literal character, not the culture's group separator, so grouping is fixed
    /// after the last three digits: 12345 formats as "12 345" in any culture.
    /// </summary>
    public const String cNumFormat = "# ##0";
    public const String cPrazdneMisto = " --- XXX ---";
    /// <summary>
    /// The {0} placeholder must be filled with string.Format before the text is shown.
    /// </summary>
    public const String cWarnZvireVyrazenoFmt = "Zvíře bylo vyřazeno ({0})! Opravdu smazat předchozí záznam?";
    public const String cErrOtevreniStaraKontrola = "Kontrola je starší než 20 dní a nelze ji otevřít!";
    public const String cHesloKonfigurace = "quadetec";

    // Intent message keys
    public const String cKeyPress = "KeyPress";

    // Query keys
    public const String cQueryParamsDict = "ParamsDict";
    public const String cQueryDetail = "Detail";
    public const String cQueryStaj = "Staj"; 
    public const String cQueryVzorek = "Vzorek"; 
    public const String cQueryKontrola = "Kontrola"; 
    public const String cQueryKontrolaPol = "KontrolaPol"; 
    public const String cQueryZvirata = "Zvirata"; 
    public const String cQuerySvozModZobrazeni = "SvozModZobrazeni"; 
    public const String cQuerySvozObjednane = "SvozObjednane"; 
    public const String cQueryNastaveni = "Nastaveni"; 
    public const String cQueryReadOnly = "ReadOnly"; 

    /// <summary>
    /// Read on every access rather than cached; SQLdatabase.Init creates this directory before
    /// opening DatabaseFilePath inside it.
    /// </summary>
    public static String DatabasePath { get { return Microsoft.Maui.Storage.FileSystem.AppDataDirectory; } }
    public static String DatabaseFilePath { get { return Path.Combine(DatabasePath, cDatabaseFilename); } }


    // Vyhledani ID (dojirna)
    public const String cDojirnaHledaniMsgObo = "OBO";
    public const String cDojirnaHledaniMsgBaz = "BAZEN";
    public const String cDojirnaHledaniMsgErrNone = "???";
    public const String cDojirnaHledaniMsgErrSpojene = "SPOJENÉ:";
    public const String cDojirnaHledaniMsgErrDupl = "DUPLICITA:";
    public const String cDojirnaHledaniMsgNewBaz = "NOVÝ:";
    public const String cDojirnaHledaniMsgNew = "NOVÁ:";

    // Obecné pojmenování
    public const String cKontrolyExportString = "QuadeTec export kontroly stáje";
    
    /// <summary>
    /// Three communication cases add ex.Data["STATUS"] to the text, and a missing key is written as
    /// empty text. Any ErrCode not listed returns null, so callers need their own fallback text.
    /// </summary>
    public static String TranslateMessage(this MLException ex)
    {
      switch (ex.ErrCode)
      {
        case MLExceptionType.Comm_General:
          return $"Chyba komunikace! {ex.Data["STATUS"]}";
        case MLExceptionType.Comm_ResponseCorrupted:
          return $"Prázdná nebo poškozená odpověď!";
        case MLExceptionType.Comm_StatusError:
          return $"SERVER: {ex.Data["STATUS"]}";
        case MLExceptionType.Comm_StatusUnknown:
          return $"Neznámá odpověď serveru! {ex.Data["STATUS"]}";
        case MLExceptionType.Data_StructureMismatch:
          return $"Chybná struktura odpovědi!";
        case MLExceptionType.Data_CountMismatch:
          return $"Počet záznamů staženého seznamu neodpovídá deklarovanému počtu!";
        case MLExceptionType.Data_Empty:
          return $"Stažená data jsou prázdná!";
        case MLExceptionType.Result_Deserialization:
          return $"Nastala chyba při čtení dat!";
        case MLExceptionType.Result_NoData:
          return $"Data nejsou dostupná, pravděpodobně zatím nebyla kontrola zpracována!";
        default:
          return null;
      }
    }

    /// <summary>
    /// Projects each record through AsMLSvozPozadavek into a new list in the same order; an empty
    /// input gives an empty list.
    /// </summary>
    public static List<MLSvozPozadavek> ConvertForSend(this List<dbSvozPozadavky> list) => new List<MLSvozPozadavek>(list.Select(x => x.AsMLSvozPozadavek()));
  }
}
