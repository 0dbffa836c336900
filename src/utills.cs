using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SQLite;
using System.IO;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Windows;
using System.Windows.Controls;

namespace bom_manager
{
    /// <summary>
    /// Shared by every window: holds the database and does the data work behind the windows.
    /// </summary>
    public class utills
    {
        public static string AppName = "BOM Manager";
        public static string AppVersion = Assembly.GetExecutingAssembly().GetName().Version.ToString();
        /// <summary>
        /// Lower-case image extensions with the dot, as FileInfo.Extension gives them.
        /// </summary>
        public static string[] img_ext = { ".jpg", ".jpeg", ".png", ".gif", ".bmp" };

        public sqlite_da da;
        /// <summary>
        /// Absolute folder that the paths of stored documents are relative to: the database's own.
        /// </summary>
        public string DocDir;

        /// <summary>
        /// Opens default.db in the working folder and, on a new database, creates the schema from
        /// schema.sql beside the program.
        /// </summary>
        public void Init()
        {
            da = new sqlite_da();
            if (Convert.ToInt64(Scalar("select count(*) from sqlite_master where type='table' and name='tbl_settings'")) == 0)
            {
                da.ExecSQL(File.ReadAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "schema.sql")));
            }
            DocDir = Path.GetDirectoryName(Path.GetFullPath(da.Filename));
        }

        /// <summary>
        /// Binds args in order to the ? placeholders of sql.
        /// </summary>
        SQLiteCommand Command(string sql, object[] args)
        {
            SQLiteCommand cmd = new SQLiteCommand(sql, da.__conn);
            foreach (object a in args)
            {
                cmd.Parameters.Add(new SQLiteParameter { Value = a ?? DBNull.Value });
            }
            return cmd;
        }

        int Exec(string sql, params object[] args)
        {
            using (SQLiteCommand cmd = Command(sql, args)) { return cmd.ExecuteNonQuery(); }
        }

        /// <summary>
        /// First column of the first row, or null when there is no row.
        /// </summary>
        object Scalar(string sql, params object[] args)
        {
            using (SQLiteCommand cmd = Command(sql, args))
            {
                object rez = cmd.ExecuteScalar();
                return (rez is DBNull) ? null : rez;
            }
        }

        public DataTable Table(string sql, params object[] args)
        {
            DataTable t = new DataTable();
            using (SQLiteCommand cmd = Command(sql, args))
            using (SQLiteDataAdapter a = new SQLiteDataAdapter(cmd)) { a.Fill(t); }
            return t;
        }

        /// <summary>
        /// Runs an insert and returns the id of the new row.
        /// </summary>
        long Insert(string sql, params object[] args)
        {
            Exec(sql, args);
            return (long)Scalar("select last_insert_rowid()");
        }

        // ---------------- settings ----------------

        public void SaveSettings(string name, string value)
        {
            Exec("insert or replace into tbl_settings (name, value) values (?, ?)", name, value);
        }

        public void SaveSettings(string name, int value)
        {
            SaveSettings(name, value.ToString());
        }

        public string ReadSettings(string name, string default_value)
        {
            object v = Scalar("select value from tbl_settings where name=?", name);
            return (v == null) ? default_value : v.ToString();
        }

        public int ReadSettings(string name, int default_value)
        {
            int v;
            return int.TryParse(ReadSettings(name, ""), out v) ? v : default_value;
        }

        // ---------------- categories ----------------

        /// <summary>
        /// Adds the children of category_id, sorted by name, under root (or straight into the tree
        /// when root is null), and their children below them. The node whose id is selected, or
        /// whose name is new_name, is selected and its parents expanded. clear empties the tree
        /// first.
        /// </summary>
        public void FillCategories(TreeView component, TreeViewItem root, int category_id, long selected, string new_name, bool clear)
        {
            if (clear)
            {
                component.Items.Clear();
            }
            DataTable t = Table("select category_id, category_name from tbl_categories where category_id<>0 and parent_category=? order by category_name", category_id);
            foreach (DataRow r in t.Rows)
            {
                long id = (long)r["category_id"];
                TreeViewItem item = new TreeViewItem();
                item.Header = r["category_name"].ToString();
                item.Tag = id;
                if (root == null)
                {
                    component.Items.Add(item);
                }
                else
                {
                    root.Items.Add(item);
                }
                if (id == selected || (!string.IsNullOrEmpty(new_name) && item.Header.ToString() == new_name))
                {
                    item.IsSelected = true;
                    for (TreeViewItem p = root; p != null; p = p.Parent as TreeViewItem)
                    {
                        p.IsExpanded = true;
                    }
                }
                FillCategories(component, item, (int)id, selected, new_name, false);
            }
        }

        /// <summary>
        /// Ids of every category below category_id, at any depth, separated by single spaces.
        /// </summary>
        public string GetSubCategories(int category_id)
        {
            DataTable t = Table("with recursive sub(id) as (select category_id from tbl_categories where parent_category=? and category_id<>0 " +
                "union select c.category_id from tbl_categories c join sub on c.parent_category=sub.id where c.category_id<>0) select id from sub", category_id);
            List<string> ids = new List<string>();
            foreach (DataRow r in t.Rows)
            {
                ids.Add(r[0].ToString());
            }
            return string.Join(" ", ids);
        }

        public long Insert_tbl_category(string name, long parent)
        {
            return Insert("insert into tbl_categories (category_name, parent_category) values (?, ?)", name.Trim(), parent);
        }

        /// <summary>
        /// Changes the name and the parent that are not null.
        /// </summary>
        public void Update_tbl_category(string name, long? parent, long id)
        {
            if (name != null)
            {
                Exec("update tbl_categories set category_name=? where category_id=?", name.Trim(), id);
            }
            if (parent != null)
            {
                Exec("update tbl_categories set parent_category=? where category_id=?", parent.Value, id);
            }
        }

        /// <summary>
        /// The subcategories and parts of the deleted category go to its parent.
        /// </summary>
        public void Delete_tbl_category(long id)
        {
            object parent = Scalar("select parent_category from tbl_categories where category_id=?", id);
            if (parent == null)
            {
                return;
            }
            Exec("update tbl_categories set parent_category=? where parent_category=? and category_id<>0", parent, id);
            Exec("update tbl_parts set category_id=? where category_id=?", parent, id);
            Exec("delete from tbl_categories where category_id=?", id);
        }

        // ---------------- bodies, parts, documents ----------------

        public long Insert_tbl_bodies(string name, string description)
        {
            return Insert("insert into tbl_bodies (description, description_long) values (?, ?)", name.Trim(), description);
        }

        public void Update_tbl_bodies(string name, string description, long id)
        {
            Exec("update tbl_bodies set description=?, description_long=? where body_id=?", name.Trim(), description, id);
        }

        /// <summary>
        /// Part bodies that used the deleted body keep their stock under body 0.
        /// </summary>
        public void Delete_tbl_bodies(long id)
        {
            Exec("update tbl_part_bodies set body_id=0 where body_id=?", id);
            Exec("delete from tbl_bodies where body_id=?", id);
        }

        /// <summary>
        /// Returns the new part's id, or 0 when the name is blank or already taken.
        /// </summary>
        public long Insert_tbl_parts(string name, string description, object category_id)
        {
            if (name.Trim() == "" || Scalar("select part_id from tbl_parts where lower(part_name)=lower(?)", name.Trim()) != null)
            {
                return 0;
            }
            return Insert("insert into tbl_parts (part_name, description, category_id) values (?, ?, ?)", name.Trim(), description.Trim(), Convert.ToInt64(category_id));
        }

        /// <summary>
        /// Returns the new pb_id.
        /// </summary>
        public long Insert_tbl_part_bodies(string body_id, long part_id)
        {
            return Insert("insert into tbl_part_bodies (part_id, body_id) values (?, ?)", part_id, long.Parse(body_id));
        }

        /// <summary>
        /// For a file (doc_type 0), path is relative to DocDir and the file's MD5 is stored with it,
        /// so that the same file is found again and not stored twice.
        /// </summary>
        public void Insert_tbl_docs(long part_id, int doc_type, string path, string description)
        {
            string md5 = null;
            if (doc_type == 0)
            {
                try
                {
                    using (FileStream fs = File.OpenRead(Path.Combine(DocDir, path))) { md5 = MakeMD5(fs); }
                }
                catch (IOException) { }
            }
            Exec("insert into tbl_docs (part_id, doc_type, path, description, md5) values (?, ?, ?, ?, ?)", part_id, doc_type, path, description, md5);
        }

        /// <summary>
        /// Upper-case hex MD5 of the stream from its position.
        /// </summary>
        public string MakeMD5(Stream stream)
        {
            using (MD5 md5 = MD5.Create())
            {
                return BitConverter.ToString(md5.ComputeHash(stream)).Replace("-", "");
            }
        }

        // ---------------- values and stock ----------------

        /// <summary>
        /// Id of the value text; a missing one is added when create is set, else -1 comes back.
        /// </summary>
        public long GetValueId(string value, bool create)
        {
            object id = Scalar("select value_id from tbl_values where value=?", value);
            if (id != null)
            {
                return (long)id;
            }
            return create ? Insert("insert into tbl_values (value) values (?)", value) : -1;
        }

        public string GetValueString(long value_id)
        {
            object v = Scalar("select value from tbl_values where value_id=?", value_id);
            return (v == null) ? "" : v.ToString();
        }

        /// <summary>
        /// Adds a signed amount to the stock of a part body with a value in a box.
        /// </summary>
        public void ChangeStock(long box_id, long pb_id, long amount, long value_id)
        {
            object id = Scalar("select stock_id from tbl_stock where box_id=? and pb_id=? and value_id=?", box_id, pb_id, value_id);
            if (id == null)
            {
                Exec("insert into tbl_stock (box_id, pb_id, value_id, count) values (?, ?, ?, ?)", box_id, pb_id, value_id, amount);
            }
            else
            {
                Exec("update tbl_stock set count=count+? where stock_id=?", amount, id);
            }
        }

        public void ChangeStockBox(long box_id, long new_box_id, long pb_id, long value_id)
        {
            object id = Scalar("select stock_id from tbl_stock where box_id=? and pb_id=? and value_id=?", box_id, pb_id, value_id);
            if (id != null)
            {
                MoveStock((long)id, new_box_id, value_id);
            }
        }

        public void UpdateComponentStockValue(long stock_id, string value)
        {
            object box_id = Scalar("select box_id from tbl_stock where stock_id=?", stock_id);
            if (box_id != null)
            {
                MoveStock(stock_id, (long)box_id, GetValueId(value.Trim(), true));
            }
        }

        /// <summary>
        /// Gives a stock row another box and value. Where a row of the same part body already
        /// stands there, that row takes the count and this one goes.
        /// </summary>
        void MoveStock(long stock_id, long box_id, long value_id)
        {
            object other = Scalar("select t.stock_id from tbl_stock s join tbl_stock t on t.pb_id=s.pb_id and t.stock_id<>s.stock_id " +
                "where s.stock_id=? and t.box_id=? and t.value_id=?", stock_id, box_id, value_id);
            if (other == null)
            {
                Exec("update tbl_stock set box_id=?, value_id=? where stock_id=?", box_id, value_id, stock_id);
            }
            else
            {
                Exec("update tbl_stock set count=count+(select count from tbl_stock where stock_id=?) where stock_id=?", stock_id, other);
                DeleteFromStock(stock_id);
            }
        }

        public void DeleteFromStock(long stock_id)
        {
            Exec("delete from tbl_stock where stock_id=?", stock_id);
        }

        // ---------------- locations ----------------

        public void AddWarehouse(string name)
        {
            if (name.Trim() != "")
            {
                Exec("insert into tbl_warehouse (warehouse_name) values (?)", name.Trim());
            }
        }

        public void EditWarehouse(string name, long id)
        {
            Exec("update tbl_warehouse set warehouse_name=? where warehouse_id=?", name.Trim(), id);
        }

        /// <summary>
        /// The boxes of the deleted warehouse go to warehouse 0.
        /// </summary>
        public void DeleteWarehouse(long id)
        {
            Exec("update tbl_boxes set warehouse_id=0 where warehouse_id=?", id);
            Exec("delete from tbl_warehouse where warehouse_id=?", id);
        }

        /// <summary>
        /// Returns the new box's id, or 0 when the name is blank and nothing was added.
        /// </summary>
        public long AddBox(string name, long warehouse_id)
        {
            if (name.Trim() == "")
            {
                return 0;
            }
            return Insert("insert into tbl_boxes (box_name, warehouse_id) values (?, ?)", name.Trim(), warehouse_id);
        }

        public void EditBox(string name, long id)
        {
            Exec("update tbl_boxes set box_name=? where box_id=?", name.Trim(), id);
        }

        /// <summary>
        /// The stock of the deleted box goes to box 0.
        /// </summary>
        public void DeleteBox(long id)
        {
            foreach (DataRow r in Table("select stock_id, value_id from tbl_stock where box_id=?", id).Rows)
            {
                MoveStock((long)r["stock_id"], 0, (long)r["value_id"]);
            }
            Exec("delete from tbl_boxes where box_id=?", id);
        }

        public void MoveBox(long box_id, long warehouse_id)
        {
            Exec("update tbl_boxes set warehouse_id=? where box_id=?", warehouse_id, box_id);
        }

        // ---------------- import and backup ----------------

        /// <summary>
        /// Imports a file that MainWindow's Export wrote, showing progress and the lines that
        /// failed in a progress window until the user closes it; closing it early stops the import.
        /// </summary>
        public void DBImport(string file, Window owner)
        {
            frm_progress frm = new frm_progress();
            frm.Title = "Import " + Path.GetFileName(file);
            Thread worker = new Thread(() =>
            {
                try
                {
                    int done = ImportFile(file, (i, n) => { frm.SetMax(n); frm.Progress(i); }, frm.AddLine, () => frm.isClosed);
                    frm.AddLine("Done: " + done + " lines imported.");
                }
                catch (Exception e)
                {
                    frm.AddLine(e.Message);
                }
            });
            worker.Start();
            frm.ShowDialog();
            worker.Join();
        }

        /// <summary>
        /// Imports the lines of a file in Export's layout (code page 1251) in one transaction. A
        /// line that fails is reported with its number and skipped; the loop stops once cancelled
        /// returns true. Returns the number of lines imported.
        /// </summary>
        public int ImportFile(string file, Action<int, int> progress, Action<string> report, Func<bool> cancelled)
        {
            string[] lines = File.ReadAllLines(file, Encoding.GetEncoding(1251));
            int done = 0;
            da.Begin();
            for (int i = 0; i < lines.Length && !cancelled(); i++)
            {
                if (lines[i].Trim() != "")
                {
                    try
                    {
                        ImportLine(lines[i]);
                        done++;
                    }
                    catch (Exception e)
                    {
                        report("Line " + (i + 1) + ": " + e.Message);
                    }
                }
                progress(i + 1, lines.Length);
            }
            da.Commit();
            return done;
        }

        /// <summary>
        /// Adds the count of one line "part_name;body_codes;description;category_name;value;body;count;box;",
        /// creating the category, part, body, part body, body codes, value and box that are missing.
        /// </summary>
        void ImportLine(string line)
        {
            string[] f = line.Split(';');
            long count;
            if (f.Length < 8 || f[0].Trim() == "" || !long.TryParse(f[6].Trim(), out count))
            {
                throw new FormatException("expected part_name;body_codes;description;category_name;value;body;count;box;");
            }
            object category_id = Scalar("select category_id from tbl_categories where category_name=?", f[3].Trim());
            if (category_id == null)
            {
                category_id = Insert_tbl_category(f[3], 0);
            }
            object part_id = Scalar("select part_id from tbl_parts where lower(part_name)=lower(?)", f[0].Trim());
            if (part_id == null)
            {
                part_id = Insert_tbl_parts(f[0], f[2], category_id);
            }
            object body_id = Scalar("select body_id from tbl_bodies where description=?", f[5].Trim());
            if (body_id == null)
            {
                body_id = Insert_tbl_bodies(f[5], "");
            }
            object pb_id = Scalar("select pb_id from tbl_part_bodies where part_id=? and body_id=?", part_id, body_id);
            if (pb_id == null)
            {
                pb_id = Insert_tbl_part_bodies(body_id.ToString(), (long)part_id);
            }
            foreach (string code in f[1].Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries))
            {
                if (Scalar("select pb_id from tbl_part_body_codes where pb_id=? and body_code=?", pb_id, code.Trim()) == null)
                {
                    Exec("insert into tbl_part_body_codes (pb_id, body_code) values (?, ?)", pb_id, code.Trim());
                }
            }
            object box_id = Scalar("select box_id from tbl_boxes where box_name=?", f[7].Trim());
            if (box_id == null)
            {
                box_id = AddBox(f[7], 0);
            }
            ChangeStock((long)box_id, (long)pb_id, count, GetValueId(f[4].Trim(), true));
        }

        /// <summary>
        /// Copies the database to a dated file in the backup folder beside it and returns that
        /// file's path; show tells the user where it went.
        /// </summary>
        public string DBBackup(bool show)
        {
            string db = Path.GetFullPath(da.Filename);
            string dir = Path.Combine(Path.GetDirectoryName(db), "backup");
            Directory.CreateDirectory(dir);
            string file = Path.Combine(dir, Path.GetFileNameWithoutExtension(db) + "_" + DateTime.Now.ToString("yyyy-MM-dd_HH-mm-ss") + Path.GetExtension(db));
            File.Copy(db, file, true);
            if (show)
            {
                System.Windows.Forms.MessageBox.Show("Database saved to " + file, AppName);
            }
            return file;
        }

        // ---------------- text helpers ----------------

        /// <summary>
        /// The inside of an SQL "in (...)": items trimmed, lower-cased and quoted, quotes doubled.
        /// </summary>
        public static string ConvertArrayToSql_list(string[] items)
        {
            List<string> list = new List<string>();
            foreach (string s in items)
            {
                list.Add("'" + s.Trim().ToLower().Replace("'", "''") + "'");
            }
            return string.Join(", ", list);
        }

        public static string ConvertArrayToSql_list(List<long> items)
        {
            return string.Join(", ", items);
        }

        /// <summary>
        /// Shorter display form of a link: without the scheme and "www.", and with the middle of a
        /// long path left out, e.g. "http://www.example.com/a/b/c/d/e/f/datasheet.pdf" gives
        /// "example.com/.../datasheet.pdf".
        /// </summary>
        public static string short_url(string url)
        {
            if (url == null)
            {
                return "";
            }
            string s = url.Trim();
            int i = s.IndexOf("://");
            if (i >= 0)
            {
                s = s.Substring(i + 3);
            }
            if (s.StartsWith("www."))
            {
                s = s.Substring(4);
            }
            s = s.TrimEnd('/');
            int first = s.IndexOf('/');
            int last = s.LastIndexOf('/');
            if (s.Length > 40 && first >= 0 && last > first)
            {
                s = s.Substring(0, first) + "/..." + s.Substring(last);
            }
            return s;
        }
    }
}
