/*
 * Tracks the commands that start tanning sessions on USB bed controllers. ReserveUsbSession checks
 * that a waiting booking may take its bed, allocates a per-device request number, stores the
 * command and marks the booking Started. SetUsbCommandState and ObserveUsbState then move the
 * command on as the controller reports. A rejection puts the booking back in Waiting, a ready
 * phase completes it, and a cooling handover completes the booking it replaced. Manual START and
 * STOP commands draw from the same per-device sequence, so request numbers keep rising across both
 * kinds.
 */
using Microsoft.Data.Sqlite;
using RalvaTec.Local.Storage;

namespace RalvaTec.Local.Checkout;

public sealed partial class CheckoutStore
{
    /// <summary>
    /// Returns the commands the controller still has to drive, read through ControllerActor.
    /// </summary>
    public IReadOnlyList<UsbSessionCommand> ReadUsbCommands()
    {
        using var db = Open(); using var tx = db.BeginTransaction(); ControllerActor(db, tx);
        using var read = db.CreateCommand(); read.Transaction = tx;
        // Terminal rows remain stored; only non-terminal rows are listed.
        read.CommandText = "SELECT queue_id,controller_id,uid,channel,request,command,state,error,phase,remaining_ms FROM usb_session_commands WHERE state NOT IN ('Completed','Rejected')";
        using var row = read.ExecuteReader(); var commands = new List<UsbSessionCommand>();
        while (row.Read()) commands.Add(new(Guid.Parse(row.GetString(0)), Guid.Parse(row.GetString(1)),
            row.GetString(2), row.GetInt32(3), row.GetInt64(4), row.GetString(5), row.GetString(6),
            row.GetString(7), row.GetString(8), row.GetInt64(9)));
        return commands;
    }

    /// <summary>
    /// Reserves a start command for a waiting booking. A booking has at most one live command: an
    /// existing row blocks the call unless it was Rejected, and the upsert below then overwrites
    /// it.
    /// </summary>
    public UsbSessionCommand ReserveUsbSession(Guid queue, Guid controller, string uid, int channel,
        long remoteLast, long coolingSession = 0)
    {
        using var db = Open(); using var tx = db.BeginTransaction(); Actor(db, tx);
        using var read = db.CreateCommand(); read.Transaction = tx;
        read.CommandText = "SELECT state FROM usb_session_commands WHERE queue_id=$q";
        read.Parameters.AddWithValue("$q", queue.ToString());
        if (read.ExecuteScalar() is string existing && existing != "Rejected") throw new ClientException("UsbSessionPending");
        // The booking must be Waiting, first in line on its bed, and on a bed wired to this
        // controller, channel and device uid. Another Started booking on the bed blocks it, unless
        // that booking runs 5 minutes or less and its accepted command with request $cooling is in
        // the cooling phase on the same device and channel. When $cooling is non-zero, such a
        // cooling session must exist.
        read.CommandText = "SELECT coalesce(p.minutes,5),q.minutes FROM tanning_queue q JOIN beds b ON b.number=q.bed_number"
            + " JOIN usb_controller_devices u ON u.controller_id=b.controller_id LEFT JOIN queue_preparation p ON p.queue_id=q.id"
            + " WHERE q.id=$q AND q.status='Waiting' AND b.controller_id=$controller AND b.channel=$channel AND u.uid=$uid"
            + " AND NOT EXISTS(SELECT 1 FROM tanning_queue active WHERE active.bed_number=q.bed_number AND active.status='Started'"
            + " AND NOT(active.minutes<=5 AND EXISTS(SELECT 1 FROM usb_session_commands c WHERE c.queue_id=active.id AND c.controller_id=$controller AND c.uid=$uid AND c.channel=$channel AND c.request=$cooling AND c.phase='cooling' AND c.state='Accepted')))"
            + " AND ($cooling=0 OR EXISTS(SELECT 1 FROM tanning_queue active JOIN usb_session_commands c ON c.queue_id=active.id WHERE active.bed_number=q.bed_number AND active.status='Started' AND active.minutes<=5 AND c.request=$cooling AND c.controller_id=$controller AND c.uid=$uid AND c.channel=$channel AND c.phase='cooling' AND c.state='Accepted'))"
            + " AND NOT EXISTS(SELECT 1 FROM tanning_queue prior WHERE prior.bed_number=q.bed_number AND prior.status='Waiting' AND prior.number<q.number)";
        read.Parameters.AddWithValue("$controller", controller.ToString()); read.Parameters.AddWithValue("$channel", channel);
        read.Parameters.AddWithValue("$uid", uid); read.Parameters.AddWithValue("$cooling", coolingSession);
        int preparation, minutes;
        using (var row = read.ExecuteReader())
        {
            if (!row.Read()) throw new ClientException("CheckoutBedChanged");
            preparation = row.GetInt32(0); minutes = row.GetInt32(1);
        }
        // A fresh start may supersede an abandoned reservation for the same
        // body. Replacing cooling is the narrow exception: only a previously
        // accepted, same-device cooling session may hand the bed to this queue.
        read.CommandText = "DELETE FROM usb_cooling_replacements WHERE queue_id=$q";
        read.ExecuteNonQuery();
        if (coolingSession > 0)
        {
            // Records which booking's cooling session this start replaces;
            // CompleteCoolingReplacement finishes that booking once the new command is accepted or
            // reports a phase.
            read.CommandText = "INSERT INTO usb_cooling_replacements(queue_id,previous_queue_id) SELECT $q,queue_id FROM usb_session_commands WHERE controller_id=$controller AND uid=$uid AND channel=$channel AND request=$cooling AND state='Accepted' AND phase='cooling'";
            read.ExecuteNonQuery();
        }
        // The next controller request is allocated in the same transaction as the reservation.
        read.CommandText = "SELECT next_request FROM usb_request_sequences WHERE uid=$uid";
        // The request number is the larger of the stored next value and one past the device's last
        // reported request, and it must fit an unsigned 32-bit value. Example: stored 7 and
        // remoteLast 10 give request 11 and store 12.
        var next = read.ExecuteScalar() is long stored ? stored : 1;
        var request = Math.Max(next, remoteLast + 1);
        if (request is < 1 or > uint.MaxValue) throw new ClientException("UsbRequestExhausted");
        read.Parameters.AddWithValue("$next", request + 1);
        read.CommandText = "INSERT INTO usb_request_sequences(uid,next_request) VALUES($uid,$next) ON CONFLICT(uid) DO UPDATE SET next_request=excluded.next_request";
        read.ExecuteNonQuery();
        // Preparation and session lengths go out in seconds, so 5 and 12 minutes become 300 and
        // 720.
        var command = $"SESSION {request} {channel} {preparation * 60} {minutes * 60} 180";
        read.Parameters.AddWithValue("$request", request); read.Parameters.AddWithValue("$command", command);
        // The upsert resets a rejected row's state, error, phase and remaining time, and the
        // booking moves to Started in the same transaction.
        read.CommandText = "INSERT INTO usb_session_commands(queue_id,controller_id,uid,channel,request,command,state) VALUES($q,$controller,$uid,$channel,$request,$command,'Reserved')" +
            " ON CONFLICT(queue_id) DO UPDATE SET controller_id=excluded.controller_id,uid=excluded.uid,channel=excluded.channel,request=excluded.request,command=excluded.command,state='Reserved',error='',phase='ready',remaining_ms=0;" +
            "UPDATE tanning_queue SET status='Started' WHERE id=$q AND status='Waiting';";
        read.ExecuteNonQuery(); tx.Commit();
        return new UsbSessionCommand(queue, controller, uid, channel, request, command, "Reserved", "", "ready", 0);
    }

