/*
 * Wraps one SQLite async connection behind a shared instance that is created on first use. Init
 * must run before the other members: it creates the data directory, opens the connection with
 * Constants.Flags and creates the tables for every stored record type. Disconnect closes the
 * connection and clears it so Init can open it again. Generic helpers read, count, save and delete
 * cBaseSqlTable records, and ClearTablesAsync deletes groups of tables chosen by ClearTableType
 * flags, some only for one RefStaj value.
 */
#nullable disable

using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using SQLite;
using TorteFen;
using QuadeTec.Model;
using System.Collections;
using System.Linq.Expressions;
using QuadeTecCommon;

/**************

  Databáze SQLite
  ================

***************/

namespace QuadeTec
{
  public class SQLdatabase
  {
    /// <summary>
    /// Each basic value is a separate bit so values can be combined; the last three are unions,
    /// e.g. Odeslani = 0x04 | 0x08 | 0x10 = 0x1C.
    /// </summary>
    [Flags]
    public enum ClearTableType
    {
      Ciselniky    = 0x0001,
      Logistika    = 0x0002,
      Kontrola     = 0x0004,
      KontrolaPol  = 0x0008,
      Zvirata      = 0x0010,
      Hzop         = 0x0020,

      // Jen pro nastaveni
      Service       = 0x0080,

      // Jen pro sestaveni
      Databaze     = Service | Ciselniky | Logistika,
      Odeslani     = Kontrola | KontrolaPol | Zvirata,
      Kooperace    = Kontrola | KontrolaPol | Hzop
    }

    private static SQLdatabase __Current = null;

    SQLiteAsyncConnection FDataConnection;

    /// <summary>
    /// Created on first access and reused afterwards, so all callers share one connection.
    /// </summary>
    public static SQLdatabase Current => __Current ??= new();

    // Init/Disconnect
    public Boolean Initialized => FDataConnection != null;

    /// <summary>
    /// Does nothing once connected, so calling it again is harmless. CreateTableAsync creates a
    /// missing table and adds missing columns to an existing one.
    /// </summary>
    public async Task Init()
    {
      if (!Initialized)
      {
        Directory.CreateDirectory(Constants.DatabasePath);

        FDataConnection = CreateConnection(Constants.DatabaseFilePath);

        await CreateTables(FDataConnection);
      }
    }

    /// <summary>
    /// Resetting the field makes Initialized false, which lets a later Init open a new connection.
    /// </summary>
    public async Task Disconnect()
    {
      if (Initialized)
      {
        await FDataConnection.CloseAsync();
        FDataConnection = null;
      }
    }

    // Database helpers
    SQLiteAsyncConnection CreateConnection(String ADatabasePath) => new(ADatabasePath, Constants.Flags, true);

    /// <summary>
    /// Each record class needs its own call here, otherwise its table is never created.
    /// </summary>
    async Task CreateTables(SQLiteAsyncConnection AConnection)
    {
      await AConnection.CreateTableAsync<dbNastaveni>();

      // Ciselniky
      await AConnection.CreateTableAsync<dbStaj>();
      await AConnection.CreateTableAsync<dbZvire>();
      await AConnection.CreateTableAsync<dbKontrola>();     // POUZE staženo!
      await AConnection.CreateTableAsync<dbKontrolaPol>();  // POUZE staženo!
      await AConnection.CreateTableAsync<dbPrepisy>();
      await AConnection.CreateTableAsync<dbHzop>();
      await AConnection.CreateTableAsync<dbSvozovaMista>();
      await AConnection.CreateTableAsync<dbSvozPozadavky>();
    }

