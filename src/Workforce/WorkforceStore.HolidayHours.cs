/*
 * Saves the salon's holiday opening hours and measures attendance time. SaveHolidayHours validates
 * the full holiday set and checks the stored revision. Inside one transaction it then writes the
 * new payload, updates the opening schedule from a snapshot taken before the write, and records
 * before and after JSON through Audit. AttendanceDuration separately turns attendance entries into
 * elapsed time and rounds minutes to quarter hours.
 */
using Microsoft.Data.Sqlite;
using System.Text.Json;
using RalvaTec.Local.Storage;
namespace RalvaTec.Local.Workforce;
public sealed partial class WorkforceStore {
 /// <summary>
 /// Input must hold exactly one entry per SalonHoliday value, 1–2 shifts and minutes within 0–1439;
 /// only open days using their own hours need opens before closes and a second shift starting
 /// strictly between them. A stored revision differing from input.Revision rejects the save, and
 /// any throw before Commit leaves nothing written.
 /// </summary>
 public void SaveHolidayHours(HolidayHours input){var owner=Owner(); if(input.Days.Count!=Enum.GetValues<SalonHoliday>().Length||!input.Days.Select(x=>x.Holiday).Order().SequenceEqual(Enum.GetValues<SalonHoliday>().Order())||input.Days.Any(x=>x.ShiftCount is < 1 or > 2||x.Opens is < 0 or >= 1440||x.Closes is < 0 or >= 1440||!x.UseWeeklyHours&&!x.Closed&&(x.Opens>=x.Closes||(x.ShiftCount==2&&((x.SecondShiftStarts<=x.Opens)||(x.SecondShiftStarts>=x.Closes))))))throw new ClientException("OpeningHoursInvalid"); using var db=Open();using var tx=db.BeginTransaction();using var read=db.CreateCommand();read.Transaction=tx;read.CommandText="SELECT revision,payload FROM holiday_hours WHERE singleton=1";string? before;using(var current=read.ExecuteReader()){current.Read(); if(current.GetInt64(0)!=input.Revision)throw new ClientException("WorkforceChanged"); before=current.IsDBNull(1)?null:current.GetString(1);}var scheduleBefore=CaptureOpeningSchedule(db,tx);var after=JsonSerializer.Serialize(input.Days.OrderBy(x=>x.Holiday));using var write=db.CreateCommand();write.Transaction=tx;write.CommandText="UPDATE holiday_hours SET revision=revision+1,payload=$payload WHERE singleton=1";write.Parameters.AddWithValue("$payload",after);write.ExecuteNonQuery();UpdateOpeningSchedule(db,tx,scheduleBefore,owner);Audit(db,tx,"HolidayHours","HolidayHoursUpdated",owner,before,after);tx.Commit();}
 /// <summary>
 /// The timestamp is UTC in round-trip "O" format; a null before payload is stored as SQL NULL.
 /// </summary>
 static void Audit(SqliteConnection db,SqliteTransaction tx,string id,string action,string actor,string?before,string after){using var a=db.CreateCommand();a.Transaction=tx;a.CommandText="INSERT INTO workforce_events(entity_id,action,actor,occurred_at,before_payload,after_payload) VALUES($id,$action,$actor,$now,$before,$after)";a.Parameters.AddWithValue("$id",id);a.Parameters.AddWithValue("$action",action);a.Parameters.AddWithValue("$actor",actor);a.Parameters.AddWithValue("$now",DateTimeOffset.UtcNow.ToString("O"));a.Parameters.AddWithValue("$before",(object?)before??DBNull.Value);a.Parameters.AddWithValue("$after",after);a.ExecuteNonQuery();}
 sealed record OpeningScheduleDay(WorkDay Day,WorkDay Opening,List<WorkBooking> Bookings,List<WorkBookingRequest> Requests);
 sealed record WeeklyRosterVersion(long Id,DateOnly From,OpeningDay[] Days,string Actor,Guid? Author);
}
public static class AttendanceDuration {
 /// <summary>
 /// Negative durations count as zero, and halves round up: 7.5 minutes is 0.5 quarters, giving 15,
 /// while 22 minutes is 1.47 quarters, giving 15.
 /// </summary>
 public static int RoundToQuarter(TimeSpan duration)=>(int)(Math.Round(Math.Max(0,duration.TotalMinutes)/15,MidpointRounding.AwayFromZero)*15);
 /// <summary>
 /// Only Pending or Approved entries count, and clock times win over planned minutes. A local time
 /// the zone cannot convert becomes AttendanceTimeInvalid. With no end, the end is now, capped at
 /// PlannedEnds or midnight: Starts 540 and PlannedEnds 1020, checked at 18:30, give 8 hours.
 /// </summary>
 public static TimeSpan Elapsed(AttendanceEntry entry,DateTimeOffset now,TimeZoneInfo zone){DateTimeOffset At(int minute){try {return new DateTimeOffset(TimeZoneInfo.ConvertTimeToUtc(entry.Date.ToDateTime(TimeOnly.MinValue).AddMinutes(minute),zone));}catch(ArgumentException){throw new ClientException("AttendanceTimeInvalid");}}if(entry.Status!="Pending"&&entry.Status!="Approved")return TimeSpan.Zero;var start=entry.ClockStartedAt??At(entry.Starts);var end=entry.ClockEndedAt??(entry.Ends is {} closed?At(closed):now);if(entry.Ends is null&&entry.ClockEndedAt is null){var endOfPlan=At(entry.PlannedEnds??1440);if(end>endOfPlan)end=endOfPlan;}if(end>now)end=now;return end>start?end-start:TimeSpan.Zero;}
}
