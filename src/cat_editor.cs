/*
 * Edits the category tree stored in tbl_categories. TreeView1 is built by __utills.FillCategories
 * under an added "[ root ]" node whose Tag is 0; every node's Tag holds its category id as long.
 * Selecting a category fills TreeView1_Copy through FillParentTree with the places it may move to,
 * leaving out the category and its subtree. Renaming, adding, deleting and moving by popup or by
 * drag and drop each call an __utills method, then rebuild TreeView1 and pass the affected id as
 * selected_id.
 */
using System;
using System.Data;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;


namespace bom_manager
{
    /// <summary>
    /// Interaction logic for cat_editor.xaml
    /// </summary>
    public partial class cat_editor : Window
    {

        public utills __utills { get; set; }


        /// <summary>
        /// Builds the tree of parent choices one level at a time with recursion. category_id is the
        /// node whose children are loaded, and the parent argument holds the id of the category
        /// being moved. When root is null it clears the tree, adds a node with Tag 0 and disables
        /// the apply button.
        /// </summary>
        private void FillParentTree(TreeView component, TreeViewItem root, int category_id, long parent)
            {
            if (root == null)
            {
                component.Items.Clear();
                root = new TreeViewItem();
                
                root.Header = "[ root ]";
                root.Tag = (long)0;
                component.Items.Add(root);

                btn_upd_cat_parent_upd.IsEnabled = false;
            }


            // Runs one query for each node visited, loading that node's children sorted by name.
            string query_sel = "SELECT category_id, category_name FROM tbl_categories where category_id<>\'0\' and " +
                "parent_category=\'" + category_id.ToString() + "\' order by category_name";

            DataSet inst_ds = __utills.da.GetDS(query_sel);
            for (int i = 0; i < inst_ds.Tables[0].Rows.Count; i++)
            {
                DataRow r = inst_ds.Tables[0].Rows[i];
                TreeViewItem item2 = new TreeViewItem();
                item2.Header = r["category_name"].ToString();
                item2.Tag = r["category_id"];

                if (r["category_id"].ToString() != "0")
                {
                    {

                        // The current node holds the moved category, so it is its present parent.
                        // That node is selected and all its ancestors expanded, and the moved
                        // category is not added, so neither it nor its children can be chosen. For
                        // root→5→9 while moving 9, node 5 ends up selected, and 5 and root are
                        // expanded.
                        if (parent == (long)r["category_id"])
                        {
                            root.IsSelected = true;
                            root.BringIntoView();
                            TreeViewItem p = root;
                            do
                            {
                                p.IsExpanded = true;
                                if (p.Parent is TreeViewItem)
                                {
                                    p = (TreeViewItem)p.Parent;
                                }
                                else
                                {
                                    p = null;
                                }
                            } while (p != null);

                        }
                        else
                        {
                            root.Items.Add(item2);
                            // The boxed long is unboxed first and then narrowed to int for the
                            // recursive call.
                            FillParentTree(component, item2, (int)(long)r["category_id"], parent);
                        }
                    }
                }
            }
            }




        /// <summary>
        /// Starting from null clears TreeView1_Copy too, because that tree belongs to the old
        /// selection. The new root node is expanded before the fill is handed to
        /// __utills.FillCategories.
        /// </summary>
        private void FillCategories(TreeView component, TreeViewItem root, int category_id,long selected_id=-1,string new_name="" )
        {
            if (root == null)
            {
                component.Items.Clear();
                TreeView1_Copy.Items.Clear();
                root = new TreeViewItem();
                root.Header = "[ root ]";
                root.IsExpanded = true;
                root.Tag = (long)0;
                component.Items.Add(root);
            }
                    __utills.FillCategories(component, root, category_id, selected_id, new_name, false);


        }


        public cat_editor( utills __u)
        {
            __utills = __u;
            InitializeComponent();

            FillCategories(TreeView1,null, 0);
        }
        /// <summary>
        /// Taken with GetPosition(null), so it is in window coordinates, like the positions
        /// compared against it in TreeView1_PreviewMouseMove.
        /// </summary>
        private Point _startPoint;
        /// <summary>
        /// True while DoDragDrop runs inside StartDrag.
        /// </summary>
        private bool _IsDragging;

