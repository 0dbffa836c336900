/*
 * Attaches a document to a part from inside a dialog, either as a local file or as a link. The Tag
 * of the selected doc_type item chooses the mode: 0 is a file, 1 and 2 are links. Browsing records
 * the chosen file's full path. On confirm, the file is hashed with MD5; if any tbl_docs row has
 * the same hash, its stored path is reused, and otherwise the file is copied under DocDir into a
 * folder named for the day, unless it already lies inside DocDir. Each path that succeeds ends in
 * Insert_tbl_docs and a true dialog result.
 */
using System;
using System.IO;
using System.Windows.Controls;
using System.Windows.Forms;

namespace bom_manager
{
    public partial class pg_doc_add : Page
    {
        System.Windows.Window wnd;
        utills __utills;
        /// <summary>
        /// The part that every inserted document row is attached to.
        /// </summary>
        long __part_id;
        public pg_doc_add(System.Windows.Window parent, utills utills, long part_id)
        {
            InitializeComponent();
            wnd = parent;
            __utills = utills;
            __part_id = part_id;
        }

        /// <summary>
        /// Full path of the browsed file; it stays empty until a file is chosen.
        /// </summary>
        string path = "";
        private void doc_type_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
        {
            ComboBoxItem item = (ComboBoxItem)doc_type.SelectedItem;
            // Tag 0 shows the file picker, and 1 or 2 show the link box; any other value leaves
            // both panels as they are.
            int i=int.Parse(item.Tag.ToString());
            
            switch (i)
            {
                case 0:
                    g_type_file.Visibility=System.Windows.Visibility.Visible;
                    g_type_url.Visibility=System.Windows.Visibility.Collapsed;
                    break;
                case 1:
                case 2:
                    g_type_url.Visibility=System.Windows.Visibility.Visible;
                    g_type_file.Visibility = System.Windows.Visibility.Collapsed;
                    break;
            }
        }

        private void Button_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            ComboBoxItem item = (ComboBoxItem)doc_type.SelectedItem;
            int type = int.Parse(item.Tag.ToString());
            string link = txt_link.Text;
            string sql = "";
            if (type == 0)
            {
                if (path == "") { System.Windows.MessageBox.Show("Select file first!", utills.AppName); return; }
                FileInfo f = new FileInfo(path);
                if (!f.Exists)
                {
                    System.Windows.MessageBox.Show("File not found!", utills.AppName); return;
                }

                bool _copy = true;

                //start checking for duplicates
                FileStream fs = new System.IO.FileStream(path, FileMode.Open, FileAccess.Read);
                // Rewinds to the start so the MD5 covers the whole file.
                fs.Seek(0, SeekOrigin.Begin);
                string _md5 = __utills.MakeMD5(fs);
                fs.Close();

                sql = "SELECT path FROM tbl_docs where md5='" + _md5 + "'";
                var ds = __utills.da.GetDS(sql);
                // The same content is already stored, so a new row for this part reuses the first
                // matching row's path and nothing is copied.
                if (ds.Tables[0].Rows.Count > 0)
                {
                    var _path = ds.Tables[0].Rows[0][0].ToString();
                    
                    __utills.Insert_tbl_docs(__part_id, type, _path, txt_description.Text);
                    wnd.DialogResult = true;
                    wnd.Close();
                    return;
                }
                //end checking for duplicates

                link = "datasheets\\" + DateTime.Now.ToString("yyyy-MM-dd") + "\\" + f.Name;
                if (path.ToLower().IndexOf(__utills.DocDir.ToLower()) == 0)
                {
                    _copy = false;
                    link = path.Substring(__utills.DocDir.Length + 1);
                }

                if (_copy)
                {
                    try
                    {
                        FileInfo ff = new FileInfo(__utills.DocDir + @"\" + link);
                        // Avoids overwriting a same-named file from the same day by prefixing the
                        // time, so a.pdf becomes something like 143005123-a.pdf.
                        if (ff.Exists)
                        {
                            link = "datasheets\\" + DateTime.Now.ToString("yyyy-MM-dd") + "\\" + DateTime.Now.ToString("HHmmssfff-") + f.Name;
                            ff = new FileInfo(__utills.DocDir + @"\" + link);
                        }
                        // Creates the dated folder if needed; the copy itself would overwrite an
                        // existing file.
                        ff.Directory.Create();
                        System.IO.File.Copy(path, __utills.DocDir + @"\" + link, true);
                    }
                    catch
                    {
                        // Any failure to create the folder or copy the file stops here without
                        // inserting a row.
                        System.Windows.MessageBox.Show("Couldn't copy file to " + link, utills.AppName);
                        return;
                    }
                }
            }
            else if(txt_link.Text == "")
            {
                // In link mode the only check here is that the text is not empty.
                System.Windows.MessageBox.Show("Link is empty or Url HOST is invalid!", utills.AppName);
                return;
            } 

            // File mode stores the path relative to DocDir, while link mode stores the typed text
            // as it is.
            __utills.Insert_tbl_docs(__part_id, type, link, txt_description.Text);
            wnd.DialogResult = true;
            wnd.Close();
        }

        private void Button_Close(object sender, System.Windows.RoutedEventArgs e)
        {
            wnd.DialogResult = false;
            wnd.Close();
        }

        private void Grid_KeyUp(object sender, System.Windows.Input.KeyEventArgs e)
        {
            if (e.Key == System.Windows.Input.Key.Escape)
            {
                Button_Close(null, null);
            }
        }

        private void btn_browse_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            OpenFileDialog ofd = new OpenFileDialog();
            ofd.Filter = "PDF files (*.pdf)|*.pdf|DJVU files (*.djvu)|*.djvu|Image files (*.jpg, *.png, *.bmp, *.gif)|*.jpg;*.jpeg;*.png;*.gif;*.bmp|All files|*.*";
            ofd.FilterIndex = 0;
            DialogResult dr = ofd.ShowDialog();
            if (dr == System.Windows.Forms.DialogResult.OK)
            {
                // A description that still equals the previous file name is replaced with the new
                // name, while a description the user typed is kept.
                if (txt_description.Text == txt_file.Text) { txt_description.Text = ""; }
                
                path=ofd.FileName;

                FileInfo f = new FileInfo(path);
                txt_file.Text = f.Name;
                if (txt_description.Text == "") { txt_description.Text = txt_file.Text; }                
            }
        }
    }
}
