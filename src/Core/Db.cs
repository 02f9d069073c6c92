/*
 * Gives the rest of the program one way into the database. Init picks a writable data folder and
 * builds the SQLite connection string. It registers a DateTime handler with Dapper, then either
 * binds to a remote database or creates, updates and seeds the local file. Each helper (Query,
 * One, Scalar, Exec, Insert, Table) gets a fresh open connection from Open, runs one statement and
 * disposes it, so no connection is shared between calls. Open picks the remote or local connection
 * from _remote, which Init and UseRemote set. Init must run before anything else, because _cs,
 * DataFolder and DbPath are only assigned there.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.IO;
using System.Linq;
using Dapper;
using Microsoft.Data.Sqlite;

namespace ObdeTec.Core
{
    public static class Db
    {
        /// <summary>
        /// Connection string for the local file, assigned only by Init and reused by every
        /// OpenLocal call.
        /// </summary>
        static string _cs;
        public static string DataFolder { get; private set; }
        public static string DbPath { get; private set; }
        /// <summary>
        /// Order matters here: the connection string and Dapper handler come first, then the
        /// network settings decide whether the local schema is touched at all.
        /// </summary>
        public static void Init()
        {
            DataFolder = System.Environment.GetEnvironmentVariable("TODOS_DATA")
                ?? Path.Combine(System.Environment.GetFolderPath(System.Environment.SpecialFolder.CommonApplicationData), "ObdeTec");
            // Creating the folder is not proof it can be written, so an empty ".w" file is written
            // as a probe; any failure in either step moves to the per-user folder instead.
            try
            {
                Directory.CreateDirectory(DataFolder);
                File.WriteAllText(Path.Combine(DataFolder, ".w"), "");
            }
            catch
            {
                DataFolder = Path.Combine(System.Environment.GetFolderPath(System.Environment.SpecialFolder.LocalApplicationData), "ObdeTec");
                Directory.CreateDirectory(DataFolder);
            }
            DbPath = Path.Combine(DataFolder, "todos.db");
            // ForeignKeys = true makes SQLite enforce the references and "on delete cascade / set
            // null" clauses in Schema; DefaultTimeout gives commands 30 seconds.
            _cs = new SqliteConnectionStringBuilder { DataSource = DbPath, ForeignKeys = true, DefaultTimeout = 30 }.ToString();
            // The handler is registered process-wide, so every Dapper call in the program writes
            // and reads DateTime through DateTimeHandler from here on.
            Dapper.SqlMapper.AddTypeHandler(new DateTimeHandler());
            Network.Load();
            // A client pings the server through "db/ping" and returns early, so Schema, Migrate
            // and Seed run only when the local file is the live database.
            if (Network.IsClient) { _remote = new RemoteDb(Network.Server, Network.Key); _remote.Call("db/ping", new { }); return; }
            // Schema must run before Migrate and Seed, which read and alter tables it creates.
            using (var c = OpenLocal()) { c.Execute(Schema); Migrate(c); Seed(c); }
        }
        /// <summary>
        /// When set, Open hands out connections from this object instead of the local file.
        /// </summary>
        static RemoteDb _remote;
        public static bool IsRemote => _remote != null;
        /// <summary>
        /// Passing a null server clears the remote binding, so later Open calls go back to the
        /// local file; the key is ignored in that case.
        /// </summary>
        public static void UseRemote(string server, string key) { _remote = server == null ? null : new RemoteDb(server, key); }

        /// <summary>
        /// Returns an already opened connection; the caller owns it and must dispose it, as the
        /// helpers below do with "using".
        /// </summary>
        public static DbConnection Open()
        {
            if (_remote != null) { var r = _remote.Connect(); r.Open(); return r; }
            return OpenLocal();
        }
        /// <summary>
        /// Each call makes a new SqliteConnection. Backup, Restore and Init use this directly so
        /// they always act on the local file, even when a remote is bound.
        /// </summary>
        public static SqliteConnection OpenLocal()
        { var c = new SqliteConnection(_cs); c.Open(); return c; }
        /// <summary>
        /// ToList materialises the rows before the connection is disposed at the end of the method.
        /// </summary>
        public static List<T> Query<T>(string sql, object p = null) { using var c = Open(); return c.Query<T>(sql, p).ToList(); }
        /// <summary>
        /// Returns default(T) when the query yields no row.
        /// </summary>
        public static T One<T>(string sql, object p = null) { using var c = Open(); return c.QueryFirstOrDefault<T>(sql, p); }
        /// <summary>
        /// A null or DBNull result gives default(T). Otherwise the value is converted to T, or to
        /// its underlying type when T is nullable. Example: SQLite returns a long 5 for count(*),
        /// and Scalar&lt;int?&gt; converts it through int to 5, while an empty result gives null (0
        /// for plain int).
        /// </summary>
        public static T Scalar<T>(string sql, object p = null) { using var c = Open(); var o = c.ExecuteScalar(sql, p); return o == null || o is DBNull ? default : (T)Convert.ChangeType(o, Nullable.GetUnderlyingType(typeof(T)) ?? typeof(T)); }
        public static int Exec(string sql, object p = null) { using var c = Open(); return c.Execute(sql, p); }
        /// <summary>
        /// last_insert_rowid() is per connection, which is why it is read on the same connection
        /// that ran the insert rather than through another helper call.
        /// </summary>
        public static long Insert(string sql, object p = null) { using var c = Open(); c.Execute(sql, p); return c.ExecuteScalar<long>("select last_insert_rowid()"); }
        /// <summary>
        /// Builds a DataTable with a column type chosen from the values actually returned.
        /// </summary>
        public static System.Data.DataTable Table(string sql, object p = null)
        {
            using var c = Open();
            using var r = c.ExecuteReader(sql, p);
            var rows = new List<object[]>();
            // All rows are read first because each column's type is chosen from every value in it.
            while (r.Read()) { var v = new object[r.FieldCount]; r.GetValues(v); rows.Add(v); }
            var dt = new System.Data.DataTable();
            for (int i = 0; i < r.FieldCount; i++)
            {
                // Duplicate names, such as two "Id" columns from a join, get underscores appended:
                // the second becomes "Id_", a third "Id__".
                string n = r.GetName(i); while (dt.Columns.Contains(n)) n += "_";
                // Non-null value types seen in column i. If none exist (no rows or all null), the
                // column becomes string. A mix of only long and double becomes double, only long
                // stays long, one other type is used as is, and anything else mixed becomes
                // object. Example: values 3 and 2.5 give double; 3 and "x" give object.
                var types = rows.Select(x => x[i]).Where(v => v is not DBNull && v != null).Select(v => v.GetType()).Distinct().ToList();
                Type col = types.Count == 0 ? typeof(string)
                    : types.All(x => x == typeof(long) || x == typeof(double))
                        ? (types.Contains(typeof(double)) ? typeof(double) : typeof(long))
                        : types.Count == 1 ? types[0] : typeof(object);
                dt.Columns.Add(n, col);
            }
            foreach (var row in rows)
            {
                var dr = dt.NewRow();
                for (int i = 0; i < row.Length; i++)
                    dr[i] = row[i] is DBNull || row[i] == null ? DBNull.Value : dt.Columns[i].DataType == typeof(double) ? Convert.ToDouble(row[i]) : row[i];
                dt.Rows.Add(dr);
            }
            return dt;
        }
        /// <summary>
        /// Copies the live local file to target using SQLite's online backup, which gives a
        /// consistent copy while the store stays open. Pooling is off so the target file is
        /// released when dst is disposed.
        /// </summary>
        public static void BackupLocal(string target)
        {
            using var src = OpenLocal();
            using var dst = new SqliteConnection(new SqliteConnectionStringBuilder { DataSource = target, Pooling = false }.ToString());
            dst.Open();
            src.BackupDatabase(dst);
        }
        /// <summary>Copie cohérente de la base par le canal courant (local ou réseau).</summary>
        public static void Backup(string target)
        {
            if (_remote != null)
            {
                // On a remote binding the server supplies the whole database as bytes, which
                // overwrite target.
                File.WriteAllBytes(target, _remote.Download("db/backup"));
                return;
            }
            using var src = OpenLocal();
            using var dst = new SqliteConnection(new SqliteConnectionStringBuilder { DataSource = target, Pooling = false }.ToString());
            dst.Open();
            src.BackupDatabase(dst);
        }
        /// <summary>
        /// Copies source over the local store, replacing its whole content. The source is opened
        /// read-only so it cannot change.
        /// </summary>
        public static void Restore(string source)
        {
            using var src = new SqliteConnection(new SqliteConnectionStringBuilder { DataSource = source, Mode = SqliteOpenMode.ReadOnly, Pooling = false }.ToString());
            // Restaurer sur un terminal n'a pas de sens : la base maître fait foi.
            if (_remote != null) throw new InvalidOperationException(L.T("Network.RestoreOnMain"));
            // The source is opened only after the remote check, so a terminal throws before
            // touching either file.
            src.Open();
            using var dst = OpenLocal();
            src.BackupDatabase(dst);
        }

        /// <summary>
        /// Records SchemaVersion '1' only when no value exists; an existing value is never changed
        /// here.
        /// </summary>
        static void Migrate(SqliteConnection c)
        {
            if (c.ExecuteScalar<string>("select Value from AppProperty where Name='SchemaVersion'") == null)
                c.Execute("insert into AppProperty(Name,Value) values('SchemaVersion','1')");
        }
        /// <summary>
        /// Runs on every local start. Each default block fills its table only when that table is
        /// empty, so user edits survive, but a table emptied by the user is refilled at the next
        /// start.
        /// </summary>
        static void Seed(SqliteConnection c)
        {
            // Les bases existantes gagnent les colonnes ajoutées après coup, sans rien supprimer.
            void Column(string table, string name, string def)
            {
                var cols = c.Query<string>("select name from pragma_table_info('" + table + "')");
                if (cols.Contains(name)) return;
                // SQLite only adds a NOT NULL column when a non-null default is given, so each def
                // with "not null" must carry a default, as every such call below does.
                c.Execute($"alter table {table} add column {name} {def}");
            }
            // DocumentType rows get explicit Ids 1 to 7, unlike the other seeded tables, which
            // take autoincrement ids.
            if (c.ExecuteScalar<long>("select count(*) from DocumentType") == 0)
                c.Execute(@"insert into DocumentType(Id,Code,Name,Category,StockDirection,PriceType) values
                (1,'100','Purchase','Expenses',1,0),
                (2,'120','StockReturn','Expenses',-1,0),
                (3,'200','Sales','Sales',-1,1),
                (4,'220','Refund','Sales',1,1),
                (5,'230','Proforma','Sales',0,1),
                (6,'300','InventoryCount','Inventory',0,0),
                (7,'400','LossAndDamage','Loss',-1,0)");
            if (c.ExecuteScalar<long>("select count(*) from PaymentType") == 0)
                c.Execute(@"insert into PaymentType(Name,Code,IsCustomerRequired,IsChangeAllowed,MarkAsPaid,OpenCashDrawer,IsQuickPayment,IsEnabled,Shortcut,Ordinal,IsFiscal) values
                ('Espèces','CASH',0,1,1,1,1,1,'F5',1,1),
                ('Carte bancaire','CARD',0,0,1,0,1,1,'F11',2,1),
                ('Chèque','CHEQUE',0,0,1,0,0,1,'',3,1),
                ('Crédit client','CREDIT',1,0,0,0,0,1,'',4,0)");
            if (c.ExecuteScalar<long>("select count(*) from Tax") == 0)
                c.Execute(@"insert into Tax(Name,Rate,Code,IsFixed,IsEnabled) values
                ('TVA 20%',20,'A',0,1),('TVA 14%',14,'B',0,1),('TVA 10%',10,'C',0,1),('TVA 7%',7,'D',0,1),('Exonéré',0,'E',0,1)");
            if (c.ExecuteScalar<long>("select count(*) from Country") == 0)
                c.Execute(@"insert into Country(Name,Code) values ('Maroc','MA'),('Algérie','DZ'),('Tunisie','TN'),('France','FR'),('Espagne','ES'),('Belgique','BE')");
            if (c.ExecuteScalar<long>("select count(*) from VoidReason") == 0)
                c.Execute(@"insert into VoidReason(Name) values ('Erreur de saisie'),('Client a changé d''avis'),('Produit défectueux')");
            // A single Company row with Id 1 and an empty name.
            if (c.ExecuteScalar<long>("select count(*) from Company") == 0)
                c.Execute("insert into Company(Id,Name) values(1,'')");
            // For a new file AllowNoStock already exists from Schema and is skipped; the other
            // columns exist only through these calls, on new and old files alike.
            Column("Product", "AllowNoStock", "integer not null default 0");
            Column("Product", "PackSize", "real not null default 0");
            Column("Product", "PackPrice", "real not null default 0");
            Column("Product", "PackBarcode", "text");
            Column("PosOrderItem", "Pack", "real not null default 1");
            Column("PosOrderItem", "PriceManual", "integer not null default 0");
            // Les bases existantes gagnent les nouveaux droits avec leur valeur par défaut.
            foreach (var kv in SecurityKeys.Defaults)
                c.Execute("insert or ignore into SecurityKey(Name,Level) values(@Name,@Level)", new { Name = kv.Key, Level = kv.Value });
            if (c.ExecuteScalar<long>("select count(*) from FloorPlan") == 0)
                c.Execute("insert into FloorPlan(Name,Color) values('Salle','#2B3A4A')");
        }
        /// <summary>
        /// Dapper type handler for DateTime parameters and values.
        /// </summary>
        class DateTimeHandler : SqlMapper.TypeHandler<DateTime>
        {
            /// <summary>
            /// Stores DateTime as "yyyy-MM-dd HH:mm:ss" text, so fractions of a second and the
            /// DateTime kind are dropped.
            /// </summary>
            public override void SetValue(IDbDataParameter parameter, DateTime value) => parameter.Value = value.ToString("yyyy-MM-dd HH:mm:ss");
            /// <summary>
            /// Values already typed as DateTime pass through; text is parsed with DateTime.Parse
            /// under the current culture.
            /// </summary>
            public override DateTime Parse(object value) => value is DateTime d ? d : DateTime.Parse(value.ToString());
        }
        /// <summary>
        /// Every statement is "if not exists", so running it on each start is harmless. It never
        /// changes an existing table, which is why columns added later go through Column in Seed.
        /// WAL journal mode is stored in the database file once set. Stock keeps one row per
        /// product, and ProductTax and PriceListItem use composite keys so a pair cannot repeat.
        /// </summary>
        const string Schema = @"
pragma journal_mode=WAL;
create table if not exists AppProperty(Name text primary key, Value text);
create table if not exists Company(Id integer primary key, Name text, TaxNumber text, CommercialRegister text, IdentifiantFiscal text, ICE text, Address text, City text, PostalCode text, CountryId integer, Phone text, Email text, Website text, BankAccount text, BankName text, Logo blob);
create table if not exists User(Id integer primary key autoincrement, FirstName text not null, LastName text, Username text, Password text, AccessLevel integer not null default 1, Email text, IsEnabled integer not null default 1);
create table if not exists SecurityKey(Name text primary key, Level integer not null);
create table if not exists Tax(Id integer primary key autoincrement, Name text not null, Rate real not null default 0, Code text, IsFixed integer not null default 0, IsEnabled integer not null default 1);
create table if not exists Country(Id integer primary key autoincrement, Name text not null, Code text);
create table if not exists ProductGroup(Id integer primary key autoincrement, Name text not null, ParentId integer references ProductGroup(Id) on delete set null, Color text, Image blob, Rank integer not null default 0);
create table if not exists Product(Id integer primary key autoincrement, GroupId integer references ProductGroup(Id) on delete set null, Code text, Name text not null, Unit text, Cost real not null default 0, Markup real not null default 0, Price real not null default 0,
  IsTaxInclusive integer not null default 1, IsPriceChangeAllowed integer not null default 0, IsService integer not null default 0, IsEnabled integer not null default 1, IsUsingDefaultQuantity integer not null default 1, DefaultQuantity real not null default 1,
  Description text, Color text, Image blob, AgeRestriction integer not null default 0, Rank integer not null default 0, LastPurchasePrice real not null default 0,
  ReorderPoint real not null default 0, PreferredQuantity real not null default 0, LowStockWarning integer not null default 0, LowStockWarningQuantity real not null default 0, HasExpiration integer not null default 0, DateCreated text, DateUpdated text, AllowNoStock integer not null default 0);
create index if not exists IX_Product_Code on Product(Code);
create table if not exists ProductTax(ProductId integer not null references Product(Id) on delete cascade, TaxId integer not null references Tax(Id) on delete cascade, primary key(ProductId,TaxId));
create table if not exists Barcode(Id integer primary key autoincrement, ProductId integer not null references Product(Id) on delete cascade, Value text not null);
create index if not exists IX_Barcode_Value on Barcode(Value);
create table if not exists ProductComment(Id integer primary key autoincrement, ProductId integer references Product(Id) on delete cascade, Text text not null);
create table if not exists Stock(ProductId integer primary key references Product(Id) on delete cascade, Quantity real not null default 0);
create table if not exists Customer(Id integer primary key autoincrement, Code text, Name text not null, TaxNumber text, ICE text, Address text, City text, PostalCode text, CountryId integer, Phone text, Email text,
  Discount real not null default 0, IsCustomer integer not null default 1, IsSupplier integer not null default 0, IsEnabled integer not null default 1, DueDays integer not null default 0, TaxExempt integer not null default 0,
  LoyaltyCard text, Points real not null default 0, PriceListId integer, Notes text);
create table if not exists PaymentType(Id integer primary key autoincrement, Name text not null, Code text, IsCustomerRequired integer not null default 0, IsFiscal integer not null default 1, IsChangeAllowed integer not null default 0,
  MarkAsPaid integer not null default 1, OpenCashDrawer integer not null default 0, IsQuickPayment integer not null default 0, IsEnabled integer not null default 1, Shortcut text, Ordinal integer not null default 0);
create table if not exists DocumentType(Id integer primary key, Code text, Name text, Category text, StockDirection integer, PriceType integer);
create table if not exists Document(Id integer primary key autoincrement, Number text, DocumentTypeId integer not null, UserId integer, CustomerId integer, Date text not null, StockDate text, DueDate text, ExternalNumber text, OrderNumber text,
  Total real not null default 0, TotalBeforeTax real not null default 0, Tax real not null default 0, Discount real not null default 0, DiscountType integer not null default 0, DiscountApplyRule integer not null default 1,
  Paid integer not null default 0, Note text, InternalNote text, ZReportId integer, ReferenceDocumentId integer, ServiceType integer not null default 0, RoundingAdjustment real not null default 0, DateCreated text, DateUpdated text);
create index if not exists IX_Document_Date on Document(Date);
create table if not exists DocumentItem(Id integer primary key autoincrement, DocumentId integer not null references Document(Id) on delete cascade, ProductId integer not null, Quantity real not null, ExpectedQuantity real not null default 0,
  PriceBeforeTax real not null default 0, Price real not null default 0, Discount real not null default 0, DiscountType integer not null default 0, ProductCost real not null default 0,
  TotalBeforeTax real not null default 0, Total real not null default 0, TaxAmount real not null default 0, Comment text, ExpirationDate text);
create index if not exists IX_DocumentItem_Document on DocumentItem(DocumentId);
create table if not exists DocumentItemTax(DocumentItemId integer not null references DocumentItem(Id) on delete cascade, TaxId integer not null, Rate real not null, Amount real not null);
create table if not exists Payment(Id integer primary key autoincrement, DocumentId integer not null references Document(Id) on delete cascade, PaymentTypeId integer not null, Amount real not null, Date text not null, UserId integer, ZReportId integer);
create table if not exists PosOrder(Id integer primary key autoincrement, Number text, UserId integer, CustomerId integer, Discount real not null default 0, DiscountType integer not null default 0, ServiceType integer not null default 0, Name text, Note text, IsLocked integer not null default 0, TableId integer, DateCreated text);
create table if not exists PosOrderItem(Id integer primary key autoincrement, OrderId integer not null references PosOrder(Id) on delete cascade, ProductId integer not null, Quantity real not null, Price real not null, Discount real not null default 0, DiscountType integer not null default 0, Comment text, Round integer not null default 1, IsPrinted integer not null default 0, TaxOverride text, DateCreated text);
create table if not exists PosVoid(Id integer primary key autoincrement, ProductId integer, Quantity real, Price real, UserId integer, Reason text, OrderNumber text, Date text, ZReportId integer);
create table if not exists VoidReason(Id integer primary key autoincrement, Name text not null);
create table if not exists StartingCash(Id integer primary key autoincrement, UserId integer, Amount real not null, Type integer not null, Description text, Date text not null, ZReportId integer);
create table if not exists ZReport(Id integer primary key autoincrement, Number integer not null, DateFrom text, DateTo text, UserId integer, Total real, Content text);
create table if not exists UserCashOut(Id integer primary key autoincrement, UserId integer, ClosedBy integer, Date text, Total real, Content text);
create table if not exists Promotion(Id integer primary key autoincrement, Name text not null, StartDate text, EndDate text, Days integer not null default 127, StartTime text, EndTime text, IsEnabled integer not null default 1);
create table if not exists PromotionItem(Id integer primary key autoincrement, PromotionId integer not null references Promotion(Id) on delete cascade, ProductId integer, GroupId integer, DiscountPercent real not null default 0, PromoPrice real not null default 0, MinQuantity real not null default 0);
create table if not exists PriceList(Id integer primary key autoincrement, Name text not null, IsEnabled integer not null default 1, Description text);
create table if not exists PriceListItem(PriceListId integer not null references PriceList(Id) on delete cascade, ProductId integer not null references Product(Id) on delete cascade, Price real not null, primary key(PriceListId,ProductId));
create table if not exists LoyaltyTransaction(Id integer primary key autoincrement, CustomerId integer not null, DocumentId integer, Points real not null, Date text);
create table if not exists FloorPlan(Id integer primary key autoincrement, Name text not null, Color text);
create table if not exists FloorTable(Id integer primary key autoincrement, FloorPlanId integer not null references FloorPlan(Id) on delete cascade, Name text not null, X real, Y real, Width real, Height real, IsRound integer not null default 0, Color text);
create table if not exists OrderNote(Id integer primary key autoincrement, Text text not null);
create table if not exists KitchenPrinterGroup(GroupId integer primary key, Printer text);
";
    }
}