        /// <summary>
        /// Any selection, even the root, enables the menu items here; TreeView1_ContextMenuOpening
        /// disables them again for the root.
        /// </summary>
        private void TreeView1_SelectedItemChanged(object sender, RoutedPropertyChangedEventArgs<object> e)
        {
            if (e.NewValue != null)
            {
                long id = (long)((TreeViewItem)e.NewValue).Tag;
                if (id != 0)
                {
                    FillParentTree(TreeView1_Copy, null, 0, id);
                }
                else
                {
                    TreeView1_Copy.Items.Clear();
                }
                mi_delete.IsEnabled = true;
                mi_parent.IsEnabled = true;
                mi_edit.IsEnabled = true;
            }
            else
            {
                mi_edit.IsEnabled = false;
                mi_parent.IsEnabled = false;
                mi_delete.IsEnabled = false;
            }
        }

        /// <summary>
        /// Only ids above 0 can be renamed. Only the name is passed, with null as the parent
        /// argument, and the tree is rebuilt with this id passed as selected_id.
        /// </summary>
        private void Button_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                if (TreeView1.SelectedItem != null)
                {
                    long id = (long)((TreeViewItem)TreeView1.SelectedItem).Tag;
                    if (id > 0)
                    {
                        string name = ((TreeViewItem)TreeView1.SelectedItem).Header.ToString();
                        if (frm_dialog.ShowInputTextDialog(ref name, this,"Category name:", "Category name","Edit category"))
                        {
                            __utills.Update_tbl_category(name, null, id);
                            FillCategories(TreeView1, null, 0,id);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message, utills.AppName);
            }
        }

        /// <summary>
        /// The apply button is enabled only when the chosen node differs from the current parent.
        /// When FillParentTree selects the current parent, this handler runs, finds them equal and
        /// keeps the button disabled. For a top-level category, Parent is the root node, so parent
        /// reads 0.
        /// </summary>
        private void TreeView1_Copy_SelectedItemChanged(object sender, RoutedPropertyChangedEventArgs<object> e)
        {
            try
            {
                if (e.NewValue != null)
                {
                    long sel = (long)((TreeViewItem)TreeView1.SelectedItem).Tag;
                    if (sel != 0)
                    {
                        TreeViewItem item = ((TreeViewItem)TreeView1.SelectedItem);
                        long parent = 0;
                        if (item.Parent is TreeViewItem)
                        {
                            parent = (long)((TreeViewItem)item.Parent).Tag;
                        }

                        if (parent != (long)((TreeViewItem)e.NewValue).Tag )
                        {
                            btn_upd_cat_parent_upd.IsEnabled = true;
                        }
                        else
                        {
                            btn_upd_cat_parent_upd.IsEnabled = false;
                        }
                    }
                }
            }
            catch
            {

            }
        }

        /// <summary>
        /// Moves the selected category under the node chosen in TreeView1_Copy. The popup closes
        /// even when the update throws.
        /// </summary>
        private void btn_upd_cat_parent_upd_Click(object sender, RoutedEventArgs e)
        {

            try
            {
                long id = (long)((TreeViewItem)TreeView1.SelectedItem).Tag;
                long parent = (long)((TreeViewItem)TreeView1_Copy.SelectedItem).Tag;
                __utills.Update_tbl_category(null, parent, id);
                FillCategories(TreeView1, null, 0, id);

            }
            catch
            {
            }
            p_edit_parent.IsOpen = false;
        }

