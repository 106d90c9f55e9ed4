/*
 * Exercises SalonStore through the TestSalon helper, which opens a store on a fresh temporary
 * folder. The tests cover schema creation and reopening, one-time owner setup and sign-in, and
 * remote customer reads gated by the owner's salon settings. Each test calls the store as a caller
 * would, then checks the results with raw SQL through salon.Sql.
 */
using RalvaTec.Contracts.Remote;
using RalvaTec.Local.Storage;

namespace RalvaTec.Local.Tests;

public class SalonStoreTests
{
    [Fact]
    public void FreshFolderGetsTheWholeSchemaAndReopeningKeepsIt()
    {
        using var salon = new TestSalon(owner: false);
        var installation = salon.Store.ReadInstallation();
        // A store that has never been paired reads empty server, token and key, and a null lease.
        Assert.Equal(("", "", "", null), (installation.Server, installation.DeviceToken, installation.PublicKey, installation.Lease));
        // The schema stamps SQLite's user_version with 22; the same check after reopening shows
        // that the second open runs no further upgrade.
        Assert.Equal(22L, salon.Sql("PRAGMA user_version"));
        Assert.Equal(16L, salon.Sql("SELECT count(*) FROM beds WHERE image_id IS NOT NULL"));
        var image = (string)salon.Sql("SELECT image_id FROM beds WHERE number=1")!;
        Assert.True(File.Exists(Path.Combine(salon.Directory, "images", "beds", image + ".png")));
        Assert.Equal("Minutes", salon.Sql("SELECT billing_mode FROM salon_settings"));
        var tables = salon.Sql("SELECT count(*) FROM sqlite_master WHERE type='table'");
        // A second SalonStore on the same folder, with a session supplier that returns null, must
        // keep the installation id and leave the table count unchanged.
        var reopened = new SalonStore(salon.Directory, () => null);
        Assert.Equal(installation.Id, reopened.ReadInstallation().Id);
        Assert.Equal(tables, salon.Sql("SELECT count(*) FROM sqlite_master WHERE type='table'"));
        Assert.Equal(22L, salon.Sql("PRAGMA user_version"));
    }

    [Fact]
    public void OwnerIsSetUpOnceAndSignsIn()
    {
        using var salon = new TestSalon(owner: false);
        // The password rule is enforced before any owner exists, so "short" fails without creating
        // a row.
        Assert.Equal("EmployeePasswordRules", Assert.Throws<ClientException>(() => salon.Store.SetupOwner("owner", "short")).Code);
        salon.Store.SetupOwner(" Owner ", TestSalon.OwnerPassword);
        Assert.Equal("OwnerExists", Assert.Throws<ClientException>(() => salon.Store.SetupOwner("other", TestSalon.OwnerPassword)).Code);
        Assert.Equal(1L, salon.Sql("SELECT count(*) FROM customers WHERE owner_account_id=1 AND is_owner=1"));
        // Signing in as "OWNER" after setting up " Owner " shows the name is trimmed and matched
        // case-insensitively, while Actor keeps the stored casing.
        var owner = salon.Store.SignIn("OWNER", TestSalon.OwnerPassword).Session!;
        Assert.Equal((null, "Owner", true), (owner.EmployeeId, owner.Actor, owner.IsOwner));
        // A wrong password and an unknown user give the same code, so the reply does not reveal
        // which usernames exist.
        Assert.Equal("InvalidCredentials", salon.Store.SignIn("owner", "wrong-password").ErrorCode);
        Assert.Equal("InvalidCredentials", salon.Store.SignIn("nobody", TestSalon.OwnerPassword).ErrorCode);
    }

    [Fact]
    public void RemoteCustomerReadFollowsTheOwnersSettings()
    {
        using var salon = new TestSalon();
        var customer = Guid.Parse((string)salon.Sql("SELECT id FROM customers WHERE owner_account_id=1")!);
        var read = new OwnerCustomerJob(Guid.NewGuid(), "owner@salon.test", "read", customer);
        // With default settings even a well-formed read is refused; the three refusals that follow
        // are enabled with access "none", a mismatched owner email, and an action other than read.
        Assert.Equal("Refused", salon.Store.ExecuteRemoteData(read, DateTimeOffset.UtcNow).Status);
        var settings = salon.Store.Beds.SalonConfiguration;
        settings.Save(settings.Read() with { RemoteOwnerEnabled = true, RemoteOwnerEmail = "owner@salon.test", RemoteDataAccess = "none" }, "owner");
        Assert.Equal("Refused", salon.Store.ExecuteRemoteData(read, DateTimeOffset.UtcNow).Status);
        settings.Save(settings.Read() with { RemoteDataAccess = "read" }, "owner");
        Assert.Equal("Refused", salon.Store.ExecuteRemoteData(read with { OwnerEmail = "other@salon.test" }, DateTimeOffset.UtcNow).Status);
        Assert.Equal("Unsupported", salon.Store.ExecuteRemoteData(read with { Action = "delete" }, DateTimeOffset.UtcNow).Status);
        var result = salon.Store.ExecuteRemoteData(read, DateTimeOffset.UtcNow);
        Assert.Equal("Done", result.Status);
        Assert.Equal(customer, result.Customer!.Value.GetProperty("id").GetGuid());
        // A customer id with no row gives CustomerChanged rather than Refused.
        Assert.Equal("CustomerChanged", salon.Store.ExecuteRemoteData(read with { CustomerId = Guid.NewGuid() }, DateTimeOffset.UtcNow).Status);
    }
}
