using System;
using System.Collections.Generic;
using System.Data;
using System.Windows;
using System.Windows.Controls;

namespace bom_manager
{
    /// <summary>
    /// Interaction logic for frm_component_editor.xaml: the parts of a category with their bodies,
    /// and the way into adding parts, bodies, documents and stock.
    /// </summary>
    public partial class frm_component_editor : Window
    {
        utills __utills;
        /// <summary>
        /// pb_id to its body codes, as MainWindow keeps them.
        /// </summary>
        SortedDictionary<long, string> __pairs;

        public frm_component_editor(utills __u, ref SortedDictionary<long, string> pairs)
        {
            __utills = __u;
            __pairs = pairs;
            InitializeComponent();

            FillCategories(0);
        }

        /// <summary>
        /// Rebuilds the tree under a "[ root ]" node with Tag 0 and selects the category whose id
        /// is selected.
        /// </summary>
        void FillCategories(long selected)
        {
            TreeView1.Items.Clear();
            TreeViewItem root = new TreeViewItem();
            root.Header = "[ root ]";
            root.Tag = (long)0;
            root.IsExpanded = true;
            root.IsSelected = (selected == 0);
            TreeView1.Items.Add(root);
            __utills.FillCategories(TreeView1, root, 0, selected, "", false);
        }

        long SelectedCategory()
        {
            if (TreeView1.SelectedItem != null)
            {
                return (long)((TreeViewItem)TreeView1.SelectedItem).Tag;
            }
            return 0;
        }

        DataRow SelectedRow()
        {
            if (dt_grid1.SelectedCells != null && dt_grid1.SelectedCells.Count > 0)
            {
                return ((DataRowView)dt_grid1.SelectedCells[0].Item).Row;
            }
            return null;
        }

        /// <summary>
        /// A row per part body of the selected category (a part without bodies gets one row with no
        /// pb_id), with the body codes taken from pairs.
        /// </summary>
        void FillParts()
        {
            DataTable t = __utills.Table("select p.part_id, pb.pb_id, p.part_name, p.description, b.description as body, '' as body_code " +
                "from tbl_parts p left join tbl_part_bodies pb on pb.part_id=p.part_id left join tbl_bodies b on b.body_id=pb.body_id " +
                "where p.category_id=? order by p.part_name, b.description", SelectedCategory());
            foreach (DataRow r in t.Rows)
            {
                if (!(r["pb_id"] is DBNull) && __pairs.ContainsKey((long)r["pb_id"]))
                {
                    r["body_code"] = __pairs[(long)r["pb_id"]];
                }
            }
            dt_grid1.ItemsSource = t.DefaultView;
        }

        private void TreeView1_SelectedItemChanged(object sender, RoutedPropertyChangedEventArgs<object> e)
        {
            FillParts();
        }

        private void dt_grid1_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            DataRow r = SelectedRow();
            btn_doc_add.IsEnabled = (r != null);
            btn_stock.IsEnabled = (r != null && !(r["pb_id"] is DBNull));
        }

        private void btn_add_Click(object sender, RoutedEventArgs e)
        {
            long category_id = SelectedCategory();
            component_add_frm win = new component_add_frm(__utills, category_id);
            ShowInTaskbar = false;
            win.Owner = this;
            win.ShowDialog();
            ShowInTaskbar = true;
            // The add window can edit the categories too.
            FillCategories(category_id);
        }

        private void btn_bodies_Click(object sender, RoutedEventArgs e)
        {
            bodies_editor win = new bodies_editor(__utills);
            ShowInTaskbar = false;
            win.Owner = this;
            win.ShowDialog();
            ShowInTaskbar = true;
            FillParts();
        }

        private void btn_doc_add_Click(object sender, RoutedEventArgs e)
        {
            DataRow r = SelectedRow();
            if (r != null)
            {
                frm_dialog.AddDocumentDialog((long)r["part_id"], this, __utills);
            }
        }

        /// <summary>
        /// Asks the value, the count (income only) and the box, then adds the count to stock. A
        /// cancel at any step adds nothing.
        /// </summary>
        private void btn_stock_Click(object sender, RoutedEventArgs e)
        {
            DataRow r = SelectedRow();
            if (r == null || r["pb_id"] is DBNull)
            {
                return;
            }
            string value = "";
            if (!frm_dialog.ShowInputTextDialog(ref value, this, "Value:", "Enter component value", "Component value"))
            {
                return;
            }
            long value_id = 0;
            long count = frm_dialog.ShowStockDialog(true, this, __utills, value, 1, true, false, ref value_id);
            if (count == 0)
            {
                return;
            }
            long box_id = frm_dialog.ShowBoxSelectorDialog(0, this, __utills);
            if (box_id != -1)
            {
                __utills.ChangeStock(box_id, (long)r["pb_id"], count, value_id);
            }
        }

        private void btn_close_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }
    }
}
