using Microsoft.Data.Sqlite;

namespace RalvaTec.Local.Customers;

internal static class CustomerSchema
{
    public static void Ensure(SqliteConnection db){
        // Disposing the transaction without Commit rolls it back, so a failure at any step leaves
        // the schema as it was.
        using var tx = db.BeginTransaction();
        // Microsoft.Data.Sqlite rejects commands on a connection that has an open transaction
        // unless Transaction is set.
        using var c = db.CreateCommand(); c.Transaction = tx;
        c.CommandText = """
CREATE TABLE IF NOT EXISTS customers (
    id TEXT PRIMARY KEY, first_name TEXT NOT NULL, last_name TEXT NOT NULL, phone TEXT NOT NULL, email TEXT NOT NULL,
    language TEXT NOT NULL, search_text TEXT NOT NULL,
    minute_balance INTEGER NOT NULL CHECK(minute_balance>=0), money_balance_minor INTEGER NOT NULL CHECK(money_balance_minor>=0),
    is_staff INTEGER NOT NULL CHECK(is_staff IN(0,1)), staff_monthly_limit INTEGER NOT NULL CHECK(staff_monthly_limit>=0),
    staff_remaining INTEGER NOT NULL CHECK(staff_remaining>=0), staff_period TEXT NOT NULL,
    is_inactive INTEGER NOT NULL DEFAULT 0 CHECK(is_inactive IN(0,1)),
    age_verified INTEGER NOT NULL DEFAULT 0 CHECK(age_verified IN(0,1)),
    age_verified_at TEXT, age_verified_by TEXT, age_document_type TEXT,
    note TEXT NOT NULL, revision INTEGER NOT NULL DEFAULT 1, created_by TEXT NOT NULL, created_at TEXT NOT NULL,
    updated_by TEXT NOT NULL, updated_at TEXT NOT NULL);
CREATE INDEX IF NOT EXISTS customers_status_name ON customers(is_inactive,last_name,first_name,id);
CREATE TABLE IF NOT EXISTS customer_events (
    id INTEGER PRIMARY KEY, customer_id TEXT NOT NULL REFERENCES customers(id), action TEXT NOT NULL,
    actor TEXT NOT NULL, occurred_at TEXT NOT NULL, reason TEXT NOT NULL,
    minutes_before INTEGER NOT NULL, minutes_after INTEGER NOT NULL,
    money_before INTEGER NOT NULL, money_after INTEGER NOT NULL,
    staff_before INTEGER NOT NULL, staff_after INTEGER NOT NULL);
CREATE TABLE IF NOT EXISTS customer_import_batches(fingerprint TEXT PRIMARY KEY,imported INTEGER NOT NULL,skipped INTEGER NOT NULL,actor TEXT NOT NULL,completed_at TEXT NOT NULL);
CREATE INDEX IF NOT EXISTS customer_events_customer ON customer_events(customer_id,id);

""";
        c.ExecuteNonQuery();
        c.CommandText = "PRAGMA table_info(customers)";
        var names=new System.Collections.Generic.HashSet<string>();
        // Column 1 of table_info is the column name. This set is read once and is not refreshed
        // after the ALTERs below.
        using(var r=c.ExecuteReader())while(r.Read())names.Add(r.GetString(1));
        foreach(var (name,type) in new[]{("age_revocation_reason","TEXT"),("age_revoked_by","TEXT"),("age_revoked_at","TEXT")})
            if(!names.Contains(name)){c.CommandText="ALTER TABLE customers ADD COLUMN "+name+" "+type;c.ExecuteNonQuery();}
        // SQLite only adds a NOT NULL column when it has a non-null default, hence the defaults
        // here. number starts nullable and is filled below.
        foreach(var (name,type) in new[]{("nfc_uid","TEXT"),("nickname","TEXT NOT NULL DEFAULT ''"),
            ("nickname_search","TEXT NOT NULL DEFAULT ''"),("number","INTEGER"),
            ("staff_allowance_configured","INTEGER NOT NULL DEFAULT 1 CHECK(staff_allowance_configured IN(0,1))"),
            ("employee_id","TEXT"),
            ("is_owner","INTEGER NOT NULL DEFAULT 0 CHECK(is_owner IN(0,1))"),
            ("owner_account_id","INTEGER"),("wallet_id","TEXT"),
            ("is_service","INTEGER NOT NULL DEFAULT 0 CHECK(is_service IN(0,1))")})
            if(!names.Contains(name)){c.CommandText="ALTER TABLE customers ADD COLUMN "+name+" "+type;c.ExecuteNonQuery();}
        // On the run that first adds this column, staff with a monthly limit above zero are marked
        // unconfigured with zero remaining, and their revision is bumped.
        if(!names.Contains("staff_weekly_sessions")){
            c.CommandText="ALTER TABLE customers ADD COLUMN staff_weekly_sessions INTEGER NOT NULL DEFAULT 1; UPDATE customers SET staff_allowance_configured=0,staff_remaining=0,revision=revision+1 WHERE is_staff=1 AND staff_monthly_limit>0";c.ExecuteNonQuery();}
        // Rows without a number are ranked by rowid after the current maximum. For example, with
        // max 10, missing rows with rowids 3 and 7 get 11 and 12. MATERIALIZED fixes these values
        // before the update runs. The partial unique indexes allow at most one service customer
        // and one customer per owner_account_id or employee_id.
        c.CommandText="""
WITH missing AS MATERIALIZED (SELECT id,ROW_NUMBER() OVER(ORDER BY rowid)+(SELECT COALESCE(MAX(number),0) FROM customers) AS assigned FROM customers WHERE number IS NULL)
UPDATE customers SET number=(SELECT assigned FROM missing WHERE missing.id=customers.id) WHERE number IS NULL;
CREATE UNIQUE INDEX IF NOT EXISTS customers_owner_account ON customers(owner_account_id) WHERE owner_account_id IS NOT NULL;
CREATE UNIQUE INDEX IF NOT EXISTS customers_service ON customers(is_service) WHERE is_service=1;
CREATE UNIQUE INDEX IF NOT EXISTS customers_number ON customers(number);
CREATE UNIQUE INDEX IF NOT EXISTS customers_employee ON customers(employee_id) WHERE employee_id IS NOT NULL;
""";
        c.ExecuteNonQuery();
        // An update that sets wallet_id aborts with SharedWalletFull when three other customers
        // already hold it. After a balance change on a wallet member, each other member whose
        // balances differ gets a SharedWalletUpdated event naming the changed customer, with
        // staff_before equal to staff_after. That member then receives the same balances, a
        // revision bump and the updater.
        c.CommandText="""
CREATE INDEX IF NOT EXISTS customers_wallet ON customers(wallet_id) WHERE wallet_id IS NOT NULL;
CREATE TRIGGER IF NOT EXISTS shared_wallet_capacity BEFORE UPDATE OF wallet_id ON customers
WHEN NEW.wallet_id IS NOT NULL AND (SELECT count(*) FROM customers WHERE wallet_id=NEW.wallet_id AND id<>NEW.id)>=3
BEGIN SELECT RAISE(ABORT,'SharedWalletFull'); END;
CREATE TRIGGER IF NOT EXISTS shared_wallet_balance AFTER UPDATE OF minute_balance,money_balance_minor ON customers
WHEN NEW.wallet_id IS NOT NULL AND (NEW.minute_balance<>OLD.minute_balance OR NEW.money_balance_minor<>OLD.money_balance_minor)
BEGIN
    INSERT INTO customer_events(customer_id,action,actor,occurred_at,reason,minutes_before,minutes_after,money_before,money_after,staff_before,staff_after)
    SELECT id,'SharedWalletUpdated',NEW.updated_by,NEW.updated_at,(SELECT trim(first_name||' '||last_name) FROM customers WHERE id=NEW.id),minute_balance,NEW.minute_balance,money_balance_minor,NEW.money_balance_minor,staff_remaining,staff_remaining
    FROM customers WHERE wallet_id=NEW.wallet_id AND id<>NEW.id AND (minute_balance<>NEW.minute_balance OR money_balance_minor<>NEW.money_balance_minor);
    UPDATE customers SET minute_balance=NEW.minute_balance,money_balance_minor=NEW.money_balance_minor,revision=revision+1,updated_by=NEW.updated_by,updated_at=NEW.updated_at
    WHERE wallet_id=NEW.wallet_id AND id<>NEW.id AND (minute_balance<>NEW.minute_balance OR money_balance_minor<>NEW.money_balance_minor);
END;
"""; c.ExecuteNonQuery();
        // The version is set inside the transaction, so it commits together with the schema
        // changes.
        c.CommandText="PRAGMA user_version=4";c.ExecuteNonQuery();tx.Commit();
    }
}
