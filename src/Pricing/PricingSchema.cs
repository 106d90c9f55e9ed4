/*
 * Creates the pricing tables when they are missing and sets the database schema version to 6.
 */
using Microsoft.Data.Sqlite;
namespace RalvaTec.Local.Pricing;
/// <summary>
/// The CHECK limits configuration to a single row, which INSERT OR IGNORE seeds at revision 1 and
/// leaves unchanged when it already exists.
/// </summary>
internal static class PricingSchema { public static void Ensure(SqliteConnection db){using var c=db.CreateCommand();c.CommandText="CREATE TABLE IF NOT EXISTS pricing_configuration(singleton INTEGER PRIMARY KEY CHECK(singleton=1),revision INTEGER NOT NULL,payload TEXT);\nINSERT OR IGNORE INTO pricing_configuration(singleton,revision) VALUES(1,1);\nCREATE TABLE IF NOT EXISTS pricing_events(id INTEGER PRIMARY KEY,actor TEXT NOT NULL,occurred_at TEXT NOT NULL,before_payload TEXT,after_payload TEXT NOT NULL);\nPRAGMA user_version=6;";c.ExecuteNonQuery();}}
