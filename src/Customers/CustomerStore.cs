using System.Globalization;
using System.Text;
using Microsoft.Data.Sqlite;
using RalvaTec.Local.Storage;
using RalvaTec.Local.Workforce;

namespace RalvaTec.Local.Customers;
public sealed class CustomerStore(string connectionString, Func<LocalSession?>? session)
{
    private SqliteConnection Open(){var db=new SqliteConnection(connectionString);db.Open();return db;}
    /// <summary>
    /// The salon's billing mode; a mode not chosen yet (NULL) gives BillingModeRequired, as in
    /// pricing and checkout.
    /// </summary>
    public BillingMode Billing
    {get{using var db=Open();using var c=db.CreateCommand();c.CommandText="SELECT billing_mode FROM salon_settings WHERE singleton=1";
        return Enum.Parse<BillingMode>(c.ExecuteScalar() as string??throw new ClientException("BillingModeRequired"));}}
    /// <summary>
    /// Lower case with accents removed, e.g. "Ána BÉE" gives "ana bee"; search_text and
    /// nickname_search are written with the same normalisation.
    /// </summary>
    public static string NormalizeSearch(string value)=>new string(value.Normalize(NormalizationForm.FormD).Where(c=>CharUnicodeInfo.GetUnicodeCategory(c)!=UnicodeCategory.NonSpacingMark).ToArray()).ToLowerInvariant();
    /// <summary>
    /// Reads one customer; a missing id gives CustomerChanged. Callers that already checked the
    /// session pass none.
    /// </summary>
    public CustomerRecord Get(Guid id,DateTimeOffset now)
    {
        if(session is not null)new WorkforceStore(connectionString,session).CheckSession();
        CreditExpiry.Prepare(connectionString,now,id);
        using var db=Open();using var c=db.CreateCommand();
        c.CommandText="SELECT id,first_name,last_name,phone,email,language,minute_balance,money_balance_minor,is_staff,staff_monthly_limit,staff_remaining,staff_period,is_inactive,age_verified,note,revision,updated_by,updated_at,age_verified_at,age_verified_by,age_document_type,age_revocation_reason,age_revoked_by,age_revoked_at,number,staff_allowance_configured,employee_id,is_owner,wallet_id,is_service,nickname,nfc_uid FROM customers WHERE id=$id";
        c.Parameters.AddWithValue("$id",id.ToString());using var r=c.ExecuteReader();if(!r.Read())throw new ClientException("CustomerChanged");
        string? S(int i)=>r.IsDBNull(i)?null:r.GetString(i);DateTimeOffset? T(int i)=>r.IsDBNull(i)?null:DateTimeOffset.Parse(r.GetString(i),CultureInfo.InvariantCulture);
        // Same rule as checkout: an allowance from an earlier staff period counts as the full limit.
        var remaining=r.GetBoolean(8)&&string.CompareOrdinal(r.GetString(11),StaffWeek.Period(now))<0?r.GetInt64(9):r.GetInt64(10);
        return new(Guid.Parse(r.GetString(0)),r.GetString(1),r.GetString(2),r.GetString(3),r.GetString(4),r.GetString(5),r.GetInt64(6),r.GetInt64(7),r.GetBoolean(8),r.GetInt64(9),remaining,
            r.GetBoolean(12),r.GetBoolean(13),r.GetString(14),r.GetInt64(15),r.GetString(16),T(17)!.Value,T(18),S(19),S(20),S(21),S(22),T(23),r.IsDBNull(24)?0:r.GetInt64(24),r.GetBoolean(25),
            r.IsDBNull(26)?null:Guid.Parse(r.GetString(26)),r.GetBoolean(27),r.IsDBNull(28)?null:Guid.Parse(r.GetString(28)),r.GetBoolean(29),r.GetString(30),S(31));
    }
}