    public void SetUsbCommandState(Guid queue, string state, string error = "")
    {
        // Only the listed states are accepted, and Completed or Rejected rows never change.
        if (state is not ("Sending" or "Accepted" or "Interrupted" or "Rejected")) throw new ArgumentException(nameof(state));
        using var db = Open(); using var tx = db.BeginTransaction(); ControllerActor(db, tx);
        using var write = db.CreateCommand(); write.Transaction = tx;
        write.CommandText = "UPDATE usb_session_commands SET state=$state,error=$error WHERE queue_id=$q AND state NOT IN('Completed','Rejected')";
        write.Parameters.AddWithValue("$state", state); write.Parameters.AddWithValue("$error", error);
        write.Parameters.AddWithValue("$q", queue.ToString()); var changed = write.ExecuteNonQuery();
        // Acceptance of the new command finishes any cooling booking it replaced.
        if (state == "Accepted" && changed > 0) CompleteCoolingReplacement(db, tx, queue);
        // A rejected start returns the booking to the waiting queue.
        if (state == "Rejected" && changed > 0) { write.CommandText = "UPDATE tanning_queue SET status='Waiting' WHERE id=$q AND status='Started'"; write.ExecuteNonQuery(); }
        tx.Commit();
    }

    /// <summary>
    /// Applies a phase report from the controller; an unknown phase or a negative remaining time is
    /// ignored without error. The ready phase marks the command Completed and completes the
    /// booking; every other phase marks it Accepted. Only Reserved, Sending and Accepted rows take
    /// the report.
    /// </summary>
    public void ObserveUsbState(UsbSessionCommand command, string phase, long remaining)
    {
        if (phase is not ("ready" or "preparing" or "tanning" or "cooling") || remaining < 0) return;
        using var db = Open(); using var tx = db.BeginTransaction(); ControllerActor(db, tx);
        using var write = db.CreateCommand(); write.Transaction = tx;
        write.CommandText = "UPDATE usb_session_commands SET state=$state,phase=$phase,remaining_ms=$remaining WHERE queue_id=$q AND state IN('Sending','Accepted','Reserved')";
        write.Parameters.AddWithValue("$state", phase == "ready" ? "Completed" : "Accepted");
        write.Parameters.AddWithValue("$phase", phase);
        write.Parameters.AddWithValue("$remaining", remaining);
        write.Parameters.AddWithValue("$q", command.QueueId.ToString());
        var changed = write.ExecuteNonQuery();
        // Any applied report also finishes a replaced cooling booking.
        if (changed > 0) CompleteCoolingReplacement(db, tx, command.QueueId);
        if (changed > 0 && phase == "ready")
        {
            write.CommandText = "UPDATE tanning_queue SET status='Completed' WHERE id=$q AND status='Started'";
            write.ExecuteNonQuery();
        }
        tx.Commit();
    }

