// A short tour of RalvaTec.Local: opens a salon data folder and walks a few jobs through the real stores.
// Usage: dotnet run --project examples/SalonTour -- <data folder> [--cloud http://127.0.0.1:5080]
using Microsoft.Data.Sqlite;
using RalvaTec.Local.Checkout;
using RalvaTec.Local.Licensing;
using RalvaTec.Local.Storage;
using RalvaTec.Local.Workforce;

// Exactly one argument, or three with "--cloud" in the middle, is accepted. For example, "folder
// --cloud URL" passes, while two arguments or "folder --x URL" print the usage line and exit with
// code 2.
if (args.Length is not (1 or 3) || args.Length == 3 && args[1] != "--cloud")
{
    Console.Error.WriteLine("usage: SalonTour <data folder> [--cloud URL]");
    return 2;
}
// Every store reads the session through the lambda at each call, so reassigning this variable
// later changes who the stores act for without rebuilding them.
LocalSession? session = null;
var store = new SalonStore(args[0], () => session);
Console.WriteLine($"Installation {store.ReadInstallation().Id}");

// On a rerun, any existing account makes SetupOwner throw OwnerExists, which is caught here so the
// tour can run repeatedly on the same folder.
try { store.SetupOwner("owner", "owner-pass-1"); Console.WriteLine("Owner account created"); }
catch (ClientException e) when (e.Code == "OwnerExists") { Console.WriteLine("Owner account already set up"); }
var owner = store.SignIn("owner", "owner-pass-1").Session!;
session = owner;
Console.WriteLine($"Signed in as {owner.Actor}, owner: {owner.IsOwner}");

var hours = store.Workforce.ReadHours();
// The revision read just before is handed back with seven new days, numbered 0 to 6, each built
// from the same values.
store.Workforce.SaveHours(new OpeningWeek(hours.Revision, [.. Enumerable.Range(0, 7).Select(day => new OpeningDay(day, false, 0, 1439, 2, 720))]));
Console.WriteLine($"Opening hours saved, revision {store.Workforce.ReadHours().Revision}; next scheduled backup {store.Backup.NextScheduled(DateTime.Now)?.ToString() ?? "none"}");

// Anna is created only when no employee already has that username, so reruns add no second
// account.
if (!store.Workforce.List().Any(e => e.Username == "anna"))
    store.Workforce.SaveEmployee(null, 0, new EmployeeInput("Anna Smith", "anna", "", "", true, "anna-pass-1"));
var anna = store.SignIn("anna", "anna-pass-1");
Console.WriteLine($"Employee signed in: {anna.Session?.Actor ?? anna.ErrorCode}");
session = anna.Session;
var entry = store.Workforce.StartCurrentWork("Overtime");
Console.WriteLine($"Attendance {entry} started; ended: {store.Workforce.EndCurrentWork()}");
session = owner;

var pricing = store.Pricing.Read();
// This needs at least one permanent offer, and it edits a copy of the first one.
var offer = pricing.Permanent[0] with { Enabled = true, PayMinor = 1000, Credit = 30 };
// The permanent offers are replaced by that single edited offer.
store.Pricing.Save(pricing with { MinuteRate = 100, Permanent = [offer] }, owner.Actor);
Console.WriteLine($"Minute rate {store.Pricing.Read().MinuteRate} {pricing.Currency}; offer: {offer.Credit} minutes for {offer.PayMinor}");

Guid ownerCustomer;
using (var db = new SqliteConnection(store.ConnectionString))
using (var command = db.CreateCommand())
{
    db.Open();
    command.CommandText = "SELECT id FROM customers WHERE owner_account_id=1";
    // SetupOwner creates the owner account with id 1 together with its customer, so this row is
    // that customer; its id is stored as text.
    ownerCustomer = Guid.Parse((string)command.ExecuteScalar()!);
}
List<CartItem> cart = [new(CartItemKind.Offer, offer.Id)];
var quote = store.Checkout.Quote(ownerCustomer, cart, false);
// Payment reuses the quote's token, the same cart and the same credit choice, and hands over
// exactly the quoted amount, so no change is due.
var receipt = store.Checkout.Pay(new CheckoutRequest(Guid.NewGuid(), ownerCustomer, cart, false, quote.Token, PaymentMethod.Card, quote.DueMinor));
Console.WriteLine($"Checked out the offer for the owner: paid {receipt.DueMinor} {receipt.Currency}, balance now {receipt.BalanceAfterUnits} minutes");

var today = DateOnly.FromDateTime(DateTime.Now);
var statistics = store.Statistics.Read(today.AddDays(-30), today);
Console.WriteLine($"Statistics: {statistics.Beds.Count} beds, {statistics.ActiveCustomers} active customers, {statistics.Employees} employees");

var csv = store.Backup.ExportCustomersCsv();
// The first line is taken as a header: a header plus three rows gives 3.
Console.WriteLine($"Customer CSV: {csv.Split('\n', StringSplitOptions.RemoveEmptyEntries).Length - 1} customers");

store.Backup.ExportRecoveryKey();
store.Backup.ConfirmRecoveryKeyExport();
var backup = await store.Backup.RunAsync(manual: true);
Console.WriteLine($"Manual backup: {backup.PendingFile ?? backup.Error}");

if (args.Length == 3)
{
    var cloud = new CloudLicenseClient(store);
    await cloud.TestConnectionAsync(args[2]);
    // If the connection test throws, the exception is not caught and the program stops here; only
    // activation refusals are caught below.
    Console.WriteLine($"Cloud connection test passed: {args[2]}");
    try { await cloud.ActivateAsync(args[2], "DEMO-CODE"); }
    catch (ClientException e) { Console.WriteLine($"Activation refused: {e.Code}"); }
}
return 0;