        /// <summary>
        /// id starts at -1 so that a cancelled dialog or failed insert still rebuilds the tree,
        /// passing -1 as selected_id. With nothing selected, the cast throws and the inner catch
        /// leaves parent at 0, so the new category goes to the top level.
        /// </summary>
        private void btn_upd_cat_add_Click(object sender, RoutedEventArgs e)
        {
            long id = -1;
            try
                {

                    long parent = 0;
                    try
                    {
                        parent = (long)((TreeViewItem)TreeView1.SelectedItem).Tag;
                    }
                    catch
                    {
                        
                    }
                    string name = "New category";

                    if (frm_dialog.ShowInputTextDialog(ref name, this, "Category name:", "Enter new category", "New category"))
                    {
                        id = __utills.Insert_tbl_category(name, parent);
                    }
                }
                catch
                {
                }
            FillCategories(TreeView1, null, 0, id);
        }

        /// <summary>
        /// Returns 0 both when nothing is selected and when the root node is selected.
        /// </summary>
        private long SelectedId()
        {
            if (TreeView1.SelectedItem != null)
            {
                TreeViewItem item = ((TreeViewItem)TreeView1.SelectedItem);
                return (long)item.Tag;
            }
            else
            {
                return 0;
            }
        }

        /// <summary>
        /// id stays 0 when nothing is selected (the cast throws and is swallowed) or when the root
        /// is selected, and then nothing is deleted.
        /// </summary>
        private void btn_upd_cat_del_Click(object sender, RoutedEventArgs e)
        {
            long id = 0;
            try
            {
                id = (long)((TreeViewItem)TreeView1.SelectedItem).Tag;
            }
            catch
            {
            }
            if (id != 0)
            {
                if (MessageBox.Show("Are you sure to delete category?", "Category deletion approval", MessageBoxButton.YesNo) == MessageBoxResult.Yes)
                {
                    __utills.Delete_tbl_category(id);
                    FillCategories(TreeView1, null, 0);
                }

            }
        }

        private void Window_KeyUp(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Escape)
            {
                Close();
            }
        }

        private void mi_parent_Click(object sender, RoutedEventArgs e)
        {
            p_edit_parent.IsOpen = true;
        }

        /// <summary>
        /// Closes the popup without saving anything.
        /// </summary>
        private void btn_upd_cat_parent_upd_Click_1(object sender, RoutedEventArgs e)
        {
            p_edit_parent.IsOpen = false;
        }

        private void Button_Click_1(object sender, RoutedEventArgs e)
        {
            Close();
        }

        /// <summary>
        /// Returns false if dst is src or any node in src's subtree, searching down the tree with
        /// recursion. For src 5 with child 9 and grandchild 12 and dst 12, the call on 9 finds 12
        /// and false comes back up. Each child in Items is cast to TreeViewItem.
        /// </summary>
        private bool CheckMovement(TreeViewItem src, TreeViewItem dst)
        {
            if (src == dst) return false;
            for (int i = 0; i < src.Items.Count; i++)
            {
                if (src.Items[i] == dst) return false;
                if (!CheckMovement((TreeViewItem)src.Items[i], dst)) return false;
            }
            return true;
        }

        /// <summary>
        /// All three items are disabled first, so they stay disabled when there is no selection,
        /// when the root is selected or when the cast fails.
        /// </summary>
        private void TreeView1_ContextMenuOpening(object sender, ContextMenuEventArgs e)
        {
            mi_delete.IsEnabled = false;
            mi_parent.IsEnabled = false;
            mi_edit.IsEnabled = false;
            try
            {
                if(TreeView1.SelectedItem!=null)
                {
                    long id = (long)((TreeViewItem)TreeView1.SelectedItem).Tag;
                    if (id != 0)
                    {
                        mi_delete.IsEnabled = true;
                        mi_parent.IsEnabled = true;
                        mi_edit.IsEnabled = true;
                    }
                }
            }
            catch
            {
            }
        }


        /// <summary>
        /// Clears the colour set in TreeView1_DragEnter so the node returns to its normal
        /// foreground.
        /// </summary>
        private void TreeView1_DragLeave(object sender, DragEventArgs e)
        {
            TreeViewItem item_dest = e.Source as TreeViewItem;
            if (item_dest != null)
            {
                item_dest.ClearValue(TreeViewItem.ForegroundProperty);
            }
        }