    /// <summary>
    /// True only when this booking recorded a cooling replacement whose previous booking's command
    /// carries the given request number.
    /// </summary>
    public bool CanResumeCoolingSession(Guid queue, long previousSession)
    {
        using var db = Open(); using var tx = db.BeginTransaction(); ControllerActor(db, tx);
        using var read = db.CreateCommand(); read.Transaction = tx;
        read.CommandText = "SELECT COUNT(*) FROM usb_cooling_replacements r JOIN usb_session_commands c ON c.queue_id=r.previous_queue_id WHERE r.queue_id=$q AND c.request=$session";
        read.Parameters.AddWithValue("$q", queue.ToString()); read.Parameters.AddWithValue("$session", previousSession);
        return (long)read.ExecuteScalar()! == 1;
    }

    /// <summary>
    /// Completes the booking whose cooling this one replaced, and its command. With no replacement
    /// row the subqueries are NULL, so neither statement matches a row.
    /// </summary>
    private static void CompleteCoolingReplacement(SqliteConnection db, SqliteTransaction tx, Guid queue)
    {
        using var write = db.CreateCommand(); write.Transaction = tx;
        write.Parameters.AddWithValue("$q", queue.ToString());
        write.CommandText = "UPDATE tanning_queue SET status='Completed' WHERE id=(SELECT previous_queue_id FROM usb_cooling_replacements WHERE queue_id=$q) AND status='Started'; UPDATE usb_session_commands SET state='Completed',remaining_ms=0 WHERE queue_id=(SELECT previous_queue_id FROM usb_cooling_replacements WHERE queue_id=$q)";
        write.ExecuteNonQuery();
    }

    public void RecordUsbStart(string uid, long eventId, int channel, long deviceSession, bool started)
    {
        // After validating the identity fields, stores the start event once; INSERT OR IGNORE
        // drops an exact repeat of the five-column key.
        if (eventId < 1 || channel is < 1 or > 16 || deviceSession < 0) throw new ClientException("UsbInvalidIdentity");
        using var db = Open(); using var tx = db.BeginTransaction(); ControllerActor(db, tx);
        using var write = db.CreateCommand(); write.Transaction = tx;
        write.CommandText = "INSERT OR IGNORE INTO usb_start_events(uid,event,channel,session,started,received_at) VALUES($uid,$event,$channel,$session,$started,$now)";
        write.Parameters.AddWithValue("$uid", uid); write.Parameters.AddWithValue("$event", eventId);
        write.Parameters.AddWithValue("$channel", channel); write.Parameters.AddWithValue("$session", deviceSession);
        write.Parameters.AddWithValue("$started", started ? 1 : 0); write.Parameters.AddWithValue("$now", time.GetUtcNow().ToString("O"));
        write.ExecuteNonQuery(); tx.Commit();
    }

