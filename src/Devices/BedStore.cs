/*
 * Gives bed code the salon configuration store, which shares the session, and caches the cloud's
 * controller catalogue.
 */
using Microsoft.Data.Sqlite;
using RalvaTec.Contracts.Management;
using RalvaTec.Local.Settings;
using RalvaTec.Local.Workforce;

namespace RalvaTec.Local.Devices;
public sealed class BedStore(string connectionString, Func<LocalSession?>? session)
{
    // The session goes on so an owner can change the remote settings.
    public SalonConfigurationStore SalonConfiguration { get; } = new(connectionString, session);
    /// <summary>
    /// Replaces the cached controller models and stamps bed_configuration.catalog_updated_at.
    /// </summary>
    public void CacheCatalog(IReadOnlyList<AvailableController> models)
    {
        // The delete, the inserts and the timestamp share one transaction, so a failure keeps the
        // previous catalogue and timestamp.
        using var db=new SqliteConnection(connectionString);db.Open();using var tx=db.BeginTransaction();using var c=db.CreateCommand();c.Transaction=tx;
        // Clearing first drops models that are absent from the new list.
        c.CommandText="DELETE FROM controller_catalog";c.ExecuteNonQuery();
        // Duplicate ids in the list keep the last one.
        c.CommandText="INSERT OR REPLACE INTO controller_catalog(id,payload) VALUES($id,$payload)";
        foreach(var model in models){c.Parameters.Clear();c.Parameters.AddWithValue("$id",model.Id.ToString());c.Parameters.AddWithValue("$payload",System.Text.Json.JsonSerializer.Serialize(model));c.ExecuteNonQuery();}
        // An empty list still clears the catalogue and stamps the UTC time.
        c.Parameters.Clear();c.CommandText="UPDATE bed_configuration SET catalog_updated_at=$now WHERE singleton=1";c.Parameters.AddWithValue("$now",DateTimeOffset.UtcNow.ToString("O"));c.ExecuteNonQuery();tx.Commit();
    }
}
