/*
 * Creates and seeds the local SQLite schema for beds, assigned controllers, bed images and device
 * events, and declares the records that carry bed data. Ensure runs in one transaction. It creates
 * the tables, seeds the configuration row and the 16 beds, and stores the embedded default image
 * on disk under its hash. It then gives that image to every bed once, guarded by an event record.
 */
using System.Security.Cryptography;
using Microsoft.Data.Sqlite;
using RalvaTec.Contracts.Management;

namespace RalvaTec.Local.Devices;
/// <summary>
/// A bed counts as active only when it has both a controller and a channel, matching the table's
/// both-null-or-both-set check.
/// </summary>
public sealed record LocalBed(int Number, string Name, Guid? ControllerId, int? Channel, string? ImageId){public bool Active=>ControllerId is not null && Channel is not null;}
public sealed record BedImage(string Id,DateTimeOffset CreatedAt);
public sealed record BedSnapshot(IReadOnlyList<AssignedController> Controllers,IReadOnlyList<LocalBed> Beds,IReadOnlyList<AvailableController> Models,DateTimeOffset? CatalogUpdatedAt,long Revision,int ChannelLimit);
internal static class BedSchema{
 public static void Ensure(SqliteConnection db,string directory){
  using var tx=db.BeginTransaction();
  using var c=db.CreateCommand();
  c.Transaction=tx;
  c.CommandText="CREATE TABLE IF NOT EXISTS controller_catalog(id TEXT PRIMARY KEY,payload TEXT NOT NULL);\n"+"CREATE TABLE IF NOT EXISTS bed_configuration(singleton INTEGER PRIMARY KEY CHECK(singleton=1),revision INTEGER NOT NULL,catalog_updated_at TEXT);\nINSERT OR IGNORE INTO bed_configuration(singleton,revision) VALUES(1,1);\n"+"CREATE TABLE IF NOT EXISTS assigned_controllers(number INTEGER PRIMARY KEY AUTOINCREMENT,id TEXT NOT NULL UNIQUE,model_id TEXT NOT NULL,\n"+"    name TEXT NOT NULL,connection_type TEXT NOT NULL,version TEXT NOT NULL,channels INTEGER NOT NULL CHECK(channels BETWEEN 1 AND 16),removed INTEGER NOT NULL DEFAULT 0);\n"+"CREATE TABLE IF NOT EXISTS usb_controller_devices(controller_id TEXT PRIMARY KEY REFERENCES assigned_controllers(id),\n"+"    uid TEXT NOT NULL UNIQUE,payload TEXT NOT NULL);\n"+"CREATE TABLE IF NOT EXISTS bed_images(id TEXT PRIMARY KEY,created_at TEXT NOT NULL,created_by TEXT NOT NULL);\n"+"CREATE TABLE IF NOT EXISTS beds(number INTEGER PRIMARY KEY CHECK(number BETWEEN 1 AND 16),name TEXT NOT NULL,controller_id TEXT REFERENCES assigned_controllers(id),\n"+"    channel INTEGER,image_id TEXT REFERENCES bed_images(id),CHECK((controller_id IS NULL AND channel IS NULL) OR (controller_id IS NOT NULL AND channel BETWEEN 1 AND 16)));\n"+"CREATE UNIQUE INDEX IF NOT EXISTS bed_channel_unique ON beds(controller_id,channel) WHERE controller_id IS NOT NULL;\n"+"CREATE TABLE IF NOT EXISTS device_events(id INTEGER PRIMARY KEY,action TEXT NOT NULL,actor TEXT NOT NULL,occurred_at TEXT NOT NULL,details TEXT NOT NULL);\nPRAGMA user_version=5;";
  c.ExecuteNonQuery();
  // INSERT OR IGNORE keeps beds that already exist, so renamed beds survive later runs. Bed 3, for
  // example, is seeded only once as "Bed 3".
  for(var i=1;i<=16;i++){c.CommandText="INSERT OR IGNORE INTO beds(number,name) VALUES($number,$name)";c.Parameters.Clear();c.Parameters.AddWithValue("$number",i);c.Parameters.AddWithValue("$name","Bed "+i);c.ExecuteNonQuery();}
  using var source=typeof(BedSchema).Assembly.GetManifestResourceStream("RalvaTec.DefaultBed.png")??throw new InvalidOperationException("Default bed image is missing.");
  using var m=new MemoryStream();source.CopyTo(m);var bytes=m.ToArray();var id=Convert.ToHexString(SHA256.HashData(bytes)).ToLowerInvariant();
  // The file name is the content hash, so identical bytes reuse one file. Writing to a temp file
  // and then moving it means the existence check never finds a half-written image.
  var dir=Path.Combine(directory,"images","beds");Directory.CreateDirectory(dir);var path=Path.Combine(dir,id+".png");if(!File.Exists(path)){var temp=path+".tmp";File.WriteAllBytes(temp,bytes);File.Move(temp,path,true);}
  // Clearing is needed because $number and $name are still bound from the loop. $id and $now stay
  // bound for the update below.
  c.Parameters.Clear();c.CommandText="INSERT OR IGNORE INTO bed_images(id,created_at,created_by) VALUES($id,$now,'System')";c.Parameters.AddWithValue("$id",id);c.Parameters.AddWithValue("$now",DateTimeOffset.UtcNow.ToString("O"));c.ExecuteNonQuery();
  c.CommandText="SELECT count(*) FROM device_events WHERE action='DefaultBedImageAssigned'";
  // The event row makes the assignment happen once, so later runs don't overwrite images changed
  // afterwards.
  if((long)c.ExecuteScalar()!>0){tx.Commit();return;}
  c.CommandText="UPDATE beds SET image_id=$id;\nUPDATE bed_configuration SET revision=revision+1 WHERE singleton=1;\nINSERT INTO device_events(action,actor,occurred_at,details) VALUES('DefaultBedImageAssigned','System',$now,$details);";
  c.Parameters.AddWithValue("$details",System.Text.Json.JsonSerializer.Serialize(new{ImageId=id}));c.ExecuteNonQuery();tx.Commit();
 }
}