    /// <summary>
    /// Owner-only: completes a Started booking that has no USB command or whose command is
    /// Interrupted. Any other booking returns without error and without Commit, so nothing is
    /// written.
    /// </summary>
    public void ResolveUsbInterrupted(Guid queue)
    {
        using var db = Open(); using var tx = db.BeginTransaction(); Actor(db, tx);
        if (currentSession()?.IsOwner != true) throw new ClientException("ManagementOnly");
        using var write = db.CreateCommand(); write.Transaction = tx;
        write.CommandText = "SELECT count(*) FROM tanning_queue q WHERE q.id=$q AND q.status='Started' AND (NOT EXISTS(SELECT 1 FROM usb_session_commands WHERE queue_id=$q) OR EXISTS(SELECT 1 FROM usb_session_commands WHERE queue_id=$q AND state='Interrupted'))";
        write.Parameters.AddWithValue("$q", queue.ToString()); if ((long)write.ExecuteScalar()! == 0) return;
        // The count's condition is repeated in the UPDATE, so only the row that was checked
        // changes.
        write.CommandText = "UPDATE tanning_queue SET status='Completed' WHERE id=$q AND status='Started' AND (NOT EXISTS(SELECT 1 FROM usb_session_commands WHERE queue_id=$q) OR EXISTS(SELECT 1 FROM usb_session_commands WHERE queue_id=$q AND state='Interrupted')); UPDATE usb_session_commands SET state='Completed',error='OwnerResolvedAfterHardwareReady' WHERE queue_id=$q AND state='Interrupted'";
        write.ExecuteNonQuery();
        write.CommandText = "INSERT INTO device_events(action,actor,occurred_at,details) VALUES('UsbInterruptedResolved',$actor,$now,$q)";
        write.Parameters.AddWithValue("$actor", currentSession()!.Actor); write.Parameters.AddWithValue("$now", time.GetUtcNow().ToString("O"));
        write.ExecuteNonQuery(); tx.Commit();
    }

    /// <summary>
    /// Builds a manual START or STOP command for the bed's running session. expectedSession must be
    /// the request number of the accepted command for the Started booking on that bed, device and
    /// channel; otherwise CheckoutBedChanged. Minutes are validated to 1–60 only for a start.
    /// </summary>
    public (long request, string command, string uid) ReserveUsbManual(int bed, bool start, int minutes, long remoteLast, long expectedSession)
    {
        if (start && minutes is < 1 or > 60) throw new ClientException("InvalidData");
        using var db = Open(); using var tx = db.BeginTransaction(); var actor = Actor(db, tx);
        using var read = db.CreateCommand(); read.Transaction = tx;
        read.CommandText = "SELECT u.uid,b.channel FROM beds b JOIN usb_controller_devices u ON u.controller_id=b.controller_id JOIN tanning_queue q ON q.bed_number=b.number JOIN usb_session_commands c ON c.queue_id=q.id WHERE b.number=$bed AND q.status='Started' AND c.state='Accepted' AND c.request=$session AND c.uid=u.uid AND c.channel=b.channel AND c.controller_id=b.controller_id";
        read.Parameters.AddWithValue("$bed", bed); read.Parameters.AddWithValue("$session", expectedSession);
        string uid; int channel;
        using (var row = read.ExecuteReader()) { if (!row.Read()) throw new ClientException("CheckoutBedChanged"); uid = row.GetString(0); channel = row.GetInt32(1); }
        read.Parameters.AddWithValue("$uid", uid);
        read.CommandText = "SELECT next_request FROM usb_request_sequences WHERE uid=$uid";
        var stored = read.ExecuteScalar() is long reserved ? reserved : 1;
        // Allocation matches ReserveUsbSession, so manual and session commands share one rising
        // sequence per device.
        var request = Math.Max(stored, remoteLast + 1);
        if (request is < 1 or > uint.MaxValue) throw new ClientException("UsbRequestExhausted");
        var command = start ? $"START {request} {channel} {expectedSession} {minutes * 60}" : $"STOP {request} {channel} {expectedSession}";
        read.Parameters.AddWithValue("$next", request + 1);
        read.CommandText = "INSERT INTO usb_request_sequences(uid,next_request) VALUES($uid,$next) ON CONFLICT(uid) DO UPDATE SET next_request=excluded.next_request";
        read.ExecuteNonQuery();
        read.Parameters.AddWithValue("$request", request); read.Parameters.AddWithValue("$command", command); read.Parameters.AddWithValue("$actor", actor);
        read.Parameters.AddWithValue("$now", time.GetUtcNow().ToString("O"));
        read.CommandText = "INSERT INTO usb_manual_commands(uid,request,command,state,actor,created_at) VALUES($uid,$request,$command,'Sending',$actor,$now)";
        read.ExecuteNonQuery(); tx.Commit(); return (request, command, uid);
    }

    /// <summary>
    /// Only a Sending manual command takes the final state; repeats and unknown request numbers
    /// change nothing.
    /// </summary>
    public void FinishUsbManual(string uid, long request, string state)
    {
        if (state is not ("Accepted" or "Rejected" or "Uncertain")) throw new ArgumentException(nameof(state));
        using var db = Open(); using var tx = db.BeginTransaction(); Actor(db, tx);
        using var write = db.CreateCommand(); write.Transaction = tx;
        write.CommandText = "UPDATE usb_manual_commands SET state=$state WHERE uid=$uid AND request=$request AND state='Sending'";
        write.Parameters.AddWithValue("$state", state); write.Parameters.AddWithValue("$uid", uid); write.Parameters.AddWithValue("$request", request);
        write.ExecuteNonQuery();
        tx.Commit();
    }
}
