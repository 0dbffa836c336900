/*
 * Exercises the utills data layer against a new SQLite database for each test. The areas covered
 * are schema creation and settings, stock rows and how they merge, warehouses and boxes, the
 * category tree, bodies, parts and documents, CSV import, backup, and two static string helpers.
 * DbTest prepares the working folder and a started utills instance that every derived test uses
 * through u. It also gives Rows and One for reading results back by SQL. Many checks rely on the
 * row with id 0 in a table acting as the default that deleted or unmatched rows fall back to.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using System.Text;
using bom_manager;
using Xunit;

/// <summary>
/// Each test starts the program's data side as MainWindow does, on a new database in a temp
/// folder of its own (an empty file, so that sqlite_da never opens its "not found" message box).
/// </summary>
public abstract class DbTest
{
    /// <summary>
    /// The instance under test, created and started in the constructor; its da field also runs the
    /// tests' own queries.
    /// </summary>
    protected utills u;

    protected DbTest()
    {
        // utills works from the current directory: StartTests checks that DocDir equals it, and
        // default.db is created there. The GUID gives each test its own folder, since xUnit makes
        // a new class instance for each test method.
        Environment.CurrentDirectory = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "bom_" + Guid.NewGuid().ToString("N"))).FullName;
        // Init then builds the whole schema inside this zero-length file.
        File.WriteAllBytes("default.db", new byte[0]);
        u = new utills();
        u.Init();
    }

    protected DataTable Rows(string sql)
    {
        // Runs the query through the same data access object the program uses and returns the
        // first table of the result.
        return u.da.GetDS(sql).Tables[0];
    }

    protected object One(string sql)
    {
        DataTable t = Rows(sql);
        // Gives null when the query returns no rows, which lets tests assert with Assert.Null that
        // a deleted row is gone. Otherwise it gives the first column of the first row; integers
        // come back as long, hence the 0L comparisons.
        return t.Rows.Count == 0 ? null : t.Rows[0][0];
    }

    /// <summary>
    /// A part with one body, as component_add_frm adds it; returns the pb_id.
    /// </summary>
    protected long PartBody(string name, long category_id, string body)
    {
        // The part's description is its name plus " description". The body gets an empty long
        // description, and its id is passed on as text to link it to the part.
        long part_id = u.Insert_tbl_parts(name, name + " description", (Int64)category_id);
        return u.Insert_tbl_part_bodies(u.Insert_tbl_bodies(body, "").ToString(), part_id);
    }
}

public class StartTests : DbTest
{
    [Fact]
    public void InitCreatesTheSchemaWithItsDefaultRows()
    {
        // Init seeds an id-0 row in each of these tables: the root category, an empty body, an
        // empty value, and box 0 in warehouse 0. The stock view starts empty.
        Assert.Equal("root", One("select category_name from tbl_categories where category_id=0"));
        Assert.Equal("", One("select description from tbl_bodies where body_id=0"));
        Assert.Equal("", One("select value from tbl_values where value_id=0"));
        Assert.Equal(0L, One("select warehouse_id from tbl_boxes where box_id=0"));
        Assert.Equal(0L, One("select count(*) from v_stock_parts"));
        Assert.Equal(u.DocDir, Environment.CurrentDirectory);

        // A second start on the same file keeps what is there.
        u.SaveSettings("kept", "yes");
        // A second utills on the same folder reopens the existing file, so its Init must keep the
        // rows already stored.
        utills again = new utills();
        again.Init();
        Assert.Equal("yes", again.ReadSettings("kept", "no"));
    }

    [Fact]
    public void SettingsComeBackAndDefaultsStandInWhenUnset()
    {
        // Unset keys return the default passed in, typed as that default: a string here and an int
        // on the next line.
        Assert.Equal("12.5", u.ReadSettings("gui.mainwindow.col.0", "12.5"));
        Assert.Equal(0, u.ReadSettings("w_state.main", 0));

        u.SaveSettings("gui.mainwindow.col.0", "80.0");
        // Saving the same key again overwrites it, so 1 is read back rather than 2.
        u.SaveSettings("w_state.main", 2);
        u.SaveSettings("w_state.main", 1);
        Assert.Equal("80.0", u.ReadSettings("gui.mainwindow.col.0", "12.5"));
        Assert.Equal(1, u.ReadSettings("w_state.main", 0));
        // A stored text that is no number gives the int default.
        Assert.Equal(7, u.ReadSettings("gui.mainwindow.col.0", 7));
    }
}

public class StockTests : DbTest
{
    /// <summary>
    /// The query MainWindow.UpdateStock builds for a selected category.
    /// </summary>
    DataTable StockOfCategory(int category)
    {
        // GetSubCategories returns the ids below a category separated by spaces, or an empty
        // string for a leaf. Appending the category itself and replacing spaces gives an SQL list.
        // For example, children 5 and 6 of category 3 give "5 6 3" and then "5, 6, 3"; a leaf 6
        // gives " 6", trimmed to "6".
        string subtree = (u.GetSubCategories(category) + " " + category.ToString()).Trim().Replace(" ", ", ");
        return Rows("select * from v_stock_parts  where category_id in (" + subtree + ")");
    }

    [Fact]
    public void StockByCategoryReachesEveryLevelBelowAndListsPartBodiesWithoutStock()
    {
        long top = u.Insert_tbl_category("Semiconductors", 0);
        long mid = u.Insert_tbl_category("ICs", top);
        long low = u.Insert_tbl_category("Timers", mid);
        long other = u.Insert_tbl_category("Passive", 0);
        long pb = PartBody("NE555", low, "DIP-8");
        PartBody("R 10k", other, "0805");

        // Compared as sets so that only membership counts; the list holds both the child and the
        // grandchild.
        Assert.Equal(new HashSet<string> { mid.ToString(), low.ToString() }, new HashSet<string>(u.GetSubCategories((int)top).Split(' ')));
        Assert.Equal("", u.GetSubCategories((int)low));

        // A part body with no stock still appears in v_stock_parts, with stock, box and value ids
        // of 0 and a count of 0. The part under Passive lies outside the subtree and is not
        // listed.
        DataTable t = StockOfCategory((int)top);
        DataRow r = Assert.Single(t.Rows.Cast<DataRow>());
        Assert.Equal(0L, r["stock_id"]);
        Assert.Equal(0L, r["box_id"]);
        Assert.Equal(0L, r["value_id"]);
        Assert.Equal(0L, r["count"]);
        Assert.Equal("NE555", r["part_name"]);
        Assert.Equal("DIP-8", r["body"]);
        Assert.Equal("Timers", r["category_name"]);
        // Writing body_code only changes the in-memory DataTable, but it throws if the view has no
        // such column.
        r["body_code"] = "A1\r\nB2";

        // Once real stock is added to box 0, the placeholder row is replaced: the next query shows
        // a non-zero stock_id with the count of 4.
        u.ChangeStock(0, pb, 4, u.GetValueId("", true));
        r = Assert.Single(StockOfCategory((int)low).Rows.Cast<DataRow>());
        Assert.NotEqual(0L, r["stock_id"]);
        Assert.Equal(4L, r["count"]);
        // box_name joins the warehouse and box names with a backslash, and both the id-0 warehouse
        // and box show as Default.
        Assert.Equal("Default\\Default", r["box_name"]);
    }

    [Fact]
    public void StockIsAddedTakenMovedRevaluedAndDeleted()
    {
        long pb = PartBody("BC547", 0, "TO-92");
        long box_a = u.AddBox("A", 0);
        long box_b = u.AddBox("B", 0);
        long v = u.GetValueId("npn", true);
        // With false, GetValueId only looks the value up, giving -1 for an unknown value instead
        // of adding it.
        Assert.Equal(v, u.GetValueId("npn", false));
        Assert.Equal(-1L, u.GetValueId("pnp", false));
        Assert.Equal("npn", u.GetValueString(v));

        u.ChangeStock(box_a, pb, 10, v);
        // A negative change subtracts from the existing row for the same box, part body and value:
        // 10 - 3 leaves 7.
        u.ChangeStock(box_a, pb, -3, v);
        u.ChangeStock(box_b, pb, 5, v);
        Assert.Equal(7L, One("select count from tbl_stock where box_id=" + box_a));

        // Moving into a box that holds the same part body and value joins the two rows.
        u.ChangeStockBox(box_a, box_b, pb, v);
        // The move adds box A's 7 to box B's 5, giving 12, and removes box A's row, so only one
        // row is left.
        DataRow r = Assert.Single(Rows("select * from tbl_stock").Rows.Cast<DataRow>());
        Assert.Equal(box_b, r["box_id"]);
        Assert.Equal(12L, r["count"]);
        long stock_id = (long)r["stock_id"];

        // The new value text is trimmed before it is stored, so " pnp " becomes pnp, and the count
        // stays 12.
        u.UpdateComponentStockValue(stock_id, " pnp ");
        Assert.Equal("pnp", One("select value from v_stock_parts where stock_id=" + stock_id));
        Assert.Equal(12L, One("select count from v_stock_parts where stock_id=" + stock_id));

        u.DeleteFromStock(stock_id);
        // After its only stock row is deleted, the part body falls back to the placeholder row
        // with stock_id 0.
        Assert.Equal(0L, One("select stock_id from v_stock_parts where pb_id=" + pb));
    }

    [Fact]
    public void ChangingValueOntoAnotherRowOfTheBoxJoinsThem()
    {
        long pb = PartBody("C1", 0, "0603");
        u.ChangeStock(0, pb, 2, u.GetValueId("100n", true));
        u.ChangeStock(0, pb, 3, u.GetValueId("100nF", true));
        // 100n and 100nF are different values, so they give two separate rows in box 0.
        long stock_id = (long)One("select stock_id from v_stock_parts where value='100nF'");

        // Changing the 100nF row to a value the same part body already has in the same box merges
        // the two rows: 3 + 2 = 5 under 100n.
        u.UpdateComponentStockValue(stock_id, "100n");
        DataRow r = Assert.Single(Rows("select * from v_stock_parts").Rows.Cast<DataRow>());
        Assert.Equal("100n", r["value"]);
        Assert.Equal(5L, r["count"]);
    }
}

public class LocationTests : DbTest
{
    [Fact]
    public void WarehousesAndBoxesAreAddedRenamedMovedAndDeleted()
    {
        u.AddWarehouse("Shelf");
        u.AddWarehouse("  ");
        Assert.Equal(2L, One("select count(*) from tbl_warehouse"));
        long shelf = (long)One("select warehouse_id from tbl_warehouse where warehouse_name='Shelf'");
        u.EditWarehouse("Cabinet", shelf);

        // A name that is only blank returns 0 instead of a new box id.
        Assert.Equal(0L, u.AddBox(" ", shelf));
        long box = u.AddBox("Drawer 1", 0);
        Assert.NotEqual(0L, box);
        u.EditBox("Drawer 2", box);
        // MoveBox puts the box in another warehouse, so the join finds the renamed warehouse
        // through the box.
        u.MoveBox(box, shelf);
        Assert.Equal("Cabinet", One("select w.warehouse_name from tbl_boxes b join tbl_warehouse w on w.warehouse_id=b.warehouse_id where b.box_name='Drawer 2'"));

        // A deleted warehouse leaves its boxes to warehouse 0.
        u.DeleteWarehouse(shelf);
        Assert.Equal(0L, One("select warehouse_id from tbl_boxes where box_id=" + box));

        // A deleted box leaves its stock to box 0, joined with what box 0 holds.
        long pb = PartBody("LM317", 0, "TO-220");
        u.ChangeStock(box, pb, 2, 0);
        u.ChangeStock(0, pb, 1, 0);
        u.DeleteBox(box);
        Assert.Null(One("select box_id from tbl_boxes where box_id=" + box));
        DataRow r = Assert.Single(Rows("select * from tbl_stock").Rows.Cast<DataRow>());
        Assert.Equal(0L, r["box_id"]);
        // That is the deleted box's 2 plus the 1 already held in box 0.
        Assert.Equal(3L, r["count"]);
    }
}

public class CategoryTests : DbTest
{
    [Fact]
    public void CategoriesAreAddedRenamedMovedAndDeleted()
    {
        long a = u.Insert_tbl_category("A", 0);
        long b = u.Insert_tbl_category("B", a);
        long c = u.Insert_tbl_category("C", b);
        PartBody("part in B", b, "x");

        // The arguments are a new name, a new parent and the category id. A null leaves that field
        // unchanged, so this call only renames.
        u.Update_tbl_category("B2", null, b);
        Assert.Equal("B2", One("select category_name from tbl_categories where category_id=" + b));
        Assert.Equal(a, One("select parent_category from tbl_categories where category_id=" + b));

        // Only the parent changes here, moving B2 under the root, so A is left with no
        // subcategories.
        u.Update_tbl_category(null, 0, b);
        Assert.Equal("B2", One("select category_name from tbl_categories where category_id=" + b));
        Assert.Equal(0L, One("select parent_category from tbl_categories where category_id=" + b));
        Assert.Equal("", u.GetSubCategories((int)a));

        // The children and the parts of a deleted category go to its parent.
        u.Update_tbl_category(null, a, b);
        // B is put back under A first, so that deleting it hands C and the part to A rather than
        // to the root.
        u.Delete_tbl_category(b);
        Assert.Null(One("select category_id from tbl_categories where category_id=" + b));
        Assert.Equal(a, One("select parent_category from tbl_categories where category_id=" + c));
        Assert.Equal(a, One("select category_id from tbl_parts where part_name='part in B'"));
    }
}

public class BodyTests : DbTest
{
    [Fact]
    public void BodiesAreAddedTrimmedUpdatedAndDeleted()
    {
        long id = u.Insert_tbl_bodies("  SOT-23 ", "small");
        // bodies_editor finds the new row again by the trimmed name.
        Assert.Equal(id, One("select body_id from tbl_bodies where description = 'SOT-23'"));
        // component_add_frm compares lower-cased names with "in (...)".
        Assert.Equal(1L, One("select count(*) from tbl_bodies where description in (" + utills.ConvertArrayToSql_list(new[] { "sot-23" }) + ")"));

        // The update trims the new name as well and overwrites the long description.
        u.Update_tbl_bodies("SOT-23-5 ", "five pins", id);
        Assert.Equal("five pins", One("select description_long from tbl_bodies where description='SOT-23-5'"));

        long pb = u.Insert_tbl_part_bodies(id.ToString(), u.Insert_tbl_parts("LP2985", "LDO", 0L));
        // Deleting a body repoints the part bodies that used it at body 0 instead of removing
        // them.
        u.Delete_tbl_bodies(id);
        Assert.Null(One("select body_id from tbl_bodies where body_id=" + id));
        Assert.Equal(0L, One("select body_id from tbl_part_bodies where pb_id=" + pb));
    }
}

public class PartTests : DbTest
{
    [Fact]
    public void PartsTakeBodiesAndDocumentsThatAreFoundAgainByMd5()
    {
        // Names are trimmed on insert. A name that repeats an existing one apart from case, or a
        // blank name, is refused and returns 0.
        long part = u.Insert_tbl_parts(" ATmega8 ", "MCU", (Int64)0);
        Assert.Equal(0L, u.Insert_tbl_parts("atmega8", "again", (Int64)0));
        Assert.Equal(0L, u.Insert_tbl_parts(" ", "blank", (Int64)0));
        u.Insert_tbl_part_bodies(u.Insert_tbl_bodies("DIP-28", "").ToString(), part);
        Assert.Equal("DIP-28", One("select body from v_stock_parts where part_name='ATmega8'"));

        File.WriteAllText(Path.Combine(u.DocDir, "atmega8.pdf"), "%PDF datasheet");
        // The second argument is the document type, which v_docs shows as File for 0, Link for 1
        // and Other link for 2. The file is named by a path relative to DocDir.
        u.Insert_tbl_docs(part, 0, "atmega8.pdf", "Datasheet");
        u.Insert_tbl_docs(part, 1, "http://example.com/atmega8", "Page");
        u.Insert_tbl_docs(part, 2, "http://example.com/ref", "Reference design");

        // The lookup pg_doc_add and component_add_frm run before storing a file.
        using (FileStream fs = File.OpenRead(Path.Combine(u.DocDir, "atmega8.pdf")))
        {
            // MakeMD5 gives the hash as upper-case text. Insert_tbl_docs stored the same hash for
            // the file, so a file can be found again by its content.
            string md5 = u.MakeMD5(fs);
            Assert.Equal(md5.ToUpper(), md5);
            Assert.Equal("atmega8.pdf", One("SELECT path FROM tbl_docs where md5='" + md5 + "'"));
        }

        // Ordering by doc_type gives 0, 1 and 2, which line up with File, Link and Other link.
        DataTable docs = Rows("select * from v_docs where part_id=" + part + " order by doc_type");
        Assert.Equal(new[] { "File", "Link", "Other link" }, docs.Rows.Cast<DataRow>().Select(r => r["type_name"].ToString()).ToArray());
        Assert.Equal(0L, docs.Rows[0]["doc_type"]);
    }
}

public class ImportTests : DbTest
{
    [Fact]
    public void ImportAddsTheGoodLinesOfAnExportAndReportsTheBadOne()
    {
        u.Insert_tbl_category("Passive", 0);
        string file = Path.Combine(u.DocDir, "export.csv");
        // Semicolon-separated lines in Windows-1251. As the checks below show, they carry part
        // name, comma-separated body codes, category, value, body, count and box name. The two
        // Резистор lines differ only in codes and count.
        File.WriteAllText(file,
            "Резистор;R1,R2;Резистор 1%;Passive;10k;0805;5;Box A;\r\n" +
            "broken line;no count\r\n" +
            "NE555;;Timer;ICs;;DIP-8;3;Default;\r\n" +
            "Резистор;R2,R3;Резистор 1%;Passive;10k;0805;2;Box A;\r\n",
            Encoding.GetEncoding(1251));

        List<string> report = new List<string>();
        int last = 0;
        // The callbacks receive the line index and total as progress, collect a message for each
        // bad line, and are asked whether to stop. The result counts the lines imported.
        int done = u.ImportFile(file, (i, n) => last = i, report.Add, () => false);

        Assert.Equal(3, done);
        Assert.Equal(4, last);
        Assert.Equal("Line 2", Assert.Single(report).Split(':')[0]);

        DataRow r = Assert.Single(Rows("select * from v_stock_parts where part_name='Резистор'").Rows.Cast<DataRow>());
        // The two matching lines merge into one stock row, 5 + 2 = 7, and their body codes are
        // joined without repeating R2.
        Assert.Equal(7L, r["count"]);
        Assert.Equal("10k", r["value"]);
        Assert.Equal("0805", r["body"]);
        Assert.Equal("Passive", r["category_name"]);
        Assert.Equal("Default\\Box A", r["box_name"]);
        Assert.Equal("R1,R2,R3", string.Join(",", Rows("select body_code from tbl_part_body_codes where pb_id=" + r["pb_id"] + " order by body_code").Rows.Cast<DataRow>().Select(c => c[0])));
        // The existing Passive category is reused rather than added again, while ICs is created
        // from the file.
        Assert.Equal(1L, One("select count(*) from tbl_categories where category_name='Passive'"));

        r = Assert.Single(Rows("select * from v_stock_parts where part_name='NE555'").Rows.Cast<DataRow>());
        // A box named Default and an empty value resolve to the id-0 rows.
        Assert.Equal(0L, r["box_id"]);
        Assert.Equal(0L, r["value_id"]);
        Assert.Equal("ICs", r["category_name"]);

        // The import's transaction is closed, so a commit with none begun is reported, not lost.
        Assert.Throws<Exception>(() => u.da.Commit());
    }

    [Fact]
    public void ImportStopsOnceCancelled()
    {
        string file = Path.Combine(u.DocDir, "export.csv");
        File.WriteAllText(file, "P1;;;C;;B;1;X;\r\nP2;;;C;;B;1;X;\r\n", Encoding.GetEncoding(1251));
        int calls = 0;
        // The cancel callback returns false on its first call and true afterwards, so one line is
        // imported and P2 never is.
        Assert.Equal(1, u.ImportFile(file, (i, n) => { }, s => { }, () => calls++ > 0));
        Assert.Null(One("select part_id from tbl_parts where part_name='P2'"));
    }
}

public class BackupTests : DbTest
{
    [Fact]
    public void BackupIsADatedCopyThatHoldsTheSameRows()
    {
        PartBody("TL431", 0, "TO-92");
        // DBBackup returns the copy's path: a backup folder under DocDir, with a file name
        // starting from the database name and today's date.
        string copy = u.DBBackup(false);
        Assert.Equal(Path.Combine(u.DocDir, "backup"), Path.GetDirectoryName(copy));
        Assert.StartsWith("default_" + DateTime.Now.ToString("yyyy-MM-dd"), Path.GetFileName(copy));

        // Opening the copy with its own sqlite_da shows it is a complete database with the same
        // rows and views.
        sqlite_da backup = new sqlite_da(copy);
        Assert.Equal("TL431", backup.GetDS("select part_name from tbl_parts").Tables[0].Rows[0][0]);
        Assert.Equal(One("select count(*) from v_stock_parts"), backup.GetDS("select count(*) from v_stock_parts").Tables[0].Rows[0][0]);
    }
}

public class RuleTests
{
    [Fact]
    public void ShortUrlDropsSchemeAndWwwAndTheMiddleOfLongPaths()
    {
        // The scheme, a leading www and a trailing slash are dropped. A long path keeps the host
        // and file name with an ellipsis between them, and null gives an empty string.
        Assert.Equal("example.com/ds.pdf", utills.short_url("http://www.example.com/ds.pdf"));
        Assert.Equal("example.com/.../datasheet.pdf", utills.short_url("https://example.com/a/b/c/d/e/f/g/h/datasheet.pdf"));
        Assert.Equal("example.com", utills.short_url("http://example.com/"));
        Assert.Equal("", utills.short_url(null));
    }

    [Fact]
    public void SqlListsAreQuotedLowerCasedAndTrimmed()
    {
        // Strings are trimmed, lower-cased and quoted, with inner single quotes doubled. Numbers
        // are joined without quotes, and every list uses a comma and a space between items.
        Assert.Equal("'sot-23', 'o''ring'", utills.ConvertArrayToSql_list(new[] { " SOT-23", "O'Ring " }));
        Assert.Equal("3, 5", utills.ConvertArrayToSql_list(new List<long> { 3, 5 }));
    }
}
