/*
 * Supports cancelling a bed's preparation over USB and lists recent customers per bed.
 * BeginUsbCancellation opens a cancellation as Sending, FinishUsbCancellation records the bed's
 * answer, and CancelQueueCore later settles a Confirmed one.
 */
using Microsoft.Data.Sqlite;
using System.Text.Json;
using RalvaTec.Local.Customers; using RalvaTec.Local.Pricing; using RalvaTec.Local.Storage;

namespace RalvaTec.Local.Checkout;

public sealed partial class CheckoutStore
{
    /// <summary>
    /// Up to five customers whose latest started or completed booking on this bed is most recent,
    /// one row each, newest first; guest bookings are excluded.
    /// </summary>
    public IReadOnlyList<RecentBedCustomer> ReadRecentBedCustomers(int bed)
    {
        using var db = Open(); using var tx = db.BeginTransaction(); Actor(db, tx);
        using var read = db.CreateCommand(); read.Transaction = tx;
        read.CommandText = """
SELECT q.customer_id,q.customer_name FROM tanning_queue q
JOIN (SELECT MAX(number) AS latest FROM tanning_queue
      WHERE customer_id IS NOT NULL AND bed_number=$bed AND status IN ('Started','Completed')
      GROUP BY customer_id ORDER BY latest DESC LIMIT 5) recent ON recent.latest=q.number
ORDER BY q.number DESC
""";
        read.Parameters.AddWithValue("$bed", bed);
        using var row = read.ExecuteReader(); var customers = new List<RecentBedCustomer>();
        while (row.Read()) customers.Add(new(Guid.Parse(row.GetString(0)), row.GetString(1)));
        return customers;
    }

    /// <summary>
    /// Null when no cancellation was ever started for the booking.
    /// </summary>
    public string? UsbCancellationState(Guid queue)
    {
        using var db = Open(); using var tx = db.BeginTransaction(); ControllerActor(db, tx);
        using var read = db.CreateCommand(); read.Transaction = tx;
        read.CommandText = "SELECT state FROM usb_preparation_cancellations WHERE queue_id=$q";
        read.Parameters.AddWithValue("$q", queue.ToString()); return read.ExecuteScalar() as string;
    }

    /// <summary>
    /// Only a Started booking whose accepted command is still preparing qualifies. A row can be
    /// reopened only after a rejection; while it is Sending, Confirmed or Settled, the upsert
    /// changes nothing and the call fails.
    /// </summary>
    public void BeginUsbCancellation(Guid queue, long request)
    {
        using var db = Open(); using var tx = db.BeginTransaction(); Actor(db, tx);
        using var check = db.CreateCommand(); check.Transaction = tx;
        check.CommandText = "SELECT count(*) FROM usb_session_commands c JOIN tanning_queue q ON q.id=c.queue_id WHERE q.id=$q AND q.status='Started' AND c.state='Accepted' AND c.phase='preparing'";
        check.Parameters.AddWithValue("$q", queue.ToString());
        if ((long)check.ExecuteScalar()! != 1) throw new ClientException("QueueCancellationUnavailable");
        using var write = db.CreateCommand(); write.Transaction = tx;
        write.CommandText = "INSERT INTO usb_preparation_cancellations(queue_id,request,state) VALUES($q,$request,'Sending') ON CONFLICT(queue_id) DO UPDATE SET request=excluded.request,state='Sending' WHERE state='Rejected'";
        write.Parameters.AddWithValue("$q", queue.ToString()); write.Parameters.AddWithValue("$request", request);
        if (write.ExecuteNonQuery() != 1) throw new ClientException("QueueCancellationUnavailable"); tx.Commit();
    }

    /// <summary>
    /// Only a Sending cancellation moves to Confirmed or Rejected; otherwise nothing changes and no
    /// error is raised.
    /// </summary>
    public void FinishUsbCancellation(Guid queue, bool confirmed)
    {
        using var db = Open(); using var tx = db.BeginTransaction(); Actor(db, tx);
        using var write = db.CreateCommand(); write.Transaction = tx;
        write.CommandText = "UPDATE usb_preparation_cancellations SET state=$state WHERE queue_id=$q AND state='Sending'";
        write.Parameters.AddWithValue("$q", queue.ToString()); write.Parameters.AddWithValue("$state", confirmed ? "Confirmed" : "Rejected");
        write.ExecuteNonQuery(); tx.Commit();
    }

}