    // Database functions
    public Task<Int32> BackupDatabaseAsync(String APath) => FDataConnection.ExecuteAsync($"vacuum into '{Path.Combine(APath, $"{DateTime.Now:yyyyMMddHHmmss}_bck.db3").Replace("'", "''")}'");

    /// <summary>
    /// Rebuilds the database file to reclaim space left by deleted rows.
    /// </summary>
    public Task VacuumDatabase() => FDataConnection.ExecuteAsync("vacuum");


    // Table functions
    public Task<Int32> ClearTableAsync<T>() where T : cBaseSqlTable, new() => FDataConnection.DeleteAllAsync<T>();

    /// <summary>
    /// A null condition empties the whole table. Otherwise matching rows are loaded and deleted one
    /// by one, and only deletes that remove exactly one row are counted.
    /// </summary>
    async Task<Int32> ClearTableAsync<T>(Expression<Func<T, Boolean>> ACondition) where T : cBaseSqlTable, new()
    {
      if (ACondition == null)
        return await FDataConnection.DeleteAllAsync<T>();
      else
      {
        int iCount = 0;

        foreach (T rec in await GetTableAsync(ACondition))
          if (await DeleteRecordAsync(rec))
            iCount++;

        return iCount;
      }
    }

    /// <summary>
    /// Runs raw SQL and maps result columns to properties of T by name.
    /// </summary>
    public Task<List<T>> QueryAsync<T>(String AQuery) where T : new() => FDataConnection.QueryAsync<T>(AQuery);

    public Task<List<T>> GetTableAsync<T>() where T : cBaseSqlTable, new() => FDataConnection.Table<T>().ToListAsync();

    /// <summary>
    /// The null ordering is cast to Func&lt;T, Object&gt; so the call resolves to the overload
    /// below with U = Object.
    /// </summary>
    public Task<List<T>> GetTableAsync<T>(Expression<Func<T, Boolean>> ACondition) where T : cBaseSqlTable, new() => GetTableAsync(ACondition, (Func<T, Object>)null);

    Task<List<T>> GetTableAsync<T, U>(Expression<Func<T, Boolean>> ACondition, Func<T, U> AOrder) where T : cBaseSqlTable, new()
    {
      AsyncTableQuery<T> query = FDataConnection.Table<T>().Where(ACondition);

      // Ordering is applied only when a key selector is given; otherwise rows come back in the
      // database's order.
      if (AOrder != null)
        query = query.OrderBy(x => AOrder(x));

      return query.ToListAsync();
    }

    /// <summary>
    /// Returns null when no row has the given ID.
    /// </summary>
    public Task<T> GetRecordAsync<T>(Int64 AId) where T : cBaseSqlTable, new() => FDataConnection.Table<T>().Where(i => i.ID == AId).FirstOrDefaultAsync();

    public Task<Int32> GetRecordsCountAsync<T>(String ASqlWhere = null) where T : cBaseSqlTable, new() => GetRecordsCountAsync(typeof(T), ASqlWhere);
    /// <summary>
    /// Looks up the mapped table name for the type and appends the optional filter text through
    /// ToSQLWhereIfNotEmpty with a " where " prefix.
    /// </summary>
    public async Task<Int32> GetRecordsCountAsync(Type ATableType, String ASqlWhere = null)
    {
      TableMapping mapping = await FDataConnection?.GetMappingAsync(ATableType);

      return await GetScalarAsync<Int32>($"select count(*) from {mapping?.TableName} {ASqlWhere.ToSQLWhereIfNotEmpty(" where ")}");
    }

    /// <summary>
    /// sqlite-net deletes by primary key, so the result is true only when exactly one row was
    /// removed.
    /// </summary>
    public async Task<Boolean> DeleteRecordAsync<T>(T ARecord) => await FDataConnection.DeleteAsync(ARecord) == 1;

    /// <summary>
    /// Updates when ID &gt; 0 and AIsNew is not true, otherwise inserts: ID 7 with AIsNew null
    /// updates, ID 7 with AIsNew true inserts, ID 0 inserts. An update matching no row returns 0,
    /// so the result is false.
    /// </summary>
    public async Task<Boolean> SaveRecordAsync<T>(T ARecord, Boolean? AIsNew = null) where T : cBaseSqlTable
    {
      int iPoc = -1;

      if ((ARecord.ID > 0) && !(AIsNew ?? false))
        iPoc = await FDataConnection.UpdateAsync(ARecord);
      else
        iPoc = await FDataConnection.InsertAsync(ARecord);

      return iPoc == 1;
    }

    /// <summary>
    /// Items that are not cBaseSqlTable are skipped. New and existing records go to separate insert
    /// and update calls, each in its own transaction when requested. For example, three new and two
    /// existing records give 3 + 2 = 5 if all succeed.
    /// </summary>
    public async Task<Int32> SaveAllAsync(IEnumerable ARecords, Boolean ARunInTransaction = true)
    {
      Int32 result = 0;

      if (ARecords.OfType<cBaseSqlTable>().Any(x => x.JeNovy))
        result += await FDataConnection.InsertAllAsync(ARecords.OfType<cBaseSqlTable>().Where(x => x.JeNovy), ARunInTransaction);
      if (ARecords.OfType<cBaseSqlTable>().Any(x => !x.JeNovy))
        result += await FDataConnection.UpdateAllAsync(ARecords.OfType<cBaseSqlTable>().Where(x => !x.JeNovy), ARunInTransaction);

      return result;
    }

    /// <summary>
    /// Inserts every item regardless of JeNovy.
    /// </summary>
    public Task<Int32> InsertAllAsync(IEnumerable ARecords, Boolean ARunInTransaction = true) => FDataConnection.InsertAllAsync(ARecords, ARunInTransaction);


    // Query functions
    public Task<T> GetScalarAsync<T>(String AQuery) => FDataConnection?.ExecuteScalarAsync<T>(AQuery);

    /// <summary>
    /// Returns the number of rows the statement changed.
    /// </summary>
    public Task<Int32> ExecuteQueryAsync(String AQuery) => FDataConnection.ExecuteAsync(AQuery);

    /// <summary>
    /// Each flag is checked on its own. Service, Ciselniky and Logistika empty whole tables
    /// whatever ARefStaj is. The other flags delete only rows with that RefStaj, and they do
    /// nothing when ARefStaj is null. For example, Odeslani with ARefStaj 12 deletes the
    /// KontrolaPol, Prepisy, Kontrola and Zvirata rows for stable 12.
    /// </summary>
    public async Task ClearTablesAsync(Int64? ARefStaj, ClearTableType ATyp)
    {
      // Service
      if (ATyp.HasFlag(ClearTableType.Service))
      {
        // Service empties every stable-dependent table completely, not just one stable's rows.
        await ClearTableAsync<dbZvire>();
        await ClearTableAsync<dbKontrola>();
        await ClearTableAsync<dbKontrolaPol>();
        await ClearTableAsync<dbPrepisy>();
        await ClearTableAsync<dbHzop>();
      }

      // Číselníky
      if (ATyp.HasFlag(ClearTableType.Ciselniky))
      {
        await ClearTableAsync<dbStaj>();
        await ClearTableAsync<dbSvozovaMista>();
      }

      // Logistika
      if (ATyp.HasFlag(ClearTableType.Logistika))
        await ClearTableAsync<dbSvozPozadavky>();

      // Služba (závisející na stáji)
      if (ARefStaj != null)
      {
        // Kontrola - pololetí
        if (ATyp.HasFlag(ClearTableType.KontrolaPol))
          await FDataConnection.ExecuteAsync($"delete from KontrolaPol where RefStaj = {ARefStaj}");

        // Kontrola
        if (ATyp.HasFlag(ClearTableType.Kontrola))
        {
          // The Kontrola flag also removes the stable's Prepisy rows. These raw statements use
          // table names directly, so the names must match the ones the record classes map to.
          await FDataConnection.ExecuteAsync($"delete from Prepisy where RefStaj = {ARefStaj}");
          await FDataConnection.ExecuteAsync($"delete from Kontrola where RefStaj = {ARefStaj}");
        }

        // HZOP
        if (ATyp.HasFlag(ClearTableType.Hzop))
          await FDataConnection.ExecuteAsync($"delete from HZOP where RefStaj = {ARefStaj}");

        // Zvířata
        if (ATyp.HasFlag(ClearTableType.Zvirata))
          await FDataConnection.ExecuteAsync($"delete from Zvirata where RefStaj = {ARefStaj}");
      }
    }
  }
}
