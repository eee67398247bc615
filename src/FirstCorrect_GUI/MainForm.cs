/*
 * Builds the main window for checking calibrations, keeping the checked ones in a DataManager
 * list, and saving, opening and exporting that list. The Check button stores the image and
 * calibration paths only after a check succeeds, and Add reads those stored paths. Every list edit
 * goes through the DataManager and then through refresh_list, which rebuilds the ListBox. Setting
 * the selection there raises SelectedIndexChanged, so list_changed loads that entry's source image
 * and preview. Each PictureBox disposes its old image when it gets a new one.
 */
using System;
using System.Drawing;
using System.IO;
using System.Windows.Forms;
using Newtonsoft.Json.Linq;

namespace FirstCorrect_GUI
{
    /// <summary>
    /// The main window: checks one calibration, keeps the list of calibrations in a DataManager,
    /// and saves, opens and exports it.
    /// </summary>
    class MainForm : Form
    {
        DataManager m_data = new DataManager();
        NumericUpDown m_thick = new NumericUpDown { DecimalPlaces = 1, Increment = 0.1m, Value = 3, Width = 60 };
        Label m_max_EP = new Label { AutoSize = true, Padding = new Padding(0, 6, 0, 0) };
        ListBox m_list = new ListBox { Dock = DockStyle.Left, Width = 120 };
        PictureBox m_src_box = new PictureBox { Dock = DockStyle.Fill, SizeMode = PictureBoxSizeMode.Zoom };
        PictureBox m_preview_box = new PictureBox { Dock = DockStyle.Fill, SizeMode = PictureBoxSizeMode.Zoom };
        FlowLayoutPanel m_bar = new FlowLayoutPanel { Dock = DockStyle.Top, AutoSize = true };
        /// <summary>
        /// The source image and calibration file of the last check that succeeded; Add uses them.
        /// </summary>
        string m_png, m_calib;

        public MainForm()
        {
            Text = "FirstCorrect";
            ClientSize = new Size(1100, 600);
            add_button("Check...", check_click);
            m_bar.Controls.Add(m_max_EP);
            m_bar.Controls.Add(m_thick);
            add_button("Add", add_click);
            // When nothing is selected, k is -1 and removal leaves the list unchanged. Reselecting
            // k keeps the selection at the same position, and refresh_list clamps it to the new
            // last entry, or to -1 once the list is empty.
            add_button("Remove", (s, e) => { int k = m_list.SelectedIndex; m_data.remove_data(k); refresh_list(k); });
            // The new index is read before refresh_list clears the items, so the selection follows
            // the moved entry. move_up returns false for the top entry or when nothing is
            // selected, and the list is then left alone.
            add_button("Up", (s, e) => { if (m_data.move_up(m_list.SelectedIndex)) refresh_list(m_list.SelectedIndex - 1); });
            add_button("Down", (s, e) => { if (m_data.move_down(m_list.SelectedIndex)) refresh_list(m_list.SelectedIndex + 1); });
            add_button("Save...", (s, e) => { string f = ask_file(new SaveFileDialog(), "Calibrations|*.*"); if (f != null) m_data.save_multi_calib(f); });
            add_button("Open...", (s, e) => { string f = ask_file(new OpenFileDialog(), "Calibrations|*.*"); if (f != null) { m_data.open_multi_calib(f); refresh_list(0); } });
            add_button("Global JSON...", (s, e) => save_json(true));
            add_button("Local JSON...", (s, e) => save_json(false));
            add_button("Points JSON...", points_click);

            // The splitter starts halfway across the 960-pixel width, so the source image and the
            // preview share the view.
            var split = new SplitContainer { Width = 960, SplitterDistance = 480, Dock = DockStyle.Fill };
            split.Panel1.Controls.Add(m_src_box);
            split.Panel2.Controls.Add(m_preview_box);
            m_list.SelectedIndexChanged += list_changed;
            // WinForms docks the last added control first. The bar therefore takes the full top
            // width, the list takes the left side below it, and the split fills what is left.
            Controls.Add(split);
            Controls.Add(m_list);
            Controls.Add(m_bar);
        }

