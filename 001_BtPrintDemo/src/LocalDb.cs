/*
 * Keeps the kiosk's menu, orders, stock, settings and refund records in one SQLite file under the
 * application's data folder. Every public method calls Ensure first; on the first call of a
 * process, Ensure creates the folder, sets journal options, builds or extends the schema, and
 * imports the older text files once their target tables are empty. Each call then opens its own
 * connection and disposes it before returning. The code keeps whole-set writes inside a single
 * transaction so a failure leaves the previous rows intact: menu saves, settings saves, and an
 * order's stock decrement together with its rows.
 */
using System;
using System.Collections.Generic;
using System.Data.SQLite;
using System.Drawing.Drawing2D;
using System.Drawing.Printing;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Management;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Web.Script.Serialization;
using System.Windows.Forms;

namespace BtPrintDemo
{
    /// <summary>
    /// Static store with no connection kept between calls. The only shared state is the one-time
    /// initialisation flag and its lock.
    /// </summary>
    internal static class LocalDb
    {
        /// <summary>
        /// Lock object that serialises the first-time schema build and migration, so two threads
        /// starting together cannot both run them.
        /// </summary>
        private static readonly object Gate = new object();
        /// <summary>
        /// Becomes true only after the schema and all migrations have returned. If Ensure throws
        /// before then, the flag stays false and the next call runs the whole setup again.
        /// </summary>
        private static bool _ensured;

        /// <summary>
        /// Resolved against the application's base directory, not the current working directory, so
        /// the database location does not depend on how the program was launched.
        /// </summary>
        public static string DataDir { get { return Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "data"); } }
        public static string DbFile { get { return Path.Combine(DataDir, "orderkiosk.db"); } }

        /// <summary>
        /// Uses a double check: a lock-free fast path once setup is done, then a second test inside
        /// the lock so a thread that waited does not repeat the work. Every public entry point
        /// calls this before touching the database.
        /// </summary>
        public static void Ensure()
        {
            if (_ensured) return;
            lock (Gate)
            {
                if (_ensured) return;
                // CreateDirectory does nothing if the folder already exists, and SQLite needs the
                // folder before it can create the file.
                Directory.CreateDirectory(DataDir);
                using (var con = OpenRaw())
                {
                    // WAL mode is stored in the database file itself, so later connections opened
                    // by OpenRaw also use it.
                    Exec(con, "PRAGMA journal_mode=WAL;");
                    Exec(con, "PRAGMA synchronous=NORMAL;");
                    Exec(con, "PRAGMA foreign_keys=ON;");
                    Exec(con, "PRAGMA busy_timeout=5000;");
                    // The schema must exist before migration, because each migration counts rows
                    // in, and inserts into, tables that Schema creates.
                    Schema(con);
                    MigrateLegacy(con);
                }
                _ensured = true;
            }
        }

        /// <summary>
        /// Opens a connection without calling Ensure. Ensure uses it to avoid recursing into
        /// itself, and the public methods use it after they have already called Ensure. The caller
        /// owns the returned connection and must dispose it.
        /// </summary>
        private static SQLiteConnection OpenRaw()
        {
            var con = new SQLiteConnection("Data Source=" + DbFile + ";Version=3;");
            con.Open();
            return con;
        }

        /// <summary>
        /// Public way to get an open connection with the schema guaranteed. The caller must dispose
        /// it.
        /// </summary>
        public static SQLiteConnection Open()
        {
            Ensure();
            return OpenRaw();
        }

        /// <summary>
        /// Runs one statement with no transaction attached. It is used during setup, outside any
        /// transaction.
        /// </summary>
        private static void Exec(SQLiteConnection con, string sql)
        {
            using (var cmd = new SQLiteCommand(sql, con)) cmd.ExecuteNonQuery();
        }

        /// <summary>
        /// Runs on every first start. Each statement is "IF NOT EXISTS", so it builds a new file
        /// and leaves an existing one unchanged apart from the column additions.
        /// </summary>
        private static void Schema(SQLiteConnection con)
        {
            Exec(con, "CREATE TABLE IF NOT EXISTS meta (key TEXT PRIMARY KEY, value TEXT);");
            Exec(con, "CREATE TABLE IF NOT EXISTS settings (key TEXT PRIMARY KEY, value BLOB NOT NULL, updated_at TEXT);");
            Exec(con, "CREATE TABLE IF NOT EXISTS categories (id INTEGER PRIMARY KEY AUTOINCREMENT, name TEXT UNIQUE COLLATE NOCASE, sort_order INTEGER NOT NULL DEFAULT 0);");
            // Prices and costs are stored as invariant-culture text such as "12.50", not as
            // numbers. A stock of -1 means unlimited: the stock checks only limit rows whose stock
            // is zero or more.
            Exec(con, "CREATE TABLE IF NOT EXISTS dishes (id INTEGER PRIMARY KEY AUTOINCREMENT, category_id INTEGER, name TEXT, price TEXT, cost TEXT DEFAULT '0', stock INTEGER DEFAULT -1, sold_out_visible INTEGER DEFAULT 0, description TEXT, sold INTEGER DEFAULT 0, image_path TEXT, hot INTEGER DEFAULT 0, tastes TEXT, sort_order INTEGER DEFAULT 0, FOREIGN KEY(category_id) REFERENCES categories(id));");
            // order_no is UNIQUE. total is text formatted with two decimals, and qty is the sum of
            // the item quantities.
            Exec(con, "CREATE TABLE IF NOT EXISTS orders (id INTEGER PRIMARY KEY AUTOINCREMENT, order_no TEXT UNIQUE, pickup_no TEXT, order_time TEXT, table_no TEXT, pay_method TEXT, total TEXT, qty INTEGER, status TEXT, ready_at TEXT, called_at TEXT, picked_at TEXT, created_at TEXT, source TEXT, cashier_id INTEGER, shift_id INTEGER, payment_status TEXT, request_id TEXT, note TEXT, order_type TEXT);");
            // Items belong to an order through order_id, and the foreign key cascades their
            // deletion with the order.
            Exec(con, "CREATE TABLE IF NOT EXISTS order_items (id INTEGER PRIMARY KEY AUTOINCREMENT, order_id INTEGER NOT NULL, name TEXT, price TEXT, qty INTEGER, taste TEXT, FOREIGN KEY(order_id) REFERENCES orders(id) ON DELETE CASCADE);");
            Exec(con, "CREATE TABLE IF NOT EXISTS cashier_staff (id INTEGER PRIMARY KEY AUTOINCREMENT, username TEXT UNIQUE COLLATE NOCASE, display_name TEXT, password_hash TEXT NOT NULL, role TEXT, enabled INTEGER NOT NULL DEFAULT 1, created_at TEXT);");
            Exec(con, "CREATE TABLE IF NOT EXISTS cashier_shifts (id INTEGER PRIMARY KEY AUTOINCREMENT, cashier_id INTEGER, cashier_name TEXT, opened_at TEXT, closed_at TEXT, opening_cash TEXT, closing_cash TEXT, sales_total TEXT, order_count INTEGER, status TEXT);");
            Exec(con, "CREATE TABLE IF NOT EXISTS cashier_payments (id INTEGER PRIMARY KEY AUTOINCREMENT, order_no TEXT, method TEXT, amount TEXT, status TEXT, transaction_no TEXT, paid_at TEXT, cashier_id INTEGER, shift_id INTEGER);");
            Exec(con, "CREATE TABLE IF NOT EXISTS cashier_refunds (id INTEGER PRIMARY KEY AUTOINCREMENT, order_no TEXT, amount TEXT, reason TEXT, operator_name TEXT, created_at TEXT, status TEXT);");
            Exec(con, "CREATE TABLE IF NOT EXISTS refund_records (id INTEGER PRIMARY KEY AUTOINCREMENT, order_no TEXT, provider TEXT, amount TEXT, reason TEXT, status TEXT, provider_refund_id TEXT, message TEXT, operator_name TEXT, created_at TEXT, updated_at TEXT);");
            Exec(con, "CREATE TABLE IF NOT EXISTS cashier_audit (id INTEGER PRIMARY KEY AUTOINCREMENT, operator_name TEXT, action TEXT, order_no TEXT, detail TEXT, created_at TEXT);");
            Exec(con, "CREATE INDEX IF NOT EXISTS idx_orders_time ON orders(order_time);");
            Exec(con, "CREATE INDEX IF NOT EXISTS idx_orders_no ON orders(order_no);");
            Exec(con, "CREATE INDEX IF NOT EXISTS idx_items_order ON order_items(order_id);");
            Exec(con, "CREATE INDEX IF NOT EXISTS idx_refund_order ON refund_records(order_no);");
            Exec(con, "CREATE INDEX IF NOT EXISTS idx_refund_time ON refund_records(created_at);");
            // CREATE TABLE IF NOT EXISTS never changes a table that already exists, so columns
            // added to the definitions above must also be added here for files created with fewer
            // columns.
            EnsureOrderColumns(con);
            EnsureDishColumns(con);
            // Created only after EnsureOrderColumns, because on an older file request_id does not
            // exist until then. The WHERE clause exempts null and empty ids, so many orders can
            // share "" while a repeated non-empty id makes the insert fail.
            Exec(con, "CREATE UNIQUE INDEX IF NOT EXISTS idx_orders_request ON orders(request_id) WHERE request_id IS NOT NULL AND request_id <> '';");
            // Written on every start with INSERT OR REPLACE. It records the layout this code
            // builds; nothing here reads it back.
            SetMeta(con, "schema_version", "3");
        }

