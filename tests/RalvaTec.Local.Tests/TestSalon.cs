using Microsoft.Data.Sqlite;
using RalvaTec.Local.Storage;
using RalvaTec.Local.Workforce;

namespace RalvaTec.Local.Tests;

/// <summary>A salon on a fresh temporary folder, opened through SalonStore as a caller does, with the owner set up and signed in.</summary>
sealed class TestSalon : IDisposable
{
    public const string OwnerName = "owner", OwnerPassword = "owner-pass-1";
    public LocalSession? Session;
    /// <summary>Holds the data folder and what restore and backups put beside it; removed on Dispose.</summary>
    public readonly string Root = Path.Combine(Path.GetTempPath(), "ralvatec-test-" + Guid.NewGuid().ToString("N"));
    public string Directory => Path.Combine(Root, "salon");
    public readonly SalonStore Store;

    public TestSalon(TimeProvider? clock = null, bool owner = true)
    {
        System.IO.Directory.CreateDirectory(Directory);
        Store = new SalonStore(Directory, () => Session, clock);
        if (!owner) return;
        Store.SetupOwner(OwnerName, OwnerPassword);
        Session = Store.SignIn(OwnerName, OwnerPassword).Session;
    }

    public string ConnectionString => new SqliteConnectionStringBuilder { DataSource = Path.Combine(Directory, "salon.db") }.ToString();

    /// <summary>Runs SQL straight on the database, for rows no job writes (controllers on beds, products) and for checks.</summary>
    public object? Sql(string sql, params (string Name, object? Value)[] values)
    {
        using var db = new SqliteConnection(ConnectionString);
        db.Open();
        using var c = db.CreateCommand();
        c.CommandText = sql;
        foreach (var (name, value) in values) c.Parameters.AddWithValue(name, value ?? DBNull.Value);
        return c.ExecuteScalar();
    }

    /// <summary>Puts controller <paramref name="uid"/> on beds 1 and 2 (channels 1 and 2), as the licensed catalogue would.</summary>
    public Guid ConfigureBeds(string uid = "UID1")
    {
        var controller = Guid.NewGuid();
        Sql("INSERT INTO assigned_controllers(id,model_id,name,connection_type,version,channels) VALUES($id,$model,'Controller','Usb','1',16);" +
            "INSERT INTO usb_controller_devices(controller_id,uid,payload) VALUES($id,$uid,'{}');" +
            "UPDATE beds SET controller_id=$id,channel=number WHERE number IN(1,2)", ("$id", controller.ToString()), ("$model", Guid.NewGuid().ToString()), ("$uid", uid));
        return controller;
    }

    public void Dispose()
    {
        SqliteConnection.ClearAllPools();
        try { System.IO.Directory.Delete(Root, true); } catch (IOException) { }
    }
}