        void add_button(string text, EventHandler click)
        {
            var button = new Button { Text = text, AutoSize = true };
            button.Click += click;
            m_bar.Controls.Add(button);
        }

        /// <summary>
        /// Returns the chosen file name, or null when the dialog is cancelled.
        /// </summary>
        string ask_file(FileDialog dialog, string filter)
        {
            // The using block disposes each dialog, which is created fresh for every call, once
            // the result has been read.
            using (dialog)
            {
                dialog.Filter = filter;
                return dialog.ShowDialog(this) == DialogResult.OK ? dialog.FileName : null;
            }
        }

        void show(PictureBox box, Image image)
        {
            // Each box owns its image, so the old image is disposed before it is replaced. Callers
            // must not dispose an image after passing it here.
            if (box.Image != null) box.Image.Dispose();
            box.Image = image;
        }

        /// <summary>
        /// Refills the list from the DataManager and selects the given entry, clamped to the list.
        /// </summary>
        void refresh_list(int select)
        {
            m_list.Items.Clear();
            m_list.Items.AddRange(m_data.get_items());
            // A large index picks the last entry, for example int.MaxValue selects the entry just
            // added. An empty list gives Math.Min(select, -1) = -1, which clears the selection.
            m_list.SelectedIndex = Math.Min(select, m_list.Items.Count - 1);
        }

        void check_click(object sender, EventArgs e)
        {
            string png = ask_file(new OpenFileDialog(), "PNG image|*.png");
            if (png == null) return;
            string calib = ask_file(new OpenFileDialog(), "Calibration|*.*");
            if (calib == null) return;

            // Clearing the paths here means a failed check disables Add. A cancelled dialog
            // returns earlier and keeps the last good check.
            m_png = m_calib = null;
            float max_EP = 0;
            var bk = new Bitmap(png);
            var preview = m_data.preview_one_calib(bk, calib, ref max_EP);
            // A null preview marks a failed check. The bitmap was never given to a box, so it is
            // disposed here.
            if (preview == null)
            {
                bk.Dispose();
                return;
            }
            show(m_src_box, bk);
            show(m_preview_box, preview);
            // The score is shown with two decimals, for example 0.5 becomes "max EP: 0.50".
            m_max_EP.Text = string.Format("max EP: {0:0.00}", max_EP);
            m_png = png;
            m_calib = calib;
        }

        void add_click(object sender, EventArgs e)
        {
            if (m_png == null) return;
            // The decimal thickness becomes a float, and the list shows it with one decimal, so 3
            // appears as "3.0mm".
            m_data.add_data((float)m_thick.Value, m_calib, m_png);
            refresh_list(int.MaxValue);
        }

        void list_changed(object sender, EventArgs e)
        {
            int k = m_list.SelectedIndex;
            // An index of -1 means no selection, and the boxes keep their last images.
            if (k < 0) return;
            show(m_src_box, m_data.get_src_image(k));
            show(m_preview_box, m_data.get_preview(k));
        }

        void save_json(bool global)
        {
            string f = ask_file(new SaveFileDialog(), "JSON|*.json");
            if (f == null) return;
            var json = new JObject();
            if (global) m_data.write_global_calib_json(ref json);
            else m_data.write_local_calib_json(ref json);
            // The bool returned by the write methods is not checked, so the file is always
            // written.
            File.WriteAllText(f, json.ToString());
        }

        void points_click(object sender, EventArgs e)
        {
            // Judging by the tests, has_3mm also accepts a thickness near 3 such as 2.95, but not
            // 3.2.
            if (!m_data.has_3mm())
            {
                MessageBox.Show("There is no 3mm entry.");
                return;
            }
            string f = ask_file(new SaveFileDialog(), "JSON|*.json");
            if (f != null) m_data.save_points_json(f);
        }
    }
}