        private static void EnsureOrderColumns(SQLiteConnection con)
        {
            var cols = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            using (var cmd = new SQLiteCommand("PRAGMA table_info(orders)", con))
            using (var rd = cmd.ExecuteReader())
                while (rd.Read()) cols.Add(Convert.ToString(rd["name"]));
            // Skips the ALTER when the column is already there, because adding an existing column
            // is an error that would abort Ensure.
            Action<string, string> add = (name, sql) => { if (!cols.Contains(name)) Exec(con, sql); };
            add("pickup_no", "ALTER TABLE orders ADD COLUMN pickup_no TEXT");
            add("status", "ALTER TABLE orders ADD COLUMN status TEXT");
            add("ready_at", "ALTER TABLE orders ADD COLUMN ready_at TEXT");
            add("called_at", "ALTER TABLE orders ADD COLUMN called_at TEXT");
            add("picked_at", "ALTER TABLE orders ADD COLUMN picked_at TEXT");
            add("source", "ALTER TABLE orders ADD COLUMN source TEXT");
            add("cashier_id", "ALTER TABLE orders ADD COLUMN cashier_id INTEGER");
            add("shift_id", "ALTER TABLE orders ADD COLUMN shift_id INTEGER");
            add("payment_status", "ALTER TABLE orders ADD COLUMN payment_status TEXT");
            add("request_id", "ALTER TABLE orders ADD COLUMN request_id TEXT");
            add("note", "ALTER TABLE orders ADD COLUMN note TEXT");
            add("order_type", "ALTER TABLE orders ADD COLUMN order_type TEXT");
        }

        /// <summary>
        /// Same check as EnsureOrderColumns for the three dish columns that carry defaults.
        /// Existing rows receive those defaults, so old dishes come out with cost "0", unlimited
        /// stock and hidden when sold out.
        /// </summary>
        private static void EnsureDishColumns(SQLiteConnection con)
        {
            var cols = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            using (var cmd = new SQLiteCommand("PRAGMA table_info(dishes)", con))
            using (var rd = cmd.ExecuteReader())
                while (rd.Read()) cols.Add(Convert.ToString(rd["name"]));
            if (!cols.Contains("cost")) Exec(con, "ALTER TABLE dishes ADD COLUMN cost TEXT DEFAULT '0'");
            if (!cols.Contains("stock")) Exec(con, "ALTER TABLE dishes ADD COLUMN stock INTEGER DEFAULT -1");
            if (!cols.Contains("sold_out_visible")) Exec(con, "ALTER TABLE dishes ADD COLUMN sold_out_visible INTEGER DEFAULT 0");
        }

        /// <summary>
        /// The three imports are independent. Each one runs only while its own target table is
        /// empty and its file exists, so a failed import is tried again on the next start.
        /// </summary>
        private static void MigrateLegacy(SQLiteConnection con)
        {
            MigrateConfig(con);
            MigrateMenu(con);
            MigrateOrders(con);
        }

        /// <summary>
        /// Returns "" when the key is absent, so callers never receive null.
        /// </summary>
        private static string GetMeta(SQLiteConnection con, string key)
        {
            using (var cmd = new SQLiteCommand("SELECT value FROM meta WHERE key=@k", con))
            {
                cmd.Parameters.AddWithValue("@k", key);
                object v = cmd.ExecuteScalar();
                return v == null ? "" : Convert.ToString(v);
            }
        }

