/*
 * The base of the SQLite providers: a connection to the database file named in the config, and
 * the tables they use, created by MigrateDB where they are missing.
 */
using Microsoft.Data.Sqlite;
using System;
using System.Collections.Generic;

namespace PGS325CL.Provider
{
  /// <summary>
  /// Providers inherit from it; each Execute or Query opens its own connection and closes it when
  /// done, so no connection is shared between calls.
  /// </summary>
  public class DataAccess : BizObject
  {
    const string schema = @"
      CREATE TABLE IF NOT EXISTS users(name TEXT PRIMARY KEY, salt TEXT NOT NULL, hash TEXT NOT NULL, permissions TEXT NOT NULL);
      CREATE TABLE IF NOT EXISTS logins(token TEXT PRIMARY KEY, name TEXT NOT NULL, expires INTEGER NOT NULL);
      CREATE TABLE IF NOT EXISTS licenses(guid TEXT PRIMARY KEY, request TEXT, license TEXT, updated_by TEXT);
      CREATE TABLE IF NOT EXISTS controllers(mac TEXT PRIMARY KEY, ip TEXT NOT NULL, device_id INTEGER NOT NULL,
        scan_ultrasonic INTEGER NOT NULL, updated_by TEXT);
      CREATE TABLE IF NOT EXISTS sensors(node_mac TEXT NOT NULL, line_no INTEGER NOT NULL, code INTEGER NOT NULL,
        online INTEGER NOT NULL, state INTEGER NOT NULL, is_private INTEGER NOT NULL DEFAULT 0, updated_by TEXT,
        online_at TEXT, PRIMARY KEY(node_mac, line_no, code));
      CREATE TABLE IF NOT EXISTS screens(node_mac TEXT NOT NULL, code INTEGER NOT NULL, PRIMARY KEY(node_mac, code));";

    /// <summary>
    /// Creates any missing table, then adds the configured admin with admin permissions, but only
    /// when AdminUser is set and the users table is empty; the password is stored hashed with a
    /// fresh random salt.
    /// </summary>
    public void MigrateDB()
    {
      Execute(schema);
      var admin = Config.agentConfig.AdminUser;
      if (admin != "" && Query("SELECT name FROM users", r => r.GetString(0)).Count == 0)
      {
        var salt = Guid.NewGuid().ToString("N");
        Execute("INSERT INTO users(name, salt, hash, permissions) VALUES(@name, @salt, @hash, 'admin')",
          ("@name", admin), ("@salt", salt), ("@hash", SQLiteUserProvider.Hash(salt, Config.agentConfig.AdminPassword)));
      }
    }

    /// <summary>
    /// DBFile is read on each call, so a reloaded config takes effect on the next connection.
    /// </summary>
    protected static SqliteConnection Open()
    {
      var connection = new SqliteConnection(new SqliteConnectionStringBuilder { DataSource = Config.agentConfig.DBFile }.ToString());
      connection.Open();
      return connection;
    }

    static SqliteCommand Command(SqliteConnection connection, string sql, (string name, object? value)[] args)
    {
      var command = connection.CreateCommand();
      command.CommandText = sql;
      foreach (var (name, value) in args)
        command.Parameters.AddWithValue(name, value ?? DBNull.Value);
      return command;
    }

    /// <summary>
    /// Returns the number of rows changed.
    /// </summary>
    protected static int Execute(string sql, params (string name, object? value)[] args)
    {
      using (var connection = Open())
        return Command(connection, sql, args).ExecuteNonQuery();
    }

    /// <summary>
    /// Maps every row through read while the connection is still open and returns the list, which
    /// is empty when nothing matches.
    /// </summary>
    protected static List<T> Query<T>(string sql, Func<SqliteDataReader, T> read, params (string name, object? value)[] args)
    {
      var rows = new List<T>();
      using (var connection = Open())
      using (var reader = Command(connection, sql, args).ExecuteReader())
        while (reader.Read())
          rows.Add(read(reader));
      return rows;
    }
  }
}
