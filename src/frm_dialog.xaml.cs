/*
 * Hosts one page at a time in a fixed-size, owned window. Each static helper creates the window,
 * sets Owner and Title, places a page in frame, blocks in ShowDialog, then reads the result back
 * from the page. While Window_SizeChanged is attached, it recentres the window on the owner's
 * screen working area after each size change and restarts resize_timer. Once the timer ticks 500
 * ms after the last change, the handler is detached and the timer stopped, so later size changes
 * no longer move the window.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;
using System.Windows.Threading;

namespace bom_manager {
  /// <summary>
  /// Interaction logic for frm_dialog.xaml
  /// </summary>
  public partial class frm_dialog : Window {
    DispatcherTimer resize_timer;
    public frm_dialog() {
      InitializeComponent();
	  WindowStyle = WindowStyle.SingleBorderWindow;
	  WindowState = WindowState.Normal;
      ResizeMode = ResizeMode.NoResize;
	  resize_timer = new DispatcherTimer();
	  resize_timer.Tick += resize_timer_Tick;
	  resize_timer.Interval = new TimeSpan(0,0,0, 0, 500);
    }

	void resize_timer_Tick(object sender, EventArgs e) {
		this.SizeChanged -= Window_SizeChanged;
		resize_timer.IsEnabled = false;
	}

    public static void ShowLocationEditor(Window owner, utills utills) {
      frm_dialog wnd = new frm_dialog();
      wnd.Owner = owner;
      pg_location_editor pg = new pg_location_editor(utills, wnd);
      wnd.Title = "Location editor";
      wnd.frame.Content = pg;
      wnd.ShowDialog();
    }

    public static long ShowBoxSelectorDialog(long box_id, Window owner, utills utills) {
      frm_dialog wnd = new frm_dialog();
      wnd.Owner = owner;
      pg_box_selector pg = new pg_box_selector(utills, wnd, box_id);
      wnd.Title = "Location selector";
      wnd.frame.Content = pg;
      wnd.ShowDialog();
      // Returns the page's Value however the window was closed; this helper does not check the
      // dialog result.
      return pg.Value;
    }

    public static void AddDocumentDialog(long part_id, Window owner, utills utills) {
		frm_dialog wnd = new frm_dialog();
		wnd.Owner = owner;
		pg_doc_add pg = new pg_doc_add(wnd, utills, part_id);
		wnd.Title = "Add document";
		wnd.frame.Content = pg;
		wnd.ShowDialog();
    }

    /// <summary>
    /// text_src is overwritten only when the dialog ends with DialogResult true; on cancel it keeps
    /// the caller's text and false is returned.
    /// </summary>
    public static bool ShowInputTextDialog(ref string text_src, Window owner, string label_txt, string watermark, string caption) {
      frm_dialog wnd = new frm_dialog();
      wnd.Owner = owner;
      pg_text_editor pg = new pg_text_editor(wnd, text_src);
      pg.txt_value.Watermark = watermark;
      pg.lbl_text.Content = label_txt;
      wnd.Title = caption;
      wnd.frame.Content = pg;
      pg.txt_value.Focus();
      pg.txt_value.SelectAll();
      if (wnd.ShowDialog() == true) {
        text_src = pg.txt_value.Text;
        return true;
      }
      return false;
    }

    public static long ShowStockDialog(bool isIncomeOnly, Window owner, utills __utills, string value_text, long default_value = 0, bool income = false) {
		long value_id = 0;
		return ShowStockDialog(isIncomeOnly, owner, __utills, value_text, default_value, income, true, ref value_id);
    }

	/// <summary>
	/// Returns pg.Value when accepted and 0 otherwise. value_id changes only on acceptance with
	/// non-blank text, taking the id GetValueId gives for the trimmed text. The short overload
	/// passes lock_value true, which disables the text box, and discards value_id.
	/// </summary>
	public static long ShowStockDialog(bool isIncomeOnly, Window owner, utills __utills, string value_text, long default_value, bool income, bool lock_value, ref long value_id) {
		frm_dialog wnd = new frm_dialog();
		wnd.Owner = owner;
		pg_stock pg = new pg_stock(wnd, default_value);
		if(lock_value) {
			pg.txt_value.IsEnabled = false;
		}
		pg.txt_value.Text = value_text;
		pg.chk.IsEnabled = !isIncomeOnly;
		if(!isIncomeOnly) {
			pg.chk.IsChecked = income;
		}
		wnd.frame.Content = pg;
		if(wnd.ShowDialog() == true) {
			if(pg.txt_value.Text.Trim() != "") {
				value_id = __utills.GetValueId(pg.txt_value.Text.Trim(), true);
			}
			return pg.Value;
		}
		return 0;
	}

	private void Window_SizeChanged(object sender, SizeChangedEventArgs e) {
		// Any exception in the positioning leaves the window where it is and the timer untouched.
		try {
			var screen = System.Windows.Forms.Screen.FromHandle(new System.Windows.Interop.WindowInteropHelper(Owner).Handle);
			var source = PresentationSource.FromVisual(Owner);
			// M11 of TransformFromDevice converts device pixels to device-independent units, and
			// 1.0 is used when there is no presentation source. Example: at 150% scaling M11 is
			// about 0.667, so a 1920-pixel working area becomes 1280 units, and a 400-wide window
			// starting at 0 gets Left = (1280 - 400) / 2 = 440.
			var fromDevice = (source != null && source.CompositionTarget != null) ? source.CompositionTarget.TransformFromDevice.M11 : 1.0;
			System.Drawing.Rectangle bounds = screen.WorkingArea;
			int width = (int)Math.Floor(bounds.Width * fromDevice);
			int height = (int)Math.Floor(bounds.Height * fromDevice);
			this.Left = ((width - e.NewSize.Width) / 2) + (bounds.Left*fromDevice);
			this.Top = ((height - e.NewSize.Height) / 2) + (bounds.Top * fromDevice);
			// Stopping and then starting restarts the 500 ms countdown from this change.
			resize_timer.IsEnabled = false;
			resize_timer.IsEnabled = true;
		}
		catch (Exception) { }
	}
  }
}
