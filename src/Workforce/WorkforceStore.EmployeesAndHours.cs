/*
 * Stores employees, checks sign-ins and sessions, and keeps the salon's weekly and holiday opening
 * hours in a SQLite database. Most public methods first call Owner, which requires an owner
 * session from sessionProvider and checks it against the employees table through CheckSession.
 * Edits open a transaction and compare the stored revision with the caller's, failing with
 * WorkforceChanged when they differ. They then write the change and an Audit entry before
 * committing. Sign-in hashes the password with PBKDF2 and keeps the failure count and a short
 * lockout on the same employee row.
 */
using Microsoft.Data.Sqlite;
using System.Globalization;
using System.Net.Mail;
using System.Security.Cryptography;
using System.Text.Json;
using RalvaTec.Local.Storage;

namespace RalvaTec.Local.Workforce;

public sealed partial class WorkforceStore {
    /// <summary>
    /// The owner flag is checked before and after CheckSession, and the actor comes from the second
    /// read of sessionProvider, so it is the session that passed validation. It is used as
    /// updated_by and as the audit actor.
    /// </summary>
    private string Owner() {
        var requested = sessionProvider();
        if (requested is null || !requested.IsOwner) throw new ClientException("ManagementOnly");
        CheckSession();
        var current = sessionProvider();
        if (current is null || !current.IsOwner) throw new ClientException("ManagementOnly");
        return current.Actor;
    }
    public IReadOnlyList<Employee> List() {
        Owner();
        using var connection = Open();
        using var command = connection.CreateCommand();
        // Rows tied to an owner account and soft-deleted rows are left out. Active employees come
        // first, then case-insensitive name order, with id breaking ties so the order is stable.
        command.CommandText = "SELECT id,revision,name,username,phone,email,active,updated_by,updated_at,can_adjust_shop_stock,is_owner,is_supervisor FROM employees WHERE owner_account_id IS NULL AND deleted=0 ORDER BY active DESC,name COLLATE NOCASE,id";
        using var reader = command.ExecuteReader();
        var result = new List<Employee>();
        while (reader.Read()) result.Add(new(Guid.Parse(reader.GetString(0)), reader.GetInt64(1), reader.GetString(2), reader.GetString(3), reader.GetString(4), reader.GetString(5), reader.GetBoolean(6), reader.GetString(7), DateTimeOffset.Parse(reader.GetString(8), CultureInfo.InvariantCulture), reader.GetBoolean(9), reader.GetBoolean(10), reader.GetBoolean(11)));
        return result;
    }
    public void SaveEmployee(Guid? id, long revision, EmployeeInput input) {
        var actor = Owner();
        // An explicit role wins. Otherwise the legacy flags pick one, in the order owner,
        // supervisor, stock permission. The flags are then rewritten from the role, so every role
        // except Staff gets stock permission.
        var role = input.Role ?? (input.IsOwner ? EmployeeRole.CoOwner : input.IsSupervisor ? EmployeeRole.SalonManager : input.CanAdjustShopStock ? EmployeeRole.StockAssistant : EmployeeRole.Staff);
        // An explicit Role that is an integer cast outside the enum's defined values is rejected
        // here.
        if (!Enum.IsDefined(role)) throw new ClientException("EmployeeInvalid");
        input = input with { IsOwner = role == EmployeeRole.CoOwner, IsSupervisor = role == EmployeeRole.SalonManager, CanAdjustShopStock = role != EmployeeRole.Staff };
        var name = input.Name.Trim();
        var username = input.Username.Trim();
        var phone = input.Phone.Trim();
        var email = input.Email.Trim();
        // Checks run on the trimmed values. For example, "  ab " trims to "ab", which fails the
        // 3-character username minimum. A username may not contain whitespace anywhere.
        if (name.Length is < 1 or > 150 || name.Any(char.IsControl) ||
            username.Length is < 3 or > 80 || username.Any(c => char.IsWhiteSpace(c) || char.IsControl(c)) ||
            phone.Length > 40 || email.Length > 254 || phone.Any(char.IsControl) || email.Any(char.IsControl))
            throw new ClientException("EmployeeInvalid");
        if (input.IsSupervisor && (email.Length == 0 || email.Any(char.IsControl) || !MailAddress.TryCreate(email, out var mailAddress) || mailAddress.Address != email))
            throw new ClientException("SupervisorEmailRequired");
        // A new employee always needs an 8 to 128 character password. On update, an empty password
        // keeps the stored hash, and a non-empty one must meet the same length rule.
        if ((id is null || input.Password.Length > 0) && input.Password.Length is < 8 or > 128)
            throw new ClientException("EmployeePasswordRules");
        using var connection = Open();
        using var transaction = connection.BeginTransaction();
        using var command = connection.CreateCommand();
        command.Transaction = transaction;
        // Names are compared in upper-case invariant form, so a matching name in accounts blocks
        // the save whatever its case. $username stays bound and later fills normalized_username.
        command.CommandText = "SELECT count(*) FROM accounts WHERE normalized_username=$username";
        command.Parameters.AddWithValue("$username", username.ToUpperInvariant());
        if ((long)command.ExecuteScalar()! > 0) throw new ClientException("UsernameTaken");
        command.CommandText = "SELECT count(*) FROM employees WHERE normalized_username=$username AND id<>$id";
        // For a new employee $id is an empty string, so no row is excluded. The same parameter is
        // rebound to the real id further down.
        command.Parameters.AddWithValue("$id", id?.ToString() ?? "");
        if ((long)command.ExecuteScalar()! > 0) throw new ClientException("UsernameTaken");
        string? before = null;
        var employmentLinked = false;
        if (id is not null) {
            command.CommandText = "SELECT revision,name,username,phone,email,active,can_adjust_shop_stock,is_owner,is_supervisor FROM employees WHERE id=$id AND owner_account_id IS NULL AND deleted=0";
            using var reader = command.ExecuteReader();
            // A missing row, an owner-linked row or a deleted row gives WorkforceChanged, just
            // like a stale revision does.
            if (!reader.Read() || reader.GetInt64(0) != revision) throw new ClientException("WorkforceChanged");
            // Records whether the stored row was an owner or supervisor before this save. The
            // value is passed to SyncEmployeeCustomer.
            employmentLinked = reader.GetBoolean(7) || reader.GetBoolean(8);
            before = JsonSerializer.Serialize(new { Name = reader.GetString(1), Username = reader.GetString(2), Phone = reader.GetString(3), Email = reader.GetString(4), Active = reader.GetBoolean(5), CanAdjustShopStock = reader.GetBoolean(6), IsOwner = reader.GetBoolean(7), IsSupervisor = reader.GetBoolean(8) });
        }
        // Saving an active supervisor demotes every other active supervisor, so at most one stays.
        // The ids are read first and the reader is closed, because the same command then runs the
        // UPDATE.
        if (input.IsSupervisor && input.Active) {
            command.CommandText = "SELECT id FROM employees WHERE is_supervisor=1 AND active=1 AND id<>$id";
            var previous = new List<string>();
            using (var reader = command.ExecuteReader())
                while (reader.Read()) previous.Add(reader.GetString(0));
            // The revision bump ends each demoted supervisor's session on their next CheckSession.
            // For a new employee, $id is empty, so all current active supervisors are demoted.
            command.CommandText = "UPDATE employees SET is_supervisor=0,revision=revision+1,updated_by=$supervisorActor,updated_at=$supervisorTime WHERE is_supervisor=1 AND active=1 AND id<>$id";
            command.Parameters.AddWithValue("$supervisorActor", actor);
            command.Parameters.AddWithValue("$supervisorTime", DateTimeOffset.UtcNow.ToString("O"));
            command.ExecuteNonQuery();
            foreach (var previousSupervisor in previous) {
                using var customer = connection.CreateCommand();
                customer.Transaction = transaction;
                // Each demoted supervisor's linked non-owner customer row has its staff allowance
                // marked unconfigured, and each demotion is audited separately.
                customer.CommandText = "UPDATE customers SET staff_allowance_configured=0,revision=revision+1,updated_by=$actor,updated_at=$now WHERE employee_id=$employee AND is_owner=0";
                customer.Parameters.AddWithValue("$actor", actor);
                customer.Parameters.AddWithValue("$now", DateTimeOffset.UtcNow.ToString("O"));
                customer.Parameters.AddWithValue("$employee", previousSupervisor);
                customer.ExecuteNonQuery();
                Audit(connection, transaction, previousSupervisor, "SalonSupervisorChanged", actor, "{\"IsSupervisor\":true}", "{\"IsSupervisor\":false}");
            }
        }
        // A fresh 16-byte salt is made on every save. It is stored only when a hash is also
        // written, which happens on insert or on an update with a password.
        var salt = RandomNumberGenerator.GetBytes(16);
        // A new account with an empty password gets an empty hash, but a new account never reaches
        // here with one: its password must be 8 to 128 characters.
        var hash = input.Password.Length == 0 ? [] : Rfc2898DeriveBytes.Pbkdf2(input.Password, salt, 210_000, HashAlgorithmName.SHA256, 32);
        var employeeId = id ?? Guid.NewGuid();
        // The existing $id parameter is given a new value rather than added again. This points the
        // insert or update, and every later statement on this command, at the saved employee.
        command.Parameters["$id"].Value = employeeId.ToString();
        command.Parameters.AddWithValue("$name", name);
        command.Parameters.AddWithValue("$login", username);
        command.Parameters.AddWithValue("$phone", phone);
        command.Parameters.AddWithValue("$email", email);
        command.Parameters.AddWithValue("$stockPermission", input.CanAdjustShopStock);
        command.Parameters.AddWithValue("$owner", input.IsOwner);
        command.Parameters.AddWithValue("$supervisor", input.IsSupervisor);
        command.Parameters.AddWithValue("$active", input.Active);
        command.Parameters.AddWithValue("$actor", actor);
        command.Parameters.AddWithValue("$now", DateTimeOffset.UtcNow.ToString("O"));
        command.Parameters.AddWithValue("$salt", salt);
        command.Parameters.AddWithValue("$hash", hash);
        // $login keeps the username as typed, while $username, still bound to the upper-case form,
        // fills normalized_username. On update, a new password also clears failed_attempts and
        // locked_until, which lifts any lockout.
        command.CommandText = id is null
            ? "INSERT INTO employees(id,name,username,normalized_username,phone,email,active,salt,password_hash,iterations,updated_by,updated_at,can_adjust_shop_stock,is_owner,is_supervisor) VALUES($id,$name,$login,$username,$phone,$email,$active,$salt,$hash,210000,$actor,$now,$stockPermission,$owner,$supervisor)"
            : "UPDATE employees SET revision=revision+1,name=$name,username=$login,normalized_username=$username,phone=$phone,email=$email,active=$active,can_adjust_shop_stock=$stockPermission,is_owner=$owner,is_supervisor=$supervisor,updated_by=$actor,updated_at=$now"
                + (input.Password.Length == 0 ? "" : ",salt=$salt,password_hash=$hash,iterations=210000,failed_attempts=0,locked_until=NULL") + " WHERE id=$id";
        command.ExecuteNonQuery();
        if (id is null || input.Password.Length > 0) {
            // must_change_password is written only when a password is set. An update that leaves
            // the password empty keeps the stored flag.
            command.CommandText = "UPDATE employees SET must_change_password=$required WHERE id=$id";
            // The well-known password user1234 always forces a change on next sign-in, even when
            // the caller left RequirePasswordChange false.
            command.Parameters.AddWithValue("$required", input.RequirePasswordChange || input.Password == "user1234");
            command.ExecuteNonQuery();
        }
        if (input.CustomerId is { } customerId) {
            // A customer link is accepted only on create. Throwing here disposes the uncommitted
            // transaction, so every write above is rolled back.
            if (id is not null) throw new ClientException("EmployeeInvalid");
            LinkEmploymentCustomer(connection, transaction, employeeId, customerId, input.Staff?.CustomerRevision);
        }
        SyncEmployeeCustomer(connection, transaction, employeeId.ToString(), name, phone, email, input.Active, actor, DateTimeOffset.UtcNow, input.Staff, employmentLinked);
        // On create, before is null, so the audit entry has no prior state.
        Audit(connection, transaction, employeeId.ToString(), id is null ? "EmployeeCreated" : "EmployeeUpdated", actor, before, JsonSerializer.Serialize(new { Name = name, Username = username, Phone = phone, Email = email, Active = input.Active, CanAdjustShopStock = input.CanAdjustShopStock, PasswordChanged = input.Password.Length > 0, Staff = input.Staff, IsOwner = input.IsOwner, IsSupervisor = input.IsSupervisor, Role = role.ToString() }));
        transaction.Commit();
    }
    internal LocalSession Authenticate(string username, string password, DateTimeOffset now) {
        var result = TryAuthenticate(username, password, now);
        // When TryAuthenticate gives no session, this throws its error code, or InvalidCredentials
        // if it gave none.
        return result.Session ?? throw new ClientException(result.ErrorCode ?? "InvalidCredentials");
    }
    internal SignInResult TryAuthenticate(string username, string password, DateTimeOffset now) {
        using var connection = Open();
        using var transaction = connection.BeginTransaction();
        using var command = connection.CreateCommand();
        command.Transaction = transaction;
        command.CommandText = "SELECT id,name,username,active,salt,password_hash,iterations,failed_attempts,locked_until,revision,is_owner,is_supervisor,must_change_password FROM employees WHERE normalized_username=$name AND owner_account_id IS NULL AND deleted=0";
        // The name is trimmed and upper-cased the same way SaveEmployee builds
        // normalized_username, so sign-in ignores case.
        command.Parameters.AddWithValue("$name", username.Trim().ToUpperInvariant());
        using var reader = command.ExecuteReader();
        // Unknown and inactive users get the same error and cause no write or audit entry.
        if (!reader.Read() || !reader.GetBoolean(3)) return new(null, "InvalidCredentials");
        // While a lock is active, the call returns before hashing, so attempts during the lockout
        // do not add to the failure count.
        if (!reader.IsDBNull(8) && DateTimeOffset.Parse(reader.GetString(8), CultureInfo.InvariantCulture) > now) return new(null, "LoginLocked");
        var id = reader.GetString(0);
        var display = $"{reader.GetString(1)} ({reader.GetString(2)})";
        var salt = (byte[])reader[4];
        var expected = (byte[])reader[5];
        var iterations = reader.GetInt32(6);
        var failures = reader.GetInt32(7);
        var revision = reader.GetInt64(9);
        var owner = reader.GetBoolean(10);
        var supervisor = reader.GetBoolean(11);
        var mustChange = reader.GetBoolean(12);
        reader.Close();
        // Stored iteration counts outside 100,000 to 1,000,000 and passwords over 128 characters
        // are refused before PBKDF2 runs. This keeps the cost of hashing bounded.
        if (iterations is < 100000 or > 1000000 || password.Length > 128) return new(null, "InvalidCredentials");
        var actual = Rfc2898DeriveBytes.Pbkdf2(password, salt, iterations, HashAlgorithmName.SHA256, 32);
        var valid = CryptographicOperations.FixedTimeEquals(expected, actual);
        command.CommandText = "UPDATE employees SET failed_attempts=$failures,locked_until=$locked WHERE id=$id";
        command.Parameters.AddWithValue("$id", id);
        // The failure count is capped at 5, and a success resets it to 0.
        command.Parameters.AddWithValue("$failures", valid ? 0 : Math.Min(failures + 1, 5));
        // A lock is set when the stored count was already 4 or more. For example, a count of 3 and
        // a wrong password stores 4 with no lock. The next failure stores 5 and locks for 30
        // seconds. Each failure after that locks again until a success.
        command.Parameters.AddWithValue("$locked", valid || failures < 4 ? DBNull.Value : now.AddSeconds(30).ToString("O"));
        command.ExecuteNonQuery();
        // The audit actor is the display form, "Name (username)".
        Audit(connection, transaction, id, valid ? "EmployeeSignedIn" : "EmployeeLoginFailed", display, null, "{}");
        transaction.Commit();
        // The session keeps the row's revision and role flags. CheckSession compares them later,
        // so any change that bumps the revision ends this session.
        return valid ? new(new LocalSession(Guid.Parse(id), display, owner, revision, supervisor, mustChange), null) : new(null, "InvalidCredentials");
    }
    public void CheckSession() {
        var current = sessionProvider() ?? throw new ClientException("InvalidCredentials");
        // An owner session with no EmployeeId skips the database check completely.
        if (current.EmployeeId is null && current.IsOwner) return;
        using var connection = Open();
        using var command = connection.CreateCommand();
        // Exactly one row must match the id, active state, revision and both role flags. An edit,
        // deactivation or demotion elsewhere makes the count 0, which raises EmployeeSessionEnded.
        command.CommandText = "SELECT count(*) FROM employees WHERE id=$id AND active=1 AND revision=$revision AND is_owner=$owner AND is_supervisor=$supervisor";
        command.Parameters.AddWithValue("$id", current.EmployeeId.ToString());
        command.Parameters.AddWithValue("$revision", current.Revision);
        command.Parameters.AddWithValue("$owner", current.IsOwner);
        command.Parameters.AddWithValue("$supervisor", current.IsSupervisor);
        if ((long)command.ExecuteScalar()! != 1) throw new ClientException("EmployeeSessionEnded");
    }
    /// <summary>
    /// The session a job starts with, checked by CheckSession; db, tx and writer are accepted and not used.
    /// </summary>
    LocalSession Current(SqliteConnection db, SqliteTransaction? tx, bool writer = true) { CheckSession(); return sessionProvider()!; }
    public OpeningWeek ReadHours() {
        Owner();
        using var connection = Open();
        using var command = connection.CreateCommand();
        command.CommandText = "SELECT revision,payload FROM opening_hours WHERE singleton=1";
        using var reader = command.ExecuteReader();
        // This expects the singleton row to exist.
        reader.Read();
        var revision = reader.GetInt64(0);
        // With no stored payload, seven default days numbered 0 to 6 are built. Their 540 and 1080
        // fall in the 0 to 1439 minute range that SaveHours checks, which is 09:00 and 18:00.
        IReadOnlyList<OpeningDay>? days = reader.IsDBNull(1) ? Enumerable.Range(0, 7).Select(day => new OpeningDay(day, true, 540, 1080, 2, null, null, null)).ToArray() : JsonSerializer.Deserialize<List<OpeningDay>>(reader.GetString(1));
        return new(revision, days!);
    }
    public void SaveHours(OpeningWeek input, DateOnly? rosterEffectiveFrom = null) {
        var actor = Owner();
        // Exactly seven days must be given, with each day number from 0 to 6 appearing once. Times
        // must be from 0 to 1439. Closed days skip the order checks. On open days Opens must come
        // before Closes, and a second shift must start strictly between them. For example, Opens
        // 540 with Closes 1080 accepts 780 but rejects 540.
        if (input.Days.Count != 7 || !input.Days.Select(x => x.Day).Order().SequenceEqual(Enumerable.Range(0, 7)) || input.Days.Any(x => x.ShiftCount is < 1 or > 2 || x.Opens is < 0 or >= 1440 || x.Closes is < 0 or >= 1440 || (!x.Closed && (x.Opens >= x.Closes || (x.ShiftCount == 2 && (x.SecondShiftStarts <= x.Opens || x.SecondShiftStarts >= x.Closes)))))) throw new ClientException("OpeningHoursInvalid");
        using var connection = Open();
        using var transaction = connection.BeginTransaction();
        using var command = connection.CreateCommand();
        command.Transaction = transaction;
        command.CommandText = "SELECT revision,payload FROM opening_hours WHERE singleton=1";
        string? before;
        List<OpeningScheduleDay> beforeSchedule;
        using (var reader = command.ExecuteReader()) {
            reader.Read();
            if (reader.GetInt64(0) != input.Revision) throw new ClientException("WorkforceChanged");
            before = reader.IsDBNull(1) ? null : reader.GetString(1);
        }
        // The schedule is captured before the payload UPDATE and passed to UpdateOpeningSchedule
        // as the prior state.
        beforeSchedule = CaptureOpeningSchedule(connection, transaction);
        // The payload is stored sorted by day number, whatever order the caller gave.
        var payload = JsonSerializer.Serialize(input.Days.OrderBy(x => x.Day));
        command.CommandText = "UPDATE opening_hours SET revision=revision+1,payload=$payload WHERE singleton=1";
        command.Parameters.AddWithValue("$payload", payload);
        command.ExecuteNonQuery();
        UpdateOpeningSchedule(connection, transaction, beforeSchedule, actor);
        // The weekly roster is rewritten only when an effective date is given.
        if (rosterEffectiveFrom is { } oneTimeEffectiveFrom) SaveWeeklyRoster(connection, transaction, input, oneTimeEffectiveFrom, actor);
        Audit(connection, transaction, "OpeningHours", "OpeningHoursUpdated", actor, before, payload);
        transaction.Commit();
    }
    public HolidayHours ReadHolidayHours() {
        Owner();
        using var connection = Open();
        using var command = connection.CreateCommand();
        command.CommandText = "SELECT revision,payload FROM holiday_hours WHERE singleton=1";
        using var reader = command.ExecuteReader();
        reader.Read();
        var revision = reader.GetInt64(0);
        // With no stored payload, one default entry is built for each SalonHoliday value.
        IReadOnlyList<HolidayOpening> items = reader.IsDBNull(1) ? Enum.GetValues<SalonHoliday>().Select(x => new HolidayOpening(x, true, true, 540, 1080, 2, null)).ToArray() : JsonSerializer.Deserialize<List<HolidayOpening>>(reader.GetString(1))!;
        return new(revision, items);
    }
}
