/*
 * Tests DataManager against real files in a fresh temporary folder. Helpers write a small binary
 * calibration and solid-colour PNGs, and make builds a manager with one entry per thickness, all
 * sharing one 5 x 4 calibration. The tests cover the check preview, the list operations, the save
 * and open round trip, overwriting a saved file, and the JSON exports, including that number text
 * is independent of the current culture.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using FirstCorrect_GUI;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Tests
{
    public class DataManagerTests : IDisposable
    {
        /// <summary>
        /// xUnit builds a new instance for each test, so every test gets its own folder, and
        /// Dispose deletes it with all its contents.
        /// </summary>
        string m_dir = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());

        public DataManagerTests()
        {
            Directory.CreateDirectory(m_dir);
        }

        public void Dispose()
        {
            Directory.Delete(m_dir, true);
        }

        string file(string name)
        {
            return Path.Combine(m_dir, name);
        }

        /// <summary>
        /// Writes a w x h calibration: a regular fit grid with spacing 20 from (30, 30), and the map
        /// moved by +1 in X, which gives an error score of 0.5 at every inner point.
        /// </summary>
        string write_calib(int w, int h)
        {
            string name = file(string.Format("calib{0}x{1}.bin", w, h));
            using (var bw = new BinaryWriter(File.Create(name)))
            {
                // The layout is two Int32 sizes followed by two blocks of w*h float pairs, the
                // first block shifted by 1 in X. Inside each block, i is the outer loop and j the
                // inner one.
                bw.Write(w);
                bw.Write(h);
                foreach (float shift in new[] { 1f, 0f })
                    for (int i = 0; i < w; i++)
                        for (int j = 0; j < h; j++)
                        {
                            bw.Write(30 + 20 * i + shift);
                            bw.Write(30f + 20 * j);
                        }
            }
            return name;
        }

        string write_png(Color color)
        {
            // The name comes from the colour, so repeated calls with the same colour overwrite one
            // file, for example White.png.
            string name = file(color.Name + ".png");
            using (var bm = new Bitmap(160, 120))
            {
                using (var g = Graphics.FromImage(bm)) g.Clear(color);
                bm.Save(name, ImageFormat.Png);
            }
            return name;
        }

        DataManager make(params float[] thicks)
        {
            var data = new DataManager();
            string calib = write_calib(5, 4);
            foreach (float t in thicks)
                data.add_data(t, calib, write_png(Color.White));
            return data;
        }

        [Fact]
        public void preview_one_calib_gives_the_max_EP_over_a_copy_of_the_image()
        {
            // Starting at -1 shows that the call writes max_EP.
            float max_EP = -1;
            using (var bk = new Bitmap(write_png(Color.White)))
            using (var preview = new DataManager().preview_one_calib(bk, write_calib(5, 4), ref max_EP))
            {
                Assert.Equal(0.5f, max_EP, 4);
                Assert.Equal(bk.Size, preview.Size);
                // The preview is red at (40, 30) while the source stays white there, which shows
                // the marks are drawn on a copy.
                Assert.Equal(Color.Red.ToArgb(), preview.GetPixel(40, 30).ToArgb());
                Assert.Equal(Color.White.ToArgb(), bk.GetPixel(40, 30).ToArgb());
            }
        }

        [Fact]
        public void added_entries_are_listed_and_viewed()
        {
            var data = make(3, 2.5f);

            // Each item is the thickness with one decimal plus "mm", kept in the order it was
            // added.
            Assert.Equal(new[] { "3.0mm", "2.5mm" }, data.get_items());
            using (var src = data.get_src_image(1))
            using (var preview = data.get_preview(1))
            {
                Assert.Equal(Color.White.ToArgb(), src.GetPixel(40, 30).ToArgb());
                Assert.Equal(Color.Red.ToArgb(), preview.GetPixel(40, 30).ToArgb());
            }
        }

        [Fact]
        public void move_and_remove_act_on_the_selected_entry()
        {
            var data = make(1, 2, 3);

            // Moves past either end, or from index -1, return false and change nothing.
            Assert.False(data.move_up(0));
            Assert.False(data.move_down(2));
            Assert.False(data.move_down(-1));
            // Trace: [1,2,3], then move_up(2) gives [1,3,2], then move_down(0) gives [3,1,2], and
            // remove_data(1) gives [3,2].
            Assert.True(data.move_up(2));
            Assert.Equal(new[] { "1.0mm", "3.0mm", "2.0mm" }, data.get_items());
            Assert.True(data.move_down(0));
            Assert.Equal(new[] { "3.0mm", "1.0mm", "2.0mm" }, data.get_items());
            // Removing at -1 is a no-op.
            data.remove_data(-1);
            data.remove_data(1);
            Assert.Equal(new[] { "3.0mm", "2.0mm" }, data.get_items());
        }

        [Fact]
        public void save_then_open_gives_the_same_list_in_a_fresh_manager()
        {
            var data = make(3, 2);
            data.add_data(1, write_calib(5, 4), write_png(Color.Red));
            string saved = file("multi.bin");
            data.save_multi_calib(saved);

            var opened = new DataManager();
            opened.open_multi_calib(saved);

            Assert.Equal(new[] { "3.0mm", "2.0mm", "1.0mm" }, opened.get_items());
            using (var src = opened.get_src_image(2))
                Assert.Equal(Color.Red.ToArgb(), src.GetPixel(0, 0).ToArgb());
            using (var preview = opened.get_preview(2))
                Assert.Equal(Color.Red.ToArgb(), preview.GetPixel(40, 30).ToArgb());
            string again = file("again.bin");
            opened.save_multi_calib(again);
            // Saving the reopened list again produces identical bytes, so the file format keeps
            // everything the manager holds, and writing it gives the same bytes each time.
            Assert.Equal(File.ReadAllBytes(saved), File.ReadAllBytes(again));
        }

        [Fact]
        public void saving_over_a_longer_file_leaves_only_the_new_list()
        {
            string saved = file("multi.bin");
            make(3, 2, 1).save_multi_calib(saved);
            var data = make(3);

            // Overwriting a three-entry file with a one-entry list must leave no trailing bytes,
            // so the result is compared with a file written fresh.
            data.save_multi_calib(saved);

            string fresh = file("fresh.bin");
            data.save_multi_calib(fresh);
            Assert.Equal(File.ReadAllBytes(fresh), File.ReadAllBytes(saved));
        }

        [Fact]
        public void calib_json_lists_each_thickness_and_its_fit_rows()
        {
            var data = make(3, 2);
            var global = new JObject();
            var local = new JObject();

            Assert.True(data.write_global_calib_json(ref global));
            Assert.True(data.write_local_calib_json(ref local));

            Assert.Equal(51, (int)global["grid_num_w"]);
            Assert.Equal(15, (int)local["grid_num_w"]);
            Assert.Equal(2, (int)global["thick_num"]);
            Assert.Equal(2, (int)local["thick_num"]);
            Assert.Equal(2.0f, (float)local["thick1"]);
            string fit = (string)global["data0"];
            // The fit rows run X first: (30,30) through (110,30), then (30,50). They come from the
            // unshifted block, and there are 5 x 4 = 20 points.
            Assert.StartsWith("[30.00,30.00][50.00,30.00][70.00,30.00][90.00,30.00][110.00,30.00][30.00,50.00]", fit);
            Assert.Equal(20, fit.Count(c => c == '['));
            Assert.Equal(fit, (string)local["data1"]);
            // There are only two entries, so data0 and data1 exist and data2 does not.
            Assert.Null(global["data2"]);
            // Under a comma culture the fit text must still use dots.
            var comma = GenGcodeTests.in_comma_culture(() => { var json = new JObject(); data.write_global_calib_json(ref json); return json; });
            Assert.Equal(fit, (string)comma["data0"]);
        }

        [Fact]
        public void points_json_writes_the_3mm_fit_as_rows_of_columns()
        {
            Assert.False(make(2, 3.2f).has_3mm());
            var data = make(2, 2.95f);
            Assert.True(data.has_3mm());
            string name = file("points.json");

            Assert.True(data.save_points_json(name));

            var json = JObject.Parse(File.ReadAllText(name));
            var points = (JArray)json["points"];
            Assert.Equal(4, points.Count);
            Assert.Equal(5, ((JArray)points[0]).Count);
            // The fit is written as h = 4 rows of w = 5 columns. points[2][1] is column i = 1 and
            // row j = 2, giving x = 30 + 20 = 50 and y = 30 + 40 = 70.
            Assert.Equal(50f, (float)points[2][1]["x"]);
            Assert.Equal(70f, (float)points[2][1]["y"]);
            Assert.Equal("first", (string)json["type"]);
        }
    }
}