        /// <summary>
        /// The key is the primary key, so INSERT OR REPLACE overwrites an existing entry. A null
        /// value is stored as "".
        /// </summary>
        private static void SetMeta(SQLiteConnection con, string key, string value)
        {
            using (var cmd = new SQLiteCommand("INSERT OR REPLACE INTO meta(key,value) VALUES(@k,@v)", con))
            {
                cmd.Parameters.AddWithValue("@k", key);
                cmd.Parameters.AddWithValue("@v", value ?? "");
                cmd.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// Row count of a table. The migrations treat any count above zero as "already populated,
        /// skip".
        /// </summary>
        private static long Count(SQLiteConnection con, string table)
        {
            using (var cmd = new SQLiteCommand("SELECT COUNT(*) FROM " + table, con))
                return Convert.ToInt64(cmd.ExecuteScalar());
        }

        /// <summary>
        /// Imports config.txt only while the settings table is empty. The file's bytes go through
        /// ConfigCrypto.Decrypt, then become key|value lines, and each pair is written through
        /// PutSetting. Any exception is swallowed. An uncommitted transaction is rolled back when
        /// disposed, so settings stay empty and the import is retried on the next start.
        /// </summary>
        private static void MigrateConfig(SQLiteConnection con)
        {
            if (Count(con, "settings") > 0) return;
            string path = Path.Combine(DataDir, "config.txt");
            if (!File.Exists(path)) return;
            try
            {
                string text = ConfigCrypto.Decrypt(File.ReadAllBytes(path));
                // Keys repeated in the file collapse to the last value, because ParseLines assigns
                // by key.
                Dictionary<string, string> cfg = ParseLines(text);
                using (var tr = con.BeginTransaction())
                {
                    foreach (var kv in cfg) PutSetting(con, tr, kv.Key, kv.Value);
                    tr.Commit();
                }
                // Local-time marker for reference only. Whether to migrate is decided by the row
                // count, not by this entry.
                SetMeta(con, "legacy_config_migrated", DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"));
            }
            catch { }
        }

        /// <summary>
        /// Imports menu.txt only when both categories and dishes are empty. Lines are "CAT|name" or
        /// "DISH|name|category|price|desc|sold", with optional image, hot flag and tastes after
        /// that. For example, "DISH|Tea|Drinks|3.5|Hot tea|12" gives price 3.5 and sold 12.
        /// </summary>
        private static void MigrateMenu(SQLiteConnection con)
        {
            if (Count(con, "categories") > 0 || Count(con, "dishes") > 0) return;
            string path = Path.Combine(DataDir, "menu.txt");
            if (!File.Exists(path)) return;
            try
            {
                List<Dish> dishes = new List<Dish>();
                List<string> categories = new List<string>();
                foreach (string line in File.ReadAllLines(path, Encoding.UTF8))
                {
                    var p = line.Split('|');
                    // Lines with fewer than two fields, such as blank lines, cannot name a record
                    // and are skipped.
                    if (p.Length < 2) continue;
                    // Duplicate category lines are dropped with a case-sensitive comparison, so
                    // "Tea" and "tea" both survive here. The UNIQUE NOCASE column would then
                    // reject the second one and roll back the whole import.
                    if (p[0] == "CAT") { if (!categories.Contains(p[1])) categories.Add(p[1]); continue; }
                    // A DISH line needs at least six fields. Shorter ones are ignored rather than
                    // padded.
                    if (p[0] != "DISH" || p.Length < 6) continue;
                    Dish d = new Dish();
                    d.Name = p[1]; d.Category = p[2];
                    decimal price;
                    // Parsing uses the invariant culture, so "3.5" reads the same on any system
                    // locale. Unparsable text leaves the price at 0.
                    decimal.TryParse(p[3], NumberStyles.Float, CultureInfo.InvariantCulture, out price);
                    d.Price = price;
                    d.Desc = p[4]; int sold; int.TryParse(p[5], out sold); d.Sold = sold;
                    if (p.Length >= 7) d.ImagePath = p[6];
                    // Only the exact text "1" marks a dish as hot; any other value leaves it off.
                    if (p.Length >= 8) d.Hot = p[7] == "1";
                    if (p.Length >= 9) d.Tastes = p[8];
                    dishes.Add(d);
                }
                // Dishes whose category was never declared by a CAT line are skipped inside
                // SaveMenuDirect.
                SaveMenuDirect(con, dishes, categories);
                SetMeta(con, "legacy_menu_migrated", DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"));
            }
            catch { }
        }

        /// <summary>
        /// Imports orders.txt only while the orders table is empty. "O|no|time|table|pay|total|qty"
        /// lines create orders, and "I|no|name|price|qty" lines add items. An item line is only
        /// accepted after its order line, because map is filled while reading. Everything runs in
        /// one transaction, so any exception discards the whole import.
        /// </summary>
        private static void MigrateOrders(SQLiteConnection con)
        {
            if (Count(con, "orders") > 0) return;
            string path = Path.Combine(DataDir, "orders.txt");
            if (!File.Exists(path)) return;
            try
            {
                // Maps an order number to its row id, so item lines can find the row they belong
                // to.
                var map = new Dictionary<string, long>();
                using (var tr = con.BeginTransaction())
                {
                    foreach (string line in File.ReadAllLines(path, Encoding.UTF8))
                    {
                        var p = line.Split('|');
                        // Split always returns at least one element, so p[0] exists even for a
                        // blank line.
                        if (p[0] == "O" && p.Length >= 7)
                        {
                            // The time is parsed with the current culture. On failure t stays
                            // DateTime.MinValue and is written as "0001-01-01 00:00:00".
                            DateTime t; DateTime.TryParse(p[2], out t);
                            // INSERT OR IGNORE keeps the first row for a repeated order number.
                            // The id lookup below still finds that row, so the later duplicate's
                            // items attach to the first order.
                            using (var cmd = new SQLiteCommand("INSERT OR IGNORE INTO orders(order_no,order_time,table_no,pay_method,total,qty,created_at) VALUES(@no,@time,@table,@pay,@total,@qty,@created)", con, tr))
                            {
                                cmd.Parameters.AddWithValue("@no", p[1]);
                                cmd.Parameters.AddWithValue("@time", t.ToString("yyyy-MM-dd HH:mm:ss"));
                                cmd.Parameters.AddWithValue("@table", p[3]);
                                cmd.Parameters.AddWithValue("@pay", p[4]);
                                // The total is copied as raw text from the file, not reformatted
                                // to two decimals.
                                cmd.Parameters.AddWithValue("@total", p[5]);
                                int qty; int.TryParse(p[6], out qty);
                                cmd.Parameters.AddWithValue("@qty", qty);
                                cmd.Parameters.AddWithValue("@created", t.ToString("yyyy-MM-dd HH:mm:ss"));
                                cmd.ExecuteNonQuery();
                            }
                            using (var cmd = new SQLiteCommand("SELECT id FROM orders WHERE order_no=@no", con, tr))
                            {
                                cmd.Parameters.AddWithValue("@no", p[1]);
                                map[p[1]] = Convert.ToInt64(cmd.ExecuteScalar());
                            }
                        }
                        else if (p[0] == "I" && p.Length >= 5 && map.ContainsKey(p[1]))
                        {
                            // Legacy items carry no taste, so an empty string is stored.
                            using (var cmd = new SQLiteCommand("INSERT INTO order_items(order_id,name,price,qty,taste) VALUES(@oid,@name,@price,@qty,'')", con, tr))
                            {
                                cmd.Parameters.AddWithValue("@oid", map[p[1]]);
                                cmd.Parameters.AddWithValue("@name", p[2]);
                                cmd.Parameters.AddWithValue("@price", p[3]);
                                int qty; int.TryParse(p[4], out qty);
                                cmd.Parameters.AddWithValue("@qty", qty);
                                cmd.ExecuteNonQuery();
                            }
                        }
                    }
                    tr.Commit();
                }
                SetMeta(con, "legacy_orders_migrated", DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"));
            }
            catch { }
        }

        /// <summary>
        /// Returns every setting. A row is skipped when its key is empty or its value is not stored
        /// as a byte array. A value that fails ConfigCrypto.Decrypt drops only that key. Errors
        /// opening or reading the database are not caught and reach the caller.
        /// </summary>
        public static Dictionary<string, string> LoadSettings()
        {
            Ensure();
            Dictionary<string, string> cfg = new Dictionary<string, string>();
            using (var con = OpenRaw())
            using (var cmd = new SQLiteCommand("SELECT key,value FROM settings", con))
            using (var rd = cmd.ExecuteReader())
            {
                while (rd.Read())
                {
                    string k = Convert.ToString(rd["key"]);
                    // "as byte[]" yields null for a value stored as text, and such rows are
                    // skipped rather than failing the load.
                    byte[] blob = rd["value"] as byte[];
                    if (k.Length == 0 || blob == null) continue;
                    try { cfg[k] = ConfigCrypto.Decrypt(blob); } catch { }
                }
            }
            return cfg;
        }

        /// <summary>
        /// Replaces the entire settings table with cfg: keys missing from the dictionary are
        /// deleted. The delete and all inserts share one transaction, so on failure the old
        /// settings remain and the method returns false.
        /// </summary>
        public static bool SaveSettings(Dictionary<string, string> cfg)
        {
            Ensure();
            try
            {
                using (var con = OpenRaw())
                using (var tr = con.BeginTransaction())
                {
                    Exec(con, tr, "DELETE FROM settings");
                    foreach (var kv in cfg)
                        PutSetting(con, tr, kv.Key, kv.Value);
                    tr.Commit();
                }
                return true;
            }
            catch { return false; }
        }

        /// <summary>
        /// Every value is passed through ConfigCrypto.Encrypt and stored in the BLOB column that
        /// LoadSettings expects. A null key becomes "", which LoadSettings later skips.
        /// </summary>
        private static void PutSetting(SQLiteConnection con, SQLiteTransaction tr, string key, string value)
        {
            using (var cmd = new SQLiteCommand("INSERT OR REPLACE INTO settings(key,value,updated_at) VALUES(@k,@v,@t)", con, tr))
            {
                cmd.Parameters.AddWithValue("@k", key ?? "");
                cmd.Parameters.AddWithValue("@v", ConfigCrypto.Encrypt(value ?? ""));
                cmd.Parameters.AddWithValue("@t", DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"));
                cmd.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// Overload that runs the statement inside the given transaction, so it commits or rolls
        /// back together with the other writes.
        /// </summary>
        private static void Exec(SQLiteConnection con, SQLiteTransaction tr, string sql)
        {
            using (var cmd = new SQLiteCommand(sql, con, tr)) cmd.ExecuteNonQuery();
        }

        /// <summary>
        /// Appends to the caller's lists without clearing them. Categories come back in sort_order
        /// then id, and dishes likewise. It returns false both when the database holds no menu and
        /// when reading fails, so either case looks like "nothing loaded".
        /// </summary>
        public static bool LoadMenu(List<Dish> dishes, List<string> categories)
        {
            Ensure();
            try
            {
                using (var con = OpenRaw())
                {
                    using (var cmd = new SQLiteCommand("SELECT name FROM categories ORDER BY sort_order,id", con))
                    using (var rd = cmd.ExecuteReader()) while (rd.Read()) categories.Add(Convert.ToString(rd["name"]));
                    // LEFT JOIN keeps dishes whose category row is missing. Their Category becomes
                    // "", because Convert.ToString turns DBNull into an empty string.
                    using (var cmd = new SQLiteCommand("SELECT c.name,d.name,d.price,d.cost,d.stock,d.sold_out_visible,d.description,d.sold,d.image_path,d.hot,d.tastes FROM dishes d LEFT JOIN categories c ON c.id=d.category_id ORDER BY d.sort_order,d.id", con))
                    using (var rd = cmd.ExecuteReader())
                    {
                        while (rd.Read())
                        {
                            Dish d = new Dish();
                            d.Category = Convert.ToString(rd[0]);
                            d.Name = Convert.ToString(rd[1]);
                            decimal price;
                            decimal.TryParse(Convert.ToString(rd[2]), NumberStyles.Float, CultureInfo.InvariantCulture, out price);
                            d.Price = price;
                            decimal cost;
                            decimal.TryParse(Convert.ToString(rd[3]), NumberStyles.Float, CultureInfo.InvariantCulture, out cost);
                            // Negative costs from the database are raised to 0.
                            d.Cost = Math.Max(0m, cost);
                            int stock;
                            int.TryParse(Convert.ToString(rd[4]), out stock);
                            // Values below -1 are clamped to -1, which means unlimited. Text that
                            // cannot be parsed leaves stock at 0, which counts as sold out.
                            d.Stock = stock < -1 ? -1 : stock;
                            d.ShowWhenSoldOut = Convert.ToInt32(rd[5]) != 0;
                            d.Desc = Convert.ToString(rd[6]);
                            int sold; int.TryParse(Convert.ToString(rd[7]), out sold); d.Sold = sold;
                            d.ImagePath = Convert.ToString(rd[8]);
                            d.Hot = Convert.ToInt32(rd[9]) != 0;
                            d.Tastes = Convert.ToString(rd[10]);
                            dishes.Add(d);
                        }
                    }
                }
                // Reports success only when at least one category or dish was read.
                return categories.Count > 0 || dishes.Count > 0;
            }
            catch { return false; }
        }

        /// <summary>
        /// Opens a connection and delegates to SaveMenuDirect. Any exception, such as two category
        /// names that differ only in case, rolls the save back and returns false.
        /// </summary>
        public static bool SaveMenu(List<Dish> dishes, List<string> categories)
        {
            Ensure();
            try
            {
                using (var con = OpenRaw())
                    SaveMenuDirect(con, dishes, categories);
                return true;
            }
            catch { return false; }
        }

        /// <summary>
        /// Rewrites the whole menu: all dishes and categories are deleted, then reinserted from the
        /// lists, so row ids change on every save. Order in the lists becomes sort_order. For
        /// example, categories ["Mains","Drinks"] get 0 and 1. Dishes whose Category is not in the
        /// list are silently left out.
        /// </summary>
        private static void SaveMenuDirect(SQLiteConnection con, List<Dish> dishes, List<string> categories)
        {
            using (var tr = con.BeginTransaction())
            {
                // Dishes go first because they reference categories, so at no point does a dish
                // point at a category row that has been removed.
                Exec(con, tr, "DELETE FROM dishes");
                Exec(con, tr, "DELETE FROM categories");
                Dictionary<string, long> map = new Dictionary<string, long>();
                int sort = 0;
                foreach (string c in categories)
                {
                    using (var cmd = new SQLiteCommand("INSERT INTO categories(name,sort_order) VALUES(@n,@s)", con, tr))
                    {
                        cmd.Parameters.AddWithValue("@n", c);
                        cmd.Parameters.AddWithValue("@s", sort++);
                        cmd.ExecuteNonQuery();
                    }
                    // last_insert_rowid is per connection, so it returns the id of the category
                    // just inserted here, even if other connections are writing.
                    using (var cmd = new SQLiteCommand("SELECT last_insert_rowid()", con, tr))
                        map[c] = Convert.ToInt64(cmd.ExecuteScalar());
                }
                sort = 0;
                foreach (Dish d in dishes)
                {
                    long catId;
                    // The lookup is exact and case-sensitive on the category text. A null category
                    // is looked up as "" and normally not found.
                    if (!map.TryGetValue(d.Category ?? "", out catId)) continue;
                    using (var cmd = new SQLiteCommand("INSERT INTO dishes(category_id,name,price,cost,stock,sold_out_visible,description,sold,image_path,hot,tastes,sort_order) VALUES(@c,@n,@p,@cost,@stock,@soldout,@d,@sold,@img,@hot,@taste,@order)", con, tr))
                    {
                        cmd.Parameters.AddWithValue("@c", catId);
                        cmd.Parameters.AddWithValue("@n", d.Name ?? "");
                        cmd.Parameters.AddWithValue("@p", d.Price.ToString("0.00", CultureInfo.InvariantCulture));
                        cmd.Parameters.AddWithValue("@cost", d.Cost.ToString("0.00", CultureInfo.InvariantCulture));
                        // Stock is clamped on write as well as on read, so the stored value is
                        // never below -1.
                        cmd.Parameters.AddWithValue("@stock", d.Stock < -1 ? -1 : d.Stock);
                        cmd.Parameters.AddWithValue("@soldout", d.ShowWhenSoldOut ? 1 : 0);
                        cmd.Parameters.AddWithValue("@d", d.Desc ?? "");
                        cmd.Parameters.AddWithValue("@sold", d.Sold);
                        cmd.Parameters.AddWithValue("@img", d.ImagePath ?? "");
                        cmd.Parameters.AddWithValue("@hot", d.Hot ? 1 : 0);
                        cmd.Parameters.AddWithValue("@taste", d.Tastes ?? "");
                        // sort_order counts only dishes actually inserted, so skipped dishes leave
                        // no gaps.
                        cmd.Parameters.AddWithValue("@order", sort++);
                        cmd.ExecuteNonQuery();
                    }
                }
                tr.Commit();
            }
        }

        /// <summary>
        /// Kiosk shortcut with the defaults: source "kiosk", no cashier or shift (0), no request id
        /// or note, dine-in, already paid.
        /// </summary>
        public static bool RecordOrder(string no, DateTime time, string table, string pay, IList<ReceiptItem> items, string pickupNo, string status)
        {
            return RecordOrderEx(no, time, table, pay, items, pickupNo, status, "kiosk", 0, 0, "", "", "dine_in", "paid");
        }

        /// <summary>
        /// Same as the overload below with the error message discarded.
        /// </summary>
        public static bool RecordOrderEx(string no, DateTime time, string table, string pay, IList<ReceiptItem> items, string pickupNo, string status, string source, long cashierId, long shiftId, string requestId, string note, string orderType, string paymentStatus)
        {
            string err;
            return RecordOrderEx(no, time, table, pay, items, pickupNo, status, source, cashierId, shiftId, requestId, note, orderType, paymentStatus, out err);
        }

        /// <summary>
        /// Sums total and quantity from the items, then in one transaction decrements stock,
        /// inserts the order and inserts its items. A stock shortfall rolls back and returns the
        /// shortage message. Any exception, including a repeated order_no or non-empty request id,
        /// is caught, the whole transaction is discarded, and a fixed write-failure message is
        /// returned. Example: items of 2×Tea with amount 7.00 and 1×Bun with amount 3.50 give total
        /// "10.50" and qty 3.
        /// </summary>
        public static bool RecordOrderEx(string no, DateTime time, string table, string pay, IList<ReceiptItem> items, string pickupNo, string status, string source, long cashierId, long shiftId, string requestId, string note, string orderType, string paymentStatus, out string error)
        {
            error = "";
            Ensure();
            try
            {
                decimal total = 0m;
                int qty = 0;
                // The order total adds each item's Amount, while the item rows below store the
                // unit Price, so the two are read from different properties.
                foreach (ReceiptItem it in items) { total += it.Amount; qty += it.Qty; }
                using (var con = OpenRaw())
                using (var tr = con.BeginTransaction())
                {
                    // Decrementing before inserting means a shortage stops the order before any
                    // order row exists.
                    if (!ApplyStockDelta(con, tr, items, -1, out error))
                    {
                        tr.Rollback();
                        return false;
                    }
                    long orderId;
                    using (var cmd = new SQLiteCommand("INSERT INTO orders(order_no,pickup_no,order_time,table_no,pay_method,total,qty,status,created_at,source,cashier_id,shift_id,payment_status,request_id,note,order_type) VALUES(@no,@pickup,@time,@table,@pay,@total,@qty,@status,@created,@source,@cashier,@shift,@paystatus,@request,@note,@ordertype)", con, tr))
                    {
                        cmd.Parameters.AddWithValue("@no", no ?? "");
                        cmd.Parameters.AddWithValue("@pickup", pickupNo ?? "");
                        cmd.Parameters.AddWithValue("@status", status ?? "等候中");
                        // order_time is the time the caller passes in; created_at is when the row
                        // was written.
                        cmd.Parameters.AddWithValue("@time", time.ToString("yyyy-MM-dd HH:mm:ss"));
                        cmd.Parameters.AddWithValue("@table", table ?? "");
                        cmd.Parameters.AddWithValue("@pay", pay ?? "");
                        cmd.Parameters.AddWithValue("@total", total.ToString("0.00", CultureInfo.InvariantCulture));
                        cmd.Parameters.AddWithValue("@qty", qty);
                        cmd.Parameters.AddWithValue("@created", DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"));
                        cmd.Parameters.AddWithValue("@source", source ?? "kiosk");
                        cmd.Parameters.AddWithValue("@cashier", cashierId);
                        cmd.Parameters.AddWithValue("@shift", shiftId);
                        cmd.Parameters.AddWithValue("@paystatus", paymentStatus ?? "paid");
                        // An empty request id is exempt from the unique index, so only non-empty
                        // ids are protected against a second insert.
                        cmd.Parameters.AddWithValue("@request", requestId ?? "");
                        cmd.Parameters.AddWithValue("@note", note ?? "");
                        cmd.Parameters.AddWithValue("@ordertype", orderType ?? "dine_in");
                        cmd.ExecuteNonQuery();
                    }
                    // The order's new id is read on the same connection and transaction, so the
                    // item rows reference this order.
                    using (var cmd = new SQLiteCommand("SELECT last_insert_rowid()", con, tr))
                        orderId = Convert.ToInt64(cmd.ExecuteScalar());
                    foreach (ReceiptItem it in items)
                    {
                        using (var cmd = new SQLiteCommand("INSERT INTO order_items(order_id,name,price,qty,taste) VALUES(@oid,@n,@p,@q,@t)", con, tr))
                        {
                            cmd.Parameters.AddWithValue("@oid", orderId);
                            cmd.Parameters.AddWithValue("@n", it.Name ?? "");
                            cmd.Parameters.AddWithValue("@p", it.Price.ToString("0.00", CultureInfo.InvariantCulture));
                            cmd.Parameters.AddWithValue("@q", it.Qty);
                            cmd.Parameters.AddWithValue("@t", it.Taste ?? "");
                            cmd.ExecuteNonQuery();
                        }
                    }
                    tr.Commit();
                }
                return true;
            }
            catch { error = "订单写入失败"; return false; }
        }

        /// <summary>
        /// Checks stock without changing it. ApplyStockDelta runs in check-only mode and the
        /// transaction is always rolled back. The result only reflects the moment of the check;
        /// RecordOrderEx checks again while it decrements.
        /// </summary>
        public static bool CheckStock(IList<ReceiptItem> items, out string error)
        {
            error = "";
            Ensure();
            try
            {
                using (var con = OpenRaw())
                using (var tr = con.BeginTransaction())
                {
                    bool ok = ApplyStockDelta(con, tr, items, 0, out error);
                    tr.Rollback();
                    return ok;
                }
            }
            catch { error = "库存检查失败"; return false; }
        }

        /// <summary>
        /// Passing null to UpdateInventory sets sold_out_visible back to 0 for every dish named in
        /// stocks.
        /// </summary>
        public static bool UpdateStocks(IDictionary<string, int> stocks)
        {
            return UpdateInventory(stocks, null);
        }

        /// <summary>
        /// Sets stock by dish name, case-insensitive, for every entry in one transaction. Names
        /// that match no dish change nothing and raise no error. A dish missing from
        /// showWhenSoldOut gets 0. Values below -1 are stored as -1.
        /// </summary>
        public static bool UpdateInventory(IDictionary<string, int> stocks, IDictionary<string, bool> showWhenSoldOut)
        {
            if (stocks == null) return false;
            Ensure();
            try
            {
                using (var con = OpenRaw())
                using (var tr = con.BeginTransaction())
                {
                    foreach (var kv in stocks)
                    {
                        bool showSoldOut = false;
                        if (showWhenSoldOut != null) showWhenSoldOut.TryGetValue(kv.Key, out showSoldOut);
                        using (var cmd = new SQLiteCommand("UPDATE dishes SET stock=@s,sold_out_visible=@v WHERE name=@n COLLATE NOCASE", con, tr))
                        {
                            cmd.Parameters.AddWithValue("@s", Math.Max(-1, kv.Value));
                            cmd.Parameters.AddWithValue("@v", showSoldOut ? 1 : 0);
                            cmd.Parameters.AddWithValue("@n", kv.Key ?? "");
                            cmd.ExecuteNonQuery();
                        }
                    }
                    tr.Commit();
                    return true;
                }
            }
            catch { return false; }
        }

        /// <summary>
        /// Adds up the quantities per trimmed, case-insensitive dish name. Items with an empty name
        /// or a quantity of zero or less are ignored. With sign 0 it only checks; any other sign
        /// subtracts the totals. It stops at the first shortfall and returns its message. Writes
        /// already made stay in the transaction, for the caller to roll back.
        /// </summary>
        private static bool ApplyStockDelta(SQLiteConnection con, SQLiteTransaction tr, IList<ReceiptItem> items, int sign, out string error)
        {
            error = "";
            Dictionary<string, int> deltas = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
            foreach (ReceiptItem it in items)
            {
                string name = (it.Name ?? "").Trim();
                if (name.Length == 0 || it.Qty <= 0) continue;
                // Merges repeated lines of the same dish. For example, " Tea" ×1 and "tea" ×2
                // become one need of 3.
                int old; deltas.TryGetValue(name, out old); deltas[name] = old + it.Qty;
            }
            foreach (var kv in deltas)
            {
                if (sign == 0)
                {
                    using (var cmd = new SQLiteCommand("SELECT stock FROM dishes WHERE name=@n COLLATE NOCASE LIMIT 1", con, tr))
                    {
                        cmd.Parameters.AddWithValue("@n", kv.Key);
                        object v = cmd.ExecuteScalar();
                        // A dish not found by name, or with a NULL stock, passes the check, so the
                        // order is not blocked.
                        if (v != null && v != DBNull.Value)
                        {
                            int stock = Convert.ToInt32(v);
                            // Only non-negative stock limits an order; -1 means unlimited. For
                            // example, stock 2 with a need of 3 fails, while stock 3 passes.
                            if (stock >= 0 && stock < kv.Value)
                            {
                                error = "库存不足：" + kv.Key + " 仅剩 " + stock + " 份";
                                return false;
                            }
                        }
                    }
                }
                else
                {
                    // The WHERE stock>=@qty clause makes the check and the decrement one
                    // statement. For example, stock 5 with a need of 3 leaves 2, while stock 2
                    // matches no row. Unlimited stock (-1) also matches no row, so it is never
                    // changed.
                    using (var cmd = new SQLiteCommand("UPDATE dishes SET stock=stock+@delta WHERE name=@n COLLATE NOCASE AND stock>=@qty", con, tr))
                    {
                        cmd.Parameters.AddWithValue("@delta", -kv.Value);
                        cmd.Parameters.AddWithValue("@qty", kv.Value);
                        cmd.Parameters.AddWithValue("@n", kv.Key);
                        int affected = cmd.ExecuteNonQuery();
                        // A miss here means an unknown dish, unlimited stock or a real shortage.
                        // The re-read tells these apart, and only the shortage fails.
                        if (affected == 0)
                        {
                            using (var chk = new SQLiteCommand("SELECT stock FROM dishes WHERE name=@n COLLATE NOCASE LIMIT 1", con, tr))
                            {
                                chk.Parameters.AddWithValue("@n", kv.Key);
                                object v = chk.ExecuteScalar();
                                if (v != null && v != DBNull.Value)
                                {
                                    int stock = Convert.ToInt32(v);
                                    if (stock >= 0 && stock < kv.Value)
                                    {
                                        error = "库存不足：" + kv.Key + " 仅剩 " + stock + " 份";
                                        return false;
                                    }
                                }
                            }
                        }
                    }
                }
            }
            return true;
        }

        /// <summary>
        /// Loads every order in id order, with items fetched by a separate query per order on the
        /// same connection while the outer reader is still open. Nothing is caught here, so
        /// database errors reach the caller.
        /// </summary>
        public static List<OrderRec> LoadOrders()
        {
            Ensure();
            List<OrderRec> orders = new List<OrderRec>();
            using (var con = OpenRaw())
            {
                using (var cmd = new SQLiteCommand("SELECT id,order_no,pickup_no,order_time,table_no,pay_method,total,qty,status,ready_at,called_at,picked_at,source,cashier_id,shift_id,payment_status,request_id,note,order_type FROM orders ORDER BY id", con))
                using (var rd = cmd.ExecuteReader())
                {
                    while (rd.Read())
                    {
                        OrderRec o = new OrderRec();
                        long id = Convert.ToInt64(rd[0]);
                        o.No = Convert.ToString(rd[1]);
                        o.PickupNo = Convert.ToString(rd[2]);
                        // An empty or unparsable time leaves DateTime.MinValue. For ready_at,
                        // called_at and picked_at that value means the step has not happened yet.
                        DateTime t; DateTime.TryParse(Convert.ToString(rd[3]), out t); o.Time = t;
                        o.Table = Convert.ToString(rd[4]);
                        o.Pay = Convert.ToString(rd[5]);
                        decimal total;
                        decimal.TryParse(Convert.ToString(rd[6]), NumberStyles.Float, CultureInfo.InvariantCulture, out total);
                        o.Total = total;
                        // qty is read as text and parsed, so a NULL from legacy or altered rows
                        // becomes 0.
                        int qty; int.TryParse(Convert.ToString(rd[7]), out qty); o.Qty = qty;
                        o.Status = Convert.ToString(rd[8]);
                        DateTime readyAt; DateTime.TryParse(Convert.ToString(rd[9]), out readyAt); o.ReadyAt = readyAt;
                        DateTime calledAt; DateTime.TryParse(Convert.ToString(rd[10]), out calledAt); o.CalledAt = calledAt;
                        DateTime pickedAt; DateTime.TryParse(Convert.ToString(rd[11]), out pickedAt); o.PickedAt = pickedAt;
                        o.Source = Convert.ToString(rd[12]);
                        // Orders written before these columns existed have NULL here, which
                        // becomes 0, the same value RecordOrder uses when there is no cashier or
                        // shift.
                        o.CashierId = Convert.ToInt64(rd[13] == DBNull.Value ? 0 : rd[13]);
                        o.ShiftId = Convert.ToInt64(rd[14] == DBNull.Value ? 0 : rd[14]);
                        o.PaymentStatus = Convert.ToString(rd[15]);
                        o.RequestId = Convert.ToString(rd[16]);
                        o.Note = Convert.ToString(rd[17]);
                        o.OrderType = Convert.ToString(rd[18]);
                        // These fallbacks match RecordOrder's defaults, so migrated rows with NULL
                        // columns look like kiosk orders that are dine-in and paid.
                        if (string.IsNullOrEmpty(o.Source)) o.Source = "kiosk";
                        if (string.IsNullOrEmpty(o.PaymentStatus)) o.PaymentStatus = "paid";
                        if (string.IsNullOrEmpty(o.OrderType)) o.OrderType = "dine_in";
                        orders.Add(o);
                        // Items are listed in insertion order, matching the order RecordOrderEx
                        // wrote them.
                        using (var icmd = new SQLiteCommand("SELECT name,price,qty,taste FROM order_items WHERE order_id=@id ORDER BY id", con))
                        {
                            icmd.Parameters.AddWithValue("@id", id);
                            using (var ird = icmd.ExecuteReader())
                            {
                                while (ird.Read())
                                {
                                    OrderItemRec it = new OrderItemRec();
                                    it.Name = Convert.ToString(ird[0]);
                                    decimal p;
                                    decimal.TryParse(Convert.ToString(ird[1]), NumberStyles.Float, CultureInfo.InvariantCulture, out p);
                                    it.Price = p;
                                    int q; int.TryParse(Convert.ToString(ird[2]), out q); it.Qty = q;
                                    it.Taste = Convert.ToString(ird[3]);
                                    o.Items.Add(it);
                                }
                            }
                        }
                    }
                }
            }
            return orders;
        }

        /// <summary>
        /// Sets the status of the order with this number and stamps a time for two of the status
        /// values. One stamps both ready_at and called_at; another stamps picked_at. Any other text
        /// changes only status. It returns true even when no order has this number; only an
        /// exception gives false.
        /// </summary>
        public static bool UpdateOrderStatus(string orderNo, string status)
        {
            Ensure();
            try
            {
                using (var con = OpenRaw())
                using (var tr = con.BeginTransaction())
                {
                    string sql = "UPDATE orders SET status=@status WHERE order_no=@no";
                    if (status == "制作中") sql = "UPDATE orders SET status=@status WHERE order_no=@no";
                    else if (status == "请取餐") sql = "UPDATE orders SET status=@status,ready_at=@at,called_at=@at WHERE order_no=@no";
                    else if (status == "已取餐") sql = "UPDATE orders SET status=@status,picked_at=@at WHERE order_no=@no";
                    else if (status == "已取消") sql = "UPDATE orders SET status=@status WHERE order_no=@no";
                    using (var cmd = new SQLiteCommand(sql, con, tr))
                    {
                        cmd.Parameters.AddWithValue("@status", status ?? "等候中");
                        cmd.Parameters.AddWithValue("@no", orderNo ?? "");
                        // The timestamp includes milliseconds, unlike the seconds-only times
                        // elsewhere. DateTime.TryParse in LoadOrders reads both forms.
                        cmd.Parameters.AddWithValue("@at", DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff"));
                        cmd.ExecuteNonQuery();
                    }
                    tr.Commit();
                }
                return true;
            }
            catch { return false; }
        }

        /// <summary>
        /// Refreshes called_at only for an order currently in the status that UpdateOrderStatus
        /// stamps with ready_at and called_at. Returns true only if such a row was updated.
        /// </summary>
        public static bool TouchCalledAt(string orderNo)
        {
            Ensure();
            try
            {
                using (var con = OpenRaw())
                using (var cmd = new SQLiteCommand("UPDATE orders SET called_at=@at WHERE order_no=@no AND status=@status", con))
                {
                    cmd.Parameters.AddWithValue("@at", DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff"));
                    cmd.Parameters.AddWithValue("@no", orderNo ?? "");
                    cmd.Parameters.AddWithValue("@status", "请取餐");
                    return cmd.ExecuteNonQuery() > 0;
                }
            }
            catch { return false; }
        }

        /// <summary>
        /// Returns false when no order has this number or the update throws. A null status is
        /// stored as "paid".
        /// </summary>
        public static bool UpdatePaymentStatus(string orderNo, string status)
        {
            Ensure();
            try
            {
                using (var con = OpenRaw())
                using (var cmd = new SQLiteCommand("UPDATE orders SET payment_status=@status WHERE order_no=@no", con))
                {
                    cmd.Parameters.AddWithValue("@status", status ?? "paid");
                    cmd.Parameters.AddWithValue("@no", orderNo ?? "");
                    return cmd.ExecuteNonQuery() > 0;
                }
            }
            catch { return false; }
        }

        /// <summary>
        /// Inserts the refund row and, in the same command, selects the new id. created_at and
        /// updated_at start equal, and provider_refund_id starts empty. Returns 0 on any error;
        /// AUTOINCREMENT ids start at 1, so 0 never names a real row.
        /// </summary>
        public static long InsertRefundRecord(string orderNo, string provider, decimal amount, string reason, string status, string message, string operatorName)
        {
            Ensure();
            try
            {
                using (var con = OpenRaw())
                using (var cmd = new SQLiteCommand("INSERT INTO refund_records(order_no,provider,amount,reason,status,provider_refund_id,message,operator_name,created_at,updated_at) VALUES(@no,@provider,@amount,@reason,@status,'',@message,@op,@t,@t); SELECT last_insert_rowid();", con))
                {
                    string now = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
                    cmd.Parameters.AddWithValue("@no", orderNo ?? "");
                    cmd.Parameters.AddWithValue("@provider", provider ?? "");
                    cmd.Parameters.AddWithValue("@amount", amount.ToString("0.00", CultureInfo.InvariantCulture));
                    cmd.Parameters.AddWithValue("@reason", reason ?? "");
                    cmd.Parameters.AddWithValue("@status", status ?? "PROCESSING");
                    cmd.Parameters.AddWithValue("@message", message ?? "");
                    cmd.Parameters.AddWithValue("@op", operatorName ?? "admin");
                    cmd.Parameters.AddWithValue("@t", now);
                    return Convert.ToInt64(cmd.ExecuteScalar());
                }
            }
            catch { return 0; }
        }

        /// <summary>
        /// Updates the row by id and stamps updated_at. A null status is stored as "FAILED".
        /// Returns false when the id does not exist.
        /// </summary>
        public static bool UpdateRefundRecord(long id, string status, string providerRefundId, string message)
        {
            Ensure();
            try
            {
                using (var con = OpenRaw())
                using (var cmd = new SQLiteCommand("UPDATE refund_records SET status=@status,provider_refund_id=@prid,message=@msg,updated_at=@t WHERE id=@id", con))
                {
                    cmd.Parameters.AddWithValue("@status", status ?? "FAILED");
                    cmd.Parameters.AddWithValue("@prid", providerRefundId ?? "");
                    cmd.Parameters.AddWithValue("@msg", message ?? "");
                    cmd.Parameters.AddWithValue("@t", DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"));
                    cmd.Parameters.AddWithValue("@id", id);
                    return cmd.ExecuteNonQuery() > 0;
                }
            }
            catch { return false; }
        }

        /// <summary>
        /// Adds the refunds recorded in both refund tables for one order. refund_records statuses
        /// must match exactly in upper case, while cashier_refunds statuses are lower-cased before
        /// comparing. Failed or other statuses are excluded. Example: 10.00 SUCCESS plus 5.50
        /// "Processing" gives 15.5.
        /// </summary>
        public static decimal RefundedAmount(string orderNo)
        {
            Ensure();
            try
            {
                using (var con = OpenRaw())
                using (var cmd = new SQLiteCommand("SELECT IFNULL((SELECT SUM(CAST(amount AS REAL)) FROM refund_records WHERE order_no=@no AND status IN ('SUCCESS','PROCESSING','MANUAL')),0) + IFNULL((SELECT SUM(CAST(amount AS REAL)) FROM cashier_refunds WHERE order_no=@no AND LOWER(status) IN ('done','success','manual','processing')),0)", con))
                {
                    cmd.Parameters.AddWithValue("@no", orderNo ?? "");
                    object v = cmd.ExecuteScalar();
                    decimal amount;
                    // The SUM arrives as a REAL, is formatted with the invariant culture, and is
                    // parsed back into a decimal. A NULL or unparsable value gives 0.
                    decimal.TryParse(Convert.ToString(v, CultureInfo.InvariantCulture), NumberStyles.Float, CultureInfo.InvariantCulture, out amount);
                    return amount;
                }
            }
            catch { return 0m; }
        }

        /// <summary>
        /// Returns at most 300 refund rows, newest first, whose created_at lies in the half-open
        /// range [from, to). The comparison is on text, which works because "yyyy-MM-dd HH:mm:ss"
        /// sorts in the same order as time. Errors give back the rows read so far, possibly none.
        /// </summary>
        public static List<Dictionary<string, object>> LoadRefundRecords(DateTime from, DateTime to)
        {
            Ensure();
            List<Dictionary<string, object>> list = new List<Dictionary<string, object>>();
            try
            {
                using (var con = OpenRaw())
                using (var cmd = new SQLiteCommand("SELECT id,order_no,provider,amount,reason,status,provider_refund_id,message,operator_name,created_at,updated_at FROM refund_records WHERE created_at>=@from AND created_at<@to ORDER BY id DESC LIMIT 300", con))
                {
                    cmd.Parameters.AddWithValue("@from", from.ToString("yyyy-MM-dd HH:mm:ss"));
                    cmd.Parameters.AddWithValue("@to", to.ToString("yyyy-MM-dd HH:mm:ss"));
                    using (var rd = cmd.ExecuteReader())
                    {
                        while (rd.Read())
                        {
                            // Each row becomes a dictionary whose keys are the names callers read.
                            // amount stays as the stored text, not as a decimal.
                            var r = new Dictionary<string, object>();
                            r["id"] = Convert.ToInt64(rd[0]);
                            r["orderNo"] = Convert.ToString(rd[1]);
                            r["provider"] = Convert.ToString(rd[2]);
                            r["amount"] = Convert.ToString(rd[3]);
                            r["reason"] = Convert.ToString(rd[4]);
                            r["status"] = Convert.ToString(rd[5]);
                            r["providerRefundId"] = Convert.ToString(rd[6]);
                            r["message"] = Convert.ToString(rd[7]);
                            r["operator"] = Convert.ToString(rd[8]);
                            r["createdAt"] = Convert.ToString(rd[9]);
                            r["updatedAt"] = Convert.ToString(rd[10]);
                            list.Add(r);
                        }
                    }
                }
            }
            catch { }
            return list;
        }

        /// <summary>
        /// Deletes all orders and their items in one transaction, with items removed first.
        /// Payments, refunds and audit rows are left in place. Errors are not caught.
        /// </summary>
        public static void ClearOrders()
        {
            Ensure();
            using (var con = OpenRaw())
            using (var tr = con.BeginTransaction())
            {
                Exec(con, tr, "DELETE FROM order_items");
                Exec(con, tr, "DELETE FROM orders");
                tr.Commit();
            }
        }

        /// <summary>
        /// Copies the database file to target, overwriting any file already there. The TRUNCATE
        /// checkpoint first writes the WAL contents into the main file and empties the WAL, so the
        /// single copied file holds what was committed up to that point. Returns false on any
        /// error.
        /// </summary>
        public static bool BackupDatabaseTo(string target)
        {
            try
            {
                Ensure();
                using (var con = OpenRaw()) Exec(con, "PRAGMA wal_checkpoint(TRUNCATE);");
                File.Copy(DbFile, target, true);
                return true;
            }
            catch { return false; }
        }

        /// <summary>
        /// Splits text into key|value pairs at the first '|'. Line endings are normalised first,
        /// and empty lines, lines without '|' and lines starting with '|' are dropped. A literal
        /// backslash-n in a value becomes a real newline. For example, "title|A\nB" gives the key
        /// "title" with a two-line value. A later repeat of a key replaces the earlier one.
        /// </summary>
        private static Dictionary<string, string> ParseLines(string text)
        {
            Dictionary<string, string> cfg = new Dictionary<string, string>();
            if (string.IsNullOrEmpty(text)) return cfg;
            foreach (string line in text.Replace("\r\n", "\n").Replace('\r', '\n').Split(new[] { '\n' }, StringSplitOptions.RemoveEmptyEntries))
            {
                int i = line.IndexOf('|');
                if (i <= 0) continue;
                cfg[line.Substring(0, i)] = line.Substring(i + 1).Replace("\\n", "\n");
            }
            return cfg;
        }
    }
}