        /// <summary>
        /// e.Source is the node under the pointer, and "inadt" is the format key used in StartDrag.
        /// Yellow marks an allowed move and red one that CheckMovement refuses.
        /// </summary>
        private void TreeView1_DragEnter(object sender, DragEventArgs e)
        {
            try
            {
                TreeViewItem item_dest = e.Source as TreeViewItem;
                TreeViewItem item_src = e.Data.GetData("inadt") as TreeViewItem;

                if (item_dest != null && item_src != null)
                {
                    if (CheckMovement(item_src, item_dest))
                    {
                        item_dest.Foreground = Brushes.Yellow;
                    }
                    else
                    {
                        item_dest.Foreground = Brushes.Red;
                    }

                }
            }
            catch
            {

            }
        }


        /// <summary>
        /// Dropping on the root node passes Tag 0 as the new parent. The tree is rebuilt with the
        /// moved category's id passed as selected_id.
        /// </summary>
        private void TreeView1_Drop(object sender, DragEventArgs e)
        {
            try
            {
            TreeViewItem item_dest = e.Source as TreeViewItem;
            TreeViewItem item_src = e.Data.GetData("inadt") as TreeViewItem;



            if (item_dest != null && item_src != null)
            {
                item_dest.ClearValue(TreeViewItem.ForegroundProperty);
                if (CheckMovement(item_src, item_dest))
                {
                    if (MessageBox.Show("Apply moving category?", "Category movement", MessageBoxButton.YesNo) == MessageBoxResult.Yes)
                    {
                        __utills.Update_tbl_category(null, (long)(item_dest.Tag), (long)item_src.Tag);
                        FillCategories(TreeView1, null, 0, (long)(item_src.Tag));
                    }
                }
                else
                {
                    MessageBox.Show("Sorry, but You cannot drag here!", utills.AppName, MessageBoxButton.OK);
                }
            }
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message, utills.AppName);
            }
        }

        /// <summary>
        /// A press whose X is beyond TreeView1.ActualWidth - 18 never starts a drag. &amp;&amp;
        /// binds tighter than ||, so a held left button always counts and a held right button
        /// counts only when no drag is running. The move must exceed the system minimum drag
        /// distance on either axis.
        /// </summary>
        private void TreeView1_PreviewMouseMove(object sender, MouseEventArgs e)
        {
            if (_startPoint.X > (TreeView1.ActualWidth - 18))
            {
                return;
            }
            if (e.LeftButton == MouseButtonState.Pressed || e.RightButton == MouseButtonState.Pressed && !_IsDragging)
            {
                Point position = e.GetPosition(null);
                if (Math.Abs(position.X - _startPoint.X) > SystemParameters.MinimumHorizontalDragDistance ||
                    Math.Abs(position.Y - _startPoint.Y) > SystemParameters.MinimumVerticalDragDistance)
                {
                    StartDrag(e);
                }
            }
        }

        /// <summary>
        /// Only a left-button press records the start point, so a right-button drag is measured
        /// from the last left press.
        /// </summary>
        private void TreeView1_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            Point position = e.GetPosition(null);
            _startPoint = position;
        }

        /// <summary>
        /// Drags TreeView1.SelectedItem, not the node under the pointer. DoDragDrop returns when
        /// the drag ends, so _IsDragging is true only during it and is reset even if it throws. A
        /// right button allows all effects; otherwise only Move is allowed.
        /// </summary>
        private void StartDrag(MouseEventArgs e)
        {
            try
            {
                _IsDragging = true;
                object item = TreeView1.SelectedItem;
                DataObject dataobject = new DataObject("inadt", item);
                if (dataobject != null)
                {
                    DragDropEffects dde = DragDropEffects.Move;
                    if (e.RightButton == MouseButtonState.Pressed)
                    {
                        dde = DragDropEffects.All;
                    }
                    DragDrop.DoDragDrop(TreeView1, dataobject, dde);
                }
                _IsDragging = false;
            }
            catch
            {
                _IsDragging = false;
            }
        }
    }
}
