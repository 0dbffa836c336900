/*
 * A window for adding a new component. Typing in the filter runs a delayed Octopart search on a
 * background task and fills the results grid. Picking a result fills the name, description and
 * body fields unless they are locked, and lists that part's datasheets and reference designs as
 * DocRow entries. Each entry's checkbox adds it to or removes it from the shared selected_docs
 * dictionary, keyed by URI. Apply checks the input and starts a worker thread, which downloads the
 * checked PDF datasheets into a dated folder under DocDir and inserts the part, its bodies and its
 * document records. The worker then closes the window. The window state is saved and restored
 * through a settings key.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using System.IO;
using System.Linq;
using System.Net;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using bom_manager;
using System.Data.SQLite;
using bom_manager.Octopart;

namespace bom_manager
{
    /// <summary>
    /// Interaction logic for component_add_frm.xaml
    /// </summary>
    public partial class component_add_frm : Window
    {
        /// <summary>
        /// Shared helper used here for settings, database queries through da, the category tree and
        /// every insert.
        /// </summary>
        utills __utills;

        public component_add_frm(utills __u, long category_id)
        {
            __utills = __u;
            // Restores the state saved by Window_StateChanged under the same key; it defaults to
            // 0, which is WindowState.Normal.
            WindowState = (WindowState)__utills.ReadSettings("w_state.parts.add", 0);
            InitializeComponent();

            // The source is created here so that the first timer tick has a token to cancel.
            cancellationTokenSource = new CancellationTokenSource();
            cancellationToken = cancellationTokenSource.Token;

            // Delay timer: every keystroke restarts it, so a search runs only after 500 ms without
            // typing.
            search_timer = new System.Windows.Threading.DispatcherTimer();
            search_timer.Tick += new EventHandler(search_timer_Tick);
            search_timer.Interval = new TimeSpan(0, 0, 0, 0, 500);

            main_frm.Visibility = Visibility.Visible;
            progress.Visibility = Visibility.Hidden;

            // Loads the category tree and preselects the category_id passed in by the caller.
            __utills.FillCategories(TreeView1, null, 0, category_id, "", true);
        }
        void search_timer_Tick(object sender, EventArgs e)
        {
            // Stopping the timer makes each tick fire once, until the next keystroke starts it
            // again.
            search_timer.Stop();

            // Cancelling the previous token marks any search still running as stale, so its
            // results are dropped when it returns. The new token belongs to this search alone.
            cancellationTokenSource.Cancel();
            cancellationTokenSource = new CancellationTokenSource();
            cancellationToken = cancellationTokenSource.Token;

            // The text is read here on the UI thread, because the task cannot touch the control.
            string txt = txt_filter.Text;
            var result = new Task(() => OctopartSearch(txt, cancellationToken));
            result.Start();
        }
        /// <summary>
        /// Runs on a thread-pool task. Results are applied only if this search's token was not
        /// cancelled, so a slow older search cannot overwrite a newer one. The grid is updated
        /// through Dispatcher.Invoke and shows only the items of the first result set.
        /// </summary>
        void OctopartSearch(string text, CancellationToken token)
        {
            var root = OctopartAPI.ExecuteSearch(text, __utills, 20);

            if (root != null && !token.IsCancellationRequested)
                Dispatcher.Invoke(new Action(() =>
                {
                    dt_grid2.ItemsSource = null;
                    dt_grid2.ItemsSource = root.results[0].items;

                }));
        }

        DispatcherTimer search_timer;
        /// <summary>
        /// Replaced on every tick. Each task captures the token that was current when it started
        /// and checks only that one.
        /// </summary>
        CancellationTokenSource cancellationTokenSource;
        CancellationToken cancellationToken;

        /// <summary>
        /// Each edit restarts the 500 ms countdown instead of searching at once.
        /// </summary>
        private void txt_filter_TextChanged(object sender, TextChangedEventArgs e)
        {
            search_timer.Stop();
            search_timer.Start();
        }

        /// <summary>
        /// Documents the user has checked, keyed by URI and filled by DocRow.chk. The dictionary
        /// lives for the whole window, so documents checked under earlier search results stay
        /// listed and are all saved on Apply.
        /// </summary>
        SortedDictionary<string, DocRow> selected_docs = new SortedDictionary<string, DocRow>();
        /// <summary>
        /// Rebuilds the document grid. It starts with every checked document, then adds the
        /// selected item's datasheets and reference designs whose URI is not yet checked, so no
        /// checked entry appears twice. Fields whose lock box is ticked are left as they are.
        /// </summary>
        private void dt_grid2_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {

            // Checked rows come first, in URI order because the dictionary is sorted.
            List<DocRow> list = new List<DocRow>();
            foreach (DocRow dr in selected_docs.Values)
            {
                list.Add(dr);
            }
            // When the selection is cleared, for example when the grid is rebound, only the
            // checked documents stay listed.
            if (e.AddedItems.Count > 0 && e.AddedItems[0] != null)
            {
                bom_manager.Octopart.Item item = (bom_manager.Octopart.Item)e.AddedItems[0];

                if (lck_text.IsChecked == false)
                {
                    txt_name.Text = item.mpn;
                }
                if (lck_description.IsChecked == false)
                {
                    txt_description.Text = item.short_description;
                }
                if (lck_body.IsChecked == false)
                {
                    try
                    {
                        // The body is built from the case_package spec, with "-" and the pin count
                        // added to each package. With display_value "SOIC" and pin_count "8" it
                        // gives "SOIC-8"; with two values "SOIC" and "DIP" it gives "SOIC-8;
                        // DIP-8". If there is no case_package spec, the body field is left
                        // unchanged.
                        if (item.specs.ContainsKey("case_package"))
                        {
                            string pin_count = "";
                            if (item.specs.ContainsKey("pin_count"))
                            {
                                pin_count = "-" + item.specs["pin_count"].display_value;
                            }
                            if (item.specs["case_package"].value.Count == 1)
                            {

                                txt_body.Text = item.specs["case_package"].display_value + pin_count;
                            }
                            else
                            {
                                string cs_packages = "";
                                for (int i = 0; i < item.specs["case_package"].value.Count; i++)
                                {
                                    if (cs_packages.Length > 0)
                                    {
                                        cs_packages += "; " + item.specs["case_package"].value[i] + pin_count;
                                    }
                                    else
                                    {
                                        cs_packages += item.specs["case_package"].value[i] + pin_count;
                                    }
                                }
                                txt_body.Text = cs_packages;
                            }
                        }
                    }
                    catch
                    {
                        // Any missing or malformed spec data clears the body field instead of
                        // failing the whole selection.
                        txt_body.Text = "";
                    }
                }

                if (item.datasheets != null && item.datasheets.Count > 0)
                    foreach (Datasheet ds in item.datasheets)
                    {
                        // The type codes are 0 for a PDF datasheet (downloaded on Apply), 1 for
                        // any other link and 2 for a reference design. TypeInt also picks the row
                        // colour in dt_doc_grid_LoadingRow.
                        int type = 0;
                        string ds_type = "DataSheet";
                        string size = "";
                        if (ds.metadata != null)
                        {
                            // The byte count goes through text and is parsed back. If it parses,
                            // it is shown in whole kilobytes: 250000 bytes becomes "244 Kb".
                            // Otherwise the raw text is kept.
                            size = "" + ds.metadata.size_bytes;
                            int i = 0;
                            if (int.TryParse(size, out i))
                            {
                                size = (i / 1024) + " Kb";
                            }

                        }
                        // Any mime type other than application/pdf, compared without case, makes
                        // the entry a link that is stored by URL and not downloaded.
                        if (ds.mimetype.ToLower() != "application/pdf")
                        {
                            ds_type = "Link";
                            type = 1;
                        }
                        string name = "";
                        string uid = "";
                        // Only the first attribution source is used. Without one, both uid and
                        // name show "N/A".
                        if (ds.attribution != null && ds.attribution.sources != null && ds.attribution.sources.Count > 0)
                        {
                            name = ds.attribution.sources[0].name;
                            uid = ds.attribution.sources[0].uid;
                        }
                        else
                        {
                            uid = "N/A";
                            name = "N/A";
                        }

                        // The row gets the shared dictionary so its chk property can add or remove
                        // itself there.
                        DocRow doc_row = new DocRow(selected_docs);
                        doc_row.uid = uid;
                        doc_row.doc_type = ds_type;
                        doc_row.size = size;
                        doc_row.mime_type = ds.mimetype;
                        doc_row.uri = ds.url;
                        doc_row.source = name;
                        doc_row.TypeInt = type;
                        doc_row.title = "";
                        // URIs that are already checked were put in the list at the start of the
                        // method.
                        if (!selected_docs.ContainsKey(doc_row.uri))
                        {
                            list.Add(doc_row);
                        }
                    }
                // Reference designs get no size and take their title from the design. Unlike
                // datasheets, they keep an empty source and uid when there is no attribution.
                if (item.reference_designs != null && item.reference_designs.Count > 0)
                    foreach (ReferenceDesign rd in item.reference_designs)
                    {
                        int type = 2;
                        string rd_type = "Ref. Design";
                        string size = "";
                        string name = "";
                        string uid = "";
                        if (rd.attribution != null && rd.attribution.sources != null && rd.attribution.sources.Count > 0)
                        {
                            name = rd.attribution.sources[0].name;
                            uid = rd.attribution.sources[0].uid;
                        }
                        DocRow doc_row = new DocRow(selected_docs);
                        doc_row.uid = uid;
                        doc_row.doc_type = rd_type;
                        doc_row.size = size;
                        doc_row.mime_type = rd.mimetype;
                        doc_row.title = rd.title;
                        doc_row.uri = rd.url;
                        doc_row.source = name;
                        doc_row.TypeInt = type;


                        if (!selected_docs.ContainsKey(doc_row.uri))
                        {
                            list.Add(doc_row);
                        }
                    }
            }
            // A new list is bound on each call. The check state of each row comes from
            // selected_docs through the chk getter.
            dt_doc_grid.ItemsSource = list;
        }

        /// <summary>
        /// Splits the body field on ";" and "," and compares the number of matching tbl_bodies rows
        /// with the number of names. If the counts differ, the "new body" label is shown. For
        /// "SOIC-8;DIP-8" where only SOIC-8 exists, the count is 1 against 2, so the label appears.
        /// If the query fails, the label stays as it was.
        /// </summary>
        private void txt_body_TextChanged(object sender, TextChangedEventArgs e)
        {
            string[] body_names = txt_body.Text.Split(new string[] { ";", "," }, StringSplitOptions.RemoveEmptyEntries);

            string q = "select count(*) from tbl_bodies where description in ";

            if (body_names.Length > 0)
            {
                q += "(" + utills.ConvertArrayToSql_list(body_names) + ")";
                try
                {
                    if ((long)__utills.da.GetDS(q).Tables[0].Rows[0][0] != body_names.Length)
                    {
                        lbl_body_new.Visibility = Visibility.Visible;
                    }
                    else
                    {
                        lbl_body_new.Visibility = Visibility.Hidden;
                    }
                }
                catch
                {

                }
            }
            else
            {
                lbl_body_new.Visibility = Visibility.Hidden;
            }
        }

        /// <summary>
        /// Opens the bodies editor with the IDs of the bodies that match the field's names already
        /// checked. On OK it rewrites the field: names with no matching row come first, then the
        /// descriptions of the bodies checked in the editor, all joined with "; ".
        /// </summary>
        private void lbtn_bodies_MouseUp(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            try
            {
                string[] body_names = txt_body.Text.Split(new string[] { ";", "," }, StringSplitOptions.RemoveEmptyEntries).Select(p => p.Trim()).ToArray();


                string q = "select body_id, description from tbl_bodies where lower(description) in ";

                List<string> new_items = new List<string>();
                List<long> rem_items = new List<long>();
                if (body_names.Length > 0)
                {
                    q += "(" + utills.ConvertArrayToSql_list(body_names) + ")";

                    try
                    {

                        var old_bodies = __utills.da.GetDS(q).Tables[0];
                        foreach (DataRow r in old_bodies.Rows)
                        {
                            rem_items.Add((long)r[0]);
                        }
                    }
                    catch
                    {

                    }
                }

                bodies_editor win = new bodies_editor(__utills, rem_items);
                // The window is hidden from the taskbar while the dialog is open. It is restored
                // after the try block, so this also happens when something fails.
                ShowInTaskbar = false;
                if (win.ShowDialog().Value)
                {
                    try
                    {
                        // The same query runs again after the dialog, because the editor may have
                        // added bodies. A name counts as new only if it is still unmatched,
                        // compared without case.
                        var res_bodies = __utills.da.GetDS(q).Tables[0];
                        foreach (string pn in body_names)
                        {
                            bool is_ok = false;
                            foreach (DataRow dr in res_bodies.Rows)
                            {
                                if (dr[1].ToString().ToLower() == pn.ToLower())
                                {
                                    is_ok = true;
                                    break;
                                }
                            }
                            if (!is_ok)
                            {
                                new_items.Add(pn);
                            }
                        }
                    }
                    catch
                    {

                    }
                    var bodies = win.checked_items;

                    q = "select description from tbl_bodies where body_id in (" + utills.ConvertArrayToSql_list(bodies) + ")";
                    var lst = new List<string>(new_items);
                    // The IN query runs only when the editor returned at least one checked ID.
                    if (bodies.Count > 0)
                    {
                        foreach (DataRow r in __utills.da.GetDS(q).Tables[0].Rows)
                        {
                            lst.Add(r[0].ToString());
                        }
                    }
                    string body_str = "";
                    for (int i = 0; i < lst.Count; i++)
                    {
                        if (i > 0)
                        {
                            body_str += "; " + lst[i];
                        }
                        else
                            body_str += lst[i];
                    }
                    txt_body.Text = body_str;

                }
            }
            catch
            {
            }
            ShowInTaskbar = true;
        }

        /// <summary>
        /// Double-clicking a cell's text opens the document's URI with the system's default
        /// handler.
        /// </summary>
        private void dt_doc_grid_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            if (dt_doc_grid.SelectedCells != null && dt_doc_grid.SelectedCells.Count > 0 && e.OriginalSource is System.Windows.Controls.TextBlock)
            {
                DocRow doc = (DocRow)dt_doc_grid.SelectedCells[0].Item;
                System.Diagnostics.Process.Start(doc.uri);
            }
        }

        /// <summary>
        /// Colours a row by its TypeInt: 0 datasheet, 1 link, 2 reference design. Any other value
        /// is out of range, so the row keeps its default background.
        /// </summary>
        private void dt_doc_grid_LoadingRow(object sender, DataGridRowEventArgs e)
        {

            System.Windows.Media.SolidColorBrush[] colors =
            {
                new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(64,64,80)),
                new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(80,64,64)),
                new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(64,80,64))
            };
            int idx = ((DocRow)e.Row.Item).TypeInt;
            try
            {
                e.Row.Background = colors[idx];
            }
            catch
            {

            }
        }


        /// <summary>
        /// Runs on the worker thread, so every UI change goes through Dispatcher.Invoke. For each
        /// checked PDF datasheet it adds a progress row, streams the file into the folder and
        /// hashes it. It returns one path relative to DocDir for each document that finished. A
        /// failed download shows a message and is left out of the result.
        /// </summary>
        List<string> DownloadDocs(string folder)
        {
            List<string> downloaded_docs = new List<string>();

            // The trailing backslash lets folder + file_name form a valid path; folder must not be
            // empty.
            if (folder[folder.Length - 1] != '\\')
            {
                folder += "\\";
            }
            Directory.CreateDirectory(folder);

            foreach (var doc_p in selected_docs.Values)
            {
                if (doc_p.TypeInt == 0)
                {
                    string file_uri = doc_p.uri;
                    ProgressItem item = new ProgressItem();
                    item.size = doc_p.size;
                    item.url = file_uri;
                    item.val = 0;

                    this.Dispatcher.Invoke(new Action(() =>
                    {
                        dt_progress.Items.Add(item);
                        dt_progress.SelectedIndex = dt_progress.Items.Count - 1;
                        dt_progress.ScrollIntoView(item);
                    }));
                    System.Net.WebResponse resp = null;
                    FileStream fs = null;
                    try
                    {
                        System.Net.WebRequest req = System.Net.WebRequest.Create(file_uri);
                        resp = req.GetResponse();
                        System.IO.Stream stream = resp.GetResponseStream();
                        string file_name = file_uri;

                        try
                        {
                            // Keeps the text after the last "/" and passes it to Path.GetFileName.
                            // If that throws, or the result is empty or only dots and spaces, the
                            // name becomes the current date in yyyy-MM-dd form plus ".pdf".
                            while (file_name.IndexOf("/") >= 0)
                            {
                                file_name = file_name.Substring(file_name.IndexOf("/") + 1);
                            }
                            file_name = Path.GetFileName(file_name);
                        }
                        catch
                        {
                            file_name = DateTime.Now.ToString("yyyy-MM-dd") + ".pdf";
                        }
                        if (file_name.Trim('.', ' ').Length == 0)
                        {
                            file_name = DateTime.Now.ToString("yyyy-MM-dd") + ".pdf";
                        }

                        // FileMode.Create overwrites a file of the same name already in this
                        // folder.
                        fs = new FileStream(folder + file_name, FileMode.Create);
                        long total_length = resp.ContentLength;
                        byte[] bytes = new byte[0x10000];
                        int readCount = stream.Read(bytes, 0, bytes.Length);
                        int readTotal = readCount;
                        while (readCount > 0)
                        {
                            fs.Write(bytes, 0, readCount);
                            fs.Flush();
                            // The percentage is bytes read so far over Content-Length: 32768 of
                            // 131072 gives 25. The grid is refreshed only when that whole-number
                            // value changes.
                            int percentComplete = (int)((100f / total_length) * readTotal);
                            if (item.val != percentComplete)
                            {
                                item.val = percentComplete;
                                this.Dispatcher.Invoke(new Action(() =>
                                {
                                    dt_progress.Items.Refresh();
                                }));
                            }
                            readCount = stream.Read(bytes, 0, bytes.Length);
                            readTotal += readCount;
                        }
                        stream.Close();

                        // Rewinds so the MD5 covers the whole file. The upper-case hash finds any
                        // tbl_docs row with the same content.
                        fs.Seek(0, SeekOrigin.Begin);
                        string md5 = __utills.MakeMD5(fs).ToUpper();
                        fs.Close();

                        string q = "SELECT path FROM tbl_docs where md5='" + md5 + "'";
                        DataSet ds = __utills.da.GetDS(q);

                        // Paths go back relative to DocDir: a file already stored keeps its stored
                        // path, and the copy just downloaded goes unless it is that stored file.
                        string stored = folder.Substring(__utills.DocDir.Length + 1) + file_name;
                        if (ds.Tables[0].Rows.Count > 0)
                        {
                            string path = ds.Tables[0].Rows[0][0].ToString();
                            try
                            {
                                if (path != stored) File.Delete(folder + file_name);
                            }
                            catch { }
                            stored = path;
                        }
                        // Marks the row complete and advances the overall bar, whose maximum
                        // ThreadProc set to the number of PDF documents.
                        item.val = 100;
                        downloaded_docs.Add(stored);
                        this.Dispatcher.Invoke(new Action(() =>
                        {
                            dt_progress.Items.Refresh();
                            pb_total.Value += 1;
                        }));
                    }
                    catch (Exception ex)
                    {
                        // Closes the streams so the partial file is released, and the loop goes on
                        // with the next document. No message is shown for the ThreadAbortException
                        // raised when the window aborts the worker.
                        if (fs != null) fs.Close();
                        if (resp != null) resp.Close();
                        if (!(ex is ThreadAbortException)) this.Dispatcher.Invoke(new Action(() =>
                        {
                            MessageBox.Show("Download failed: " + file_uri + "\n" + ex.Message, "BOM Manager");
                        }));
                    }
                }
            }
            return downloaded_docs;
        }

        /// <summary>
        /// Must run on the UI thread because it reads txt_body; ThreadProc calls it through the
        /// Dispatcher. It returns body_id strings for names found by trimmed, lower-cased match,
        /// plus the IDs of new tbl_bodies rows inserted for the rest. For "SOIC-8, NewPkg" with
        /// SOIC-8 stored, it returns SOIC-8's ID and the new ID for NewPkg. An exception after the
        /// select ends the loop and returns the IDs gathered so far.
        /// </summary>
        List<string> InsertBodies()
        {
            string[] body_names = txt_body.Text.Split(new string[] { ";", "," }, StringSplitOptions.RemoveEmptyEntries);

            string q = "select body_id, description from tbl_bodies where lower(description) in ";
            string qq = "";
            List<string> body_ids = new List<string>();
            if (body_names.Length > 0)
            {
                for (int i = 0; i < body_names.Length; i++)
                {
                    body_names[i] = body_names[i].Trim();
                    // Single quotes are doubled so the name can sit inside a SQL string literal.
                    // It is lower-cased to compare with lower(description).
                    string val = "'" + body_names[i].Trim().ToLower().Replace("'", "''") + "'";
                    if (qq.Length > 0)
                    {
                        qq += ", " + val;
                    }
                    else qq = val;
                }
                q += "(" + qq + ")";
                var old_bodies = __utills.da.GetDS(q).Tables[0];

                try
                {
                    foreach (DataRow r in old_bodies.Rows)
                    {
                        body_ids.Add(r["body_id"].ToString());
                    }
                    foreach (string pn in body_names)
                    {
                        bool is_ok = false;
                        foreach (DataRow dr in old_bodies.Rows)
                        {
                            if (dr[1].ToString().ToLower() == pn.ToLower())
                            {
                                is_ok = true;
                                break;
                            }
                        }
                        if (!is_ok)
                        {
                            var id = __utills.Insert_tbl_bodies(pn, "");
                            body_ids.Add(id.ToString());
                        }
                    }
                }
                catch
                {
                }
            }
            return body_ids;
        }
        /// <summary>
        /// Set only after every insert has run, so Window_Closing skips the confirmation when the
        /// worker closes the window.
        /// </summary>
        bool done = false;
        System.Threading.Thread progressTH;
        /// <summary>
        /// The worker started by Apply. It counts PDF datasheets for the overall bar and downloads
        /// them, then inserts the bodies and the part on the UI thread, because those read
        /// controls. It then links the bodies, stores each downloaded file as type 0 with its file
        /// name as title, stores links and reference designs by URI and title, and closes the
        /// window.
        /// </summary>
        void ThreadProc()
        {
            int cnt = 0;
            foreach (DocRow x in selected_docs.Values)
            {
                if (x.TypeInt == 0) cnt++;
            }
            this.Dispatcher.Invoke(new Action(() =>
            {
                pb_total.Maximum = cnt;
                pb_total.Value = 0;
            }));

            // Downloads go to DocDir\datasheets\__auto\ plus the current date in yyyy-MM-dd form.
            var day_folder = "datasheets\\__auto\\" + DateTime.Now.ToString("yyyy-MM-dd");


            List<string> file_list = DownloadDocs(__utills.DocDir + "\\" + day_folder);
            //insert values from organized layout to database
            List<string> body_ids = null;
            long component_id = 0;
            this.Dispatcher.Invoke(new Action(() =>
            {
                body_ids = InsertBodies();
                // The selected node's Tag holds the category ID. Apply has already made sure that
                // a node is selected.
                component_id = __utills.Insert_tbl_parts(txt_name.Text, txt_description.Text, ((TreeViewItem)TreeView1.SelectedItem).Tag);
            }));
            // A part ID of 0 means the insert failed. The form comes back and nothing else is
            // written to the database.
            if (component_id == 0)
            {
                this.Dispatcher.Invoke(new Action(() =>
                {
                    MessageBox.Show("Component was not added!", "BOM Manager");
                    progress.Visibility = Visibility.Hidden;
                    main_frm.Visibility = Visibility.Visible;
                }));
                return;
            }

            foreach (string body_id in body_ids)
            {
                __utills.Insert_tbl_part_bodies(body_id, component_id);
            }

            foreach (string path in file_list)
            {
                __utills.Insert_tbl_docs(component_id, 0, path, Path.GetFileName(path));
            }
            foreach (DocRow x in selected_docs.Values)
            {
                if (x.TypeInt != 0)
                {
                    __utills.Insert_tbl_docs(component_id, x.TypeInt, x.uri, x.title);
                }
            }

            done = true;
            this.Dispatcher.Invoke(new Action(() =>
            {
                Close();
            }));
        }

        /// <summary>
        /// Checks that a category is selected, that body and name are not blank, and that no part
        /// already has the same trimmed, lower-cased name. It then swaps to the progress panel and
        /// starts the worker.
        /// </summary>
        private void btn_apply_Click(object sender, RoutedEventArgs e)
        {
            if (TreeView1.SelectedItem == null)
            {
                MessageBox.Show("Please select category first!", "BOM Manager");
                return;
            }
            if (txt_body.Text.Trim() == "")
            {
                MessageBox.Show("Component body is empty", "BOM Manager");
                return;
            }
            if (txt_name.Text.Trim() == "")
            {
                MessageBox.Show("Component name is empty", "BOM Manager");
                return;
            }

            string q = "select count(*) from tbl_parts where lower(part_name)='" + txt_name.Text.Trim().Replace("'", "''").ToLower() + "'";
            if (__utills.da.GetDS(q).Tables[0].Rows[0][0].ToString() != "0")
            {
                MessageBox.Show("Component already exists in database!", "BOM Manager");
                return;
            }

            main_frm.Visibility = Visibility.Hidden;
            progress.Visibility = Visibility.Visible;
            progressTH = new System.Threading.Thread(ThreadProc);
            progressTH.Start();
        }

        /// <summary>
        /// Any close before the worker sets done asks for confirmation. Yes aborts the worker and
        /// No keeps the window open. If Apply never ran, progressTH is null, the exception from
        /// Abort is swallowed and the window closes.
        /// </summary>
        private void Window_Closing(object sender, CancelEventArgs e)
        {
            if (done) return;
            if (MessageBox.Show("Are you sure to cancel current operation?", "BOM Manager", MessageBoxButton.YesNo) == MessageBoxResult.Yes)
            {
                try
                {
                    progressTH.Abort();
                }
                catch
                {
                }
            }
            else
            {
                e.Cancel = true;
            }
        }

        private void Button_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }



        private void btn_close_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }

        /// <summary>
        /// Alt+Enter toggles between maximized and normal. WPF reports Alt key combinations as
        /// Key.System, with the real key in SystemKey.
        /// </summary>
        private void Window_KeyUp(object sender, KeyEventArgs e)
        {
            if (e.KeyboardDevice.Modifiers == ModifierKeys.Alt &&
                           e.Key == Key.System && e.SystemKey == Key.Enter)
            {
                if (WindowState != WindowState.Maximized)
                {
                    WindowState = WindowState.Maximized;
                }
                else
                {
                    WindowState = WindowState.Normal;
                }
            }
        }

        private void dt_doc_grid_CellEditEnding(object sender, DataGridCellEditEndingEventArgs e)
        {
        }

        private void dt_doc_grid_AutoGeneratedColumns(object sender, EventArgs e)
        {

        }

        private void dt_doc_grid_AutoGeneratingColumn(object sender, DataGridAutoGeneratingColumnEventArgs e)
        {
        }

        /// <summary>
        /// Opens the category editor centred over this window, then reloads the tree and reselects
        /// the previous category, or -1 when none was selected. The Tag holds a boxed long, so it
        /// is unboxed as long before the cast to int.
        /// </summary>
        private void Label_MouseUp(object sender, MouseButtonEventArgs e)
        {
            int category_id = -1;
            if (TreeView1.SelectedItem != null)
            {
                category_id = (int)(long)((TreeViewItem)TreeView1.SelectedItem).Tag;
            }

            cat_editor win = new cat_editor(__utills);
            win.Top = this.Top + this.Height / 2 - win.Height / 2;
            win.Left = this.Left + this.Width / 2 - win.Width / 2;
            ShowInTaskbar = false;
            win.Owner = this;
            win.ShowDialog();
            ShowInTaskbar = true;
            __utills.FillCategories(TreeView1, null, 0, category_id, "", true);
        }

        /// <summary>
        /// Minimized is never stored, so the window does not reopen minimized.
        /// </summary>
        private void Window_StateChanged(object sender, EventArgs e)
        {
            if (WindowState != System.Windows.WindowState.Minimized)
            {
                int state = (int)WindowState;
                __utills.SaveSettings("w_state.parts.add", state);
            }
        }

        /// <summary>
        /// Puts the cursor in the search filter each time the window is activated.
        /// </summary>
        private void Window_Activated(object sender, EventArgs e)
        {
            txt_filter.Focus();
        }
    }

    /// <summary>
    /// A row in the document grid. chk has no backing field: the getter reports whether this row's
    /// URI is in the shared dictionary, and the setter adds or removes it there. Check state
    /// therefore survives a rebuilt grid. Rows with the same URI share one entry, and the row added
    /// first stays as its value.
    /// </summary>
    class DocRow
    {
        private SortedDictionary<string, DocRow> __dic;
        public bool chk
        {
            set
            {
                if (value)
                {
                    if (!__dic.ContainsKey(this.uri))
                    {
                        __dic.Add(this.uri, this);
                    }
                }
                else
                {
                    if (__dic.ContainsKey(this.uri))
                    {
                        __dic.Remove(this.uri);
                    }
                }
            }
            get { return __dic.ContainsKey(this.uri); }
        }
        public string uid { set; get; }
        public int TypeInt { set; get; }
        public string doc_type { set; get; }
        public string mime_type { set; get; }
        public string source { set; get; }
        public string size { set; get; }

        public string uri { set; get; }
        public string short_uri { get { return utills.short_url(this.uri); } }
        public string title { set; get; }

        public DocRow(SortedDictionary<string, DocRow> dic)
        {
            __dic = dic;
        }
    }

    /// <summary>
    /// A row in the download progress grid. val is a percentage from 0 to 100, set from the worker
    /// thread; the grid shows changes after Items.Refresh.
    /// </summary>
    public class ProgressItem
    {
        public string url { set; get; }
        public string size { set; get; }
        public int val { set; get; }
    }
}
