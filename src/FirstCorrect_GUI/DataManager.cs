/*
 * Keeps an ordered list of calibration entries, each holding a thickness, a measured point grid
 * (map), a fitted grid (fit) and a source image. It moves them between single-calibration files,
 * one combined binary file, preview images and JSON. Grid files set map_w and map_h, which
 * preview, error, save and points-JSON code then use for every entry, so all entries are expected
 * to share one grid size. UNIBitmap exposes a bitmap's pixels as a byte array while the bitmap is
 * locked and writes them back when disposed; the combined file uses it to save and restore images.
 * File errors are shown in a message box rather than thrown.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.Globalization;
using System.IO;
using System.Windows.Forms;
using Newtonsoft.Json.Linq;

namespace FirstCorrect_GUI
{
    /// <summary>
    /// Being a struct, copies of an entry share the same map, fit and bitmap objects, since those
    /// are reference types.
    /// </summary>
    struct OneCalib
    {
        public float thick;
        public PointF[,] map;
        public PointF[,] fit;
        public Bitmap bm;
        /// <summary>
        /// Concatenates every fit point as "[x,y]" with two decimals and no separator, with rows
        /// (j) outermost. A 2x1 grid holding (1.234, 5.6) and (7, 8) gives
        /// "[1.23,5.60][7.00,8.00]". The invariant culture keeps '.' as the decimal mark.
        /// </summary>
        public string get_fit_str()
        {
            string str = "";
            int w = fit.GetLength(0);
            int h = fit.GetLength(1);
            for (int j = 0; j < h; j++)
            {
                for (int i = 0; i < w; i++)
                {
                    str += string.Format(CultureInfo.InvariantCulture, "[{0:0.00},{1:0.00}]", fit[i, j].X, fit[i, j].Y);
                }
            }
            return str;
        }
    }
    /// <summary>
    /// Locks the whole bitmap as 32-bit ARGB in the constructor and keeps it locked until Dispose,
    /// so it must be disposed before the bitmap is drawn or saved elsewhere. data holds the pixels
    /// as rows of w*4 bytes, with each pixel stored as B, G, R, A.
    /// </summary>
    class UNIBitmap : IDisposable
    {
        Bitmap bm;
        BitmapData bd;
        IntPtr ptr;
        public Int32 w, h;
        public byte[] data;

        public UNIBitmap(Bitmap bitmap)
        {
            bm = bitmap;
            w = bm.Width;
            h = bm.Height;
            data = new byte[w * h * 4];
            bd = bm.LockBits(new Rectangle(0, 0, w, h),
                ImageLockMode.ReadWrite,
                PixelFormat.Format32bppArgb);
            ptr = bd.Scan0;

            System.Runtime.InteropServices.Marshal.Copy(ptr, data, 0, w * h * 4);
            System.Runtime.InteropServices.Marshal.Copy(data, 0, ptr, w * h * 4);
        }

        /// <summary>
        /// Copies the buffer back before unlocking, so changes made to data, whether by SetPixel or
        /// by a stream read, reach the bitmap.
        /// </summary>
        public void Dispose()
        {
            System.Runtime.InteropServices.Marshal.Copy(data, 0, ptr, w* h * 4);
            bm.UnlockBits(bd);
        }

        public void SetPixel(int x, int y, Color color)
        {
            // Offset of pixel (x, y) in the packed buffer; for w = 10, pixel (2, 1) starts at
            // (1*10+2)*4 = 48.
            int index = ((y * w + x) * 4);
            data[index +3] = color.A;
            data[index + 2] = color.R;
            data[index + 1] = color.G;
            data[index + 0] = color.B;
        }
        public IntPtr get_ptr()
        {
            return ptr;
        }
    }
    class DataManager
    {
        /// <summary>
        /// An entry whose grid file cannot be read is not added; read_one_calib has already shown
        /// the error. The image is copied into a new Bitmap and the file-backed one is disposed,
        /// which lets GDI+ release its hold on src_png.
        /// </summary>
        public void add_data(float thick, string one_calib_file, string src_png)
        {
            OneCalib data = new OneCalib();
            data.thick = thick;
            if (!read_one_calib(one_calib_file, ref data.map, ref data.fit)) return;

            Bitmap bm = new Bitmap(src_png);
            data.bm = new Bitmap(bm);
            bm.Dispose();

            m_data.Add(data);
        }

        public void remove_data(int index)
        {
            // A negative index is ignored.
            if (index < 0) return;
            
            m_data.RemoveAt(index);
        }
        /// <summary>
        /// Swaps the entry with the one before it; returns false when index is 0 or less.
        /// </summary>
        public bool move_up(int index)
        {
            if (index - 1 < 0) return false;

            var temp = m_data[index - 1];
            m_data[index - 1] = m_data[index];
            m_data[index] = temp;

            return true;
        }
        /// <summary>
        /// Swaps the entry with the next one; returns false for a negative index or the last entry.
        /// </summary>
        public bool move_down(int index)
        {
            if (index < 0 || index + 1 >= m_data.Count) return false;

            var temp = m_data[index + 1];
            m_data[index + 1] = m_data[index];
            m_data[index] = temp;

            return true;
        }

        public Bitmap get_src_image(int index)
        {
            // Returns a copy, so the caller can alter or dispose it without touching the stored
            // image.
            return new Bitmap(m_data[index].bm);
        }
        public Bitmap get_preview(int index)
        {
            // Drawn with the current map_w and map_h, which the last grid read set.
            return generate_preview(m_data[index].bm, m_data[index].map, m_data[index].fit);
        }

        /// <summary>
        /// Layout: int count, int map_w, int map_h, then for each entry a float thickness, the map
        /// grid and the fit grid, and finally int width, int height and width*height*4 pixel bytes.
        /// Each grid is stored as X,Y float pairs with i outer and j inner, so a 15x11 grid takes
        /// 15*11*8 = 1320 bytes. FileMode.Create replaces an existing file, and an exception is
        /// shown in a message box and not rethrown.
        /// </summary>
        public void save_multi_calib(string filename)
        {
            try
            {
                using (var fs = new FileStream(filename, FileMode.Create, FileAccess.Write))
                using (var bw = new BinaryWriter(fs))
                {
                    int data_num = m_data.Count;
                    bw.Write(data_num);
                    // The shared grid size is written once and used for every entry, so each
                    // entry's arrays must be at least map_w by map_h.
                    bw.Write(map_w);
                    bw.Write(map_h);

                    for (int k = 0; k < data_num; k++)
                    {
                        bw.Write(m_data[k].thick);
                        for (int i = 0; i < map_w; i++)
                        {
                            for (int j = 0; j < map_h; j++)
                            {
                                bw.Write(m_data[k].map[i, j].X);
                                bw.Write(m_data[k].map[i, j].Y);
                            }
                        }
                        for (int i = 0; i < map_w; i++)
                        {
                            for (int j = 0; j < map_h; j++)
                            {
                                bw.Write(m_data[k].fit[i, j].X);
                                bw.Write(m_data[k].fit[i, j].Y);
                            }
                        }
                        using (var unbm = new UNIBitmap(m_data[k].bm))
                        {
                            bw.Write(unbm.w);
                            bw.Write(unbm.h);
                            bw.Write(unbm.data, 0, unbm.data.Length);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message);
            }
        }

        public void open_multi_calib(string filename)
        {
            try
            {
                // The list is cleared first, so if reading fails partway it keeps only the entries
                // read before the error.
                m_data.Clear();

                using (var fs = new FileStream(filename, FileMode.Open, FileAccess.Read))
                using (var br = new BinaryReader(fs))
                {
                    int data_num = br.ReadInt32();
                    // Like read_one_calib, this sets map_w/map_h to the file's grid size.
                    int grid_w = map_w = br.ReadInt32();
                    int grid_h = map_h = br.ReadInt32();

                    for (int k = 0; k < data_num; ++k)
                    {
                        OneCalib data = new OneCalib();

                        data.thick = br.ReadSingle();
                        data.map = new PointF[grid_w, grid_h];
                        for (int i = 0; i < grid_w; i++)
                        {
                            for (int j = 0; j < grid_h; j++)
                            {
                                data.map[i, j].X = br.ReadSingle();
                                data.map[i, j].Y = br.ReadSingle();
                            }
                        }
                        data.fit = new PointF[grid_w, grid_h];
                        for (int i = 0; i < grid_w; i++)
                        {
                            for (int j = 0; j < grid_h; j++)
                            {
                                data.fit[i, j].X = br.ReadSingle();
                                data.fit[i, j].Y = br.ReadSingle();
                            }
                        }
                        int w = br.ReadInt32();
                        int h = br.ReadInt32();
                        // new Bitmap(w, h) is 32-bit ARGB, matching UNIBitmap's layout. The bytes
                        // read into the buffer reach the bitmap when the using block disposes it.
                        data.bm = new Bitmap(w, h);
                        using (var unbm = new UNIBitmap(data.bm))
                        {
                            br.Read(unbm.data, 0, unbm.data.Length);
                        }
                        m_data.Add(data);
                    }
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message);
            }
        }

        /// <summary>
        /// Labels follow list order, so label i matches index i in the other methods; a thickness
        /// of 3 gives "3.0mm". No culture is passed, so the decimal mark follows the current
        /// culture.
        /// </summary>
        public String[] get_items()
        {
            Queue<String> items = new Queue<string>();

            for (int i = 0; i < m_data.Count; ++i)
                items.Enqueue(string.Format("{0:0.0}mm", m_data[i].thick));

            return items.ToArray();
        }

        /// <summary>
        /// Reads a grid file for display only, without adding it to the list. On success it sets
        /// max_EP and returns a preview drawn on a copy of bk. On failure it returns null and
        /// leaves max_EP as it was. map_w and map_h change as soon as the file's header is read.
        /// </summary>
        public Bitmap preview_one_calib(Bitmap bk, string one_calib_file, ref float max_EP)
        {
            PointF[,] map = null;
            PointF[,] fit = null;

            if (read_one_calib(one_calib_file, ref map, ref fit))
            {
                max_EP = get_max_EP(map, fit);
                return generate_preview(bk, map, fit);
            }
            return null;
        }

        public bool has_3mm()
        {
            // A thickness counts as 3 mm when it is within 0.1 of 3, so 2.95 matches and 3.5 does
            // not.
            for (int i = 0; i < m_data.Count; ++i)
                if (Math.Abs(m_data[i].thick - 3) < 0.1) return true;
            return false;
        }
        /// <summary>
        /// Returns the first matching entry's own fit array, not a copy, or null when no entry
        /// matches.
        /// </summary>
        public PointF[,] get_3mm_fit()
        {
            for (int i = 0; i < m_data.Count; ++i)
                if (Math.Abs(m_data[i].thick - 3) < 0.1) return m_data[i].fit;
            return null;
        }
        /// <summary>
        /// Adds fixed image and grid sizes and thick_num, then thick0..thickN-1 and data0..dataN-1
        /// in list order, where each data value is get_fit_str's text. The grid size written is
        /// fixed at 51x31 rather than taken from the entries. JObject.Add throws if a key already
        /// exists, so json must not already hold these keys; otherwise the method always returns
        /// true.
        /// </summary>
        public bool write_global_calib_json(ref JObject json)
        {
            json.Add(new JProperty("image_src_w", 4656));
            json.Add(new JProperty("image_src_h", 3496));
            json.Add(new JProperty("image_dst_w", 2000));
            json.Add(new JProperty("image_dst_h", 1200));
            json.Add(new JProperty("grid_num_w", 51));
            json.Add(new JProperty("grid_num_h", 31));
            json.Add(new JProperty("thick_num", m_data.Count));

            for (int i = 0; i < m_data.Count; ++i)
            {
                string key = string.Format("thick{0}", i);
                float val = m_data[i].thick;
                json.Add(new JProperty(key, val));
            }

            for (int i = 0; i < m_data.Count; ++i)
            {
                string key = string.Format("data{0}", i);
                string val = m_data[i].get_fit_str();
                
                json.Add(new JProperty(key, val));
            }

            return true;
        }

        /// <summary>
        /// Same layout as write_global_calib_json with different fixed sizes; its 15x11 grid equals
        /// the default map_w and map_h.
        /// </summary>
        public bool write_local_calib_json(ref JObject json)
        {
            json.Add(new JProperty("image_src_w", 4656));
            json.Add(new JProperty("image_src_h", 3496));
            json.Add(new JProperty("image_dst_w", 2800));
            json.Add(new JProperty("image_dst_h", 2000));
            json.Add(new JProperty("grid_num_w", 15));
            json.Add(new JProperty("grid_num_h", 11));
            json.Add(new JProperty("thick_num", m_data.Count));

            for (int i = 0; i < m_data.Count; ++i)
            {
                string key = string.Format("thick{0}", i);
                float val = m_data[i].thick;
                json.Add(new JProperty(key, val));
            }

            for (int i = 0; i < m_data.Count; ++i)
            {
                string key = string.Format("data{0}", i);
                string val = m_data[i].get_fit_str();

                json.Add(new JProperty(key, val));
            }

            return true;
        }

        /// <summary>
        /// Requires a 3 mm entry, since get_3mm_fit returns null otherwise and indexing it throws.
        /// points is an array of map_h rows, each holding map_w {x, y} objects. pt is indexed
        /// [column, row], hence pt[j, i]. The file is overwritten, and true is returned whenever
        /// nothing throws.
        /// </summary>
        public bool save_points_json(String filename)
        {
            JObject json = new JObject();

            json.Add(new JProperty("type", "first"));
            json.Add(new JProperty("focus", 3));
            json.Add(new JProperty("focusOffset", 0));
            json.Add(new JProperty("offsetX", 0));
            json.Add(new JProperty("offsetY", 0));

            var pt = get_3mm_fit();
            var points = new JArray();
            for (int i = 0; i < map_h; i++)
            {
                var row = new JArray();
                for (int j = 0; j < map_w; j++)
                {
                    var p = new JObject();
                    p.Add(new JProperty("x", pt[j, i].X));
                    p.Add(new JProperty("y", pt[j, i].Y));
                    row.Add(p);
                }
                points.Add(row);
            }
            json.Add(new JProperty("points", points));

            File.WriteAllText(filename, json.ToString());
            return true;
        }

        /// <summary>
        /// Grid size shared by all entries; it defaults to 15x11 and is overwritten by
        /// read_one_calib and open_multi_calib.
        /// </summary>
        int map_w = 15;
        int map_h = 11;
        List<OneCalib> m_data = new List<OneCalib>();
        /// <summary>
        /// File layout: int width and int height, then width*height map points followed by the same
        /// number of fit points, each stored as X,Y floats with i outer and j inner. map_w and
        /// map_h are set from the header before the grids are read, so a file that fails later
        /// still changes them. Any exception is shown in a message box and gives false.
        /// </summary>
        private bool read_one_calib(string filename, ref PointF[,] map, ref PointF[,] fit)
        {
            try
            {
                using (var fs = new FileStream(filename, FileMode.Open, FileAccess.Read))
                using (var br = new BinaryReader(fs))
                {
                    map_w = br.ReadInt32();
                    map_h = br.ReadInt32();
                    map = new PointF[map_w, map_h];
                    for (int i = 0; i < map_w; i++)
                    {
                        for (int j = 0; j < map_h; j++)
                        {
                            map[i, j].X = br.ReadSingle();
                            map[i, j].Y = br.ReadSingle();
                        }
                    }
                    fit = new PointF[map_w, map_h];
                    for (int i = 0; i < map_w; i++)
                    {
                        for (int j = 0; j < map_h; j++)
                        {
                            fit[i, j].X = br.ReadSingle();
                            fit[i, j].Y = br.ReadSingle();
                        }
                    }
                    return true;
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message);
                return false;
            }
        }
        /// <summary>
        /// Euclidean distance; (0,0) to (3,4) gives 5.
        /// </summary>
        private float dist(ref PointF pt1, ref PointF pt2)
        {
            float dx = pt1.X - pt2.X;
            float dy = pt1.Y - pt2.Y;
            return (float)Math.Sqrt(dx * dx + dy * dy);
        }

        /// <summary>
        /// Draws on a copy of bk, leaving bk unchanged: the map grid in blue, then the fit grid in
        /// red. Each interior map point gets a 40-pixel-wide circle colored by EP: below 0.5 green,
        /// below 1 yellow, otherwise red, so 0.7 is yellow. Last comes a thick black 80x60
        /// rectangle centered on map[map_w/2, map_h/2], which is map[7,5] for a 15x11 grid.
        /// </summary>
        private Bitmap generate_preview(Bitmap bk, PointF[,] map, PointF[,] fit)
        {
            float[,] EP = generate_EP(map, fit);
            Bitmap img = new Bitmap(bk);
            Graphics g = Graphics.FromImage(img);
            g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
            Pen pen = new Pen(Color.Blue, 2);

            for (int i = 0; i < map_w - 1; ++i)
            {
                for (int j = 0; j < map_h - 1; j++)
                {
                    PointF pt1 = map[i, j];
                    PointF pt2 = map[i + 1, j];
                    PointF pt3 = map[i, j + 1];
                    PointF pt4 = map[i + 1, j + 1];
                    g.DrawLine(pen, pt1, pt2);
                    g.DrawLine(pen, pt1, pt3);
                    g.DrawLine(pen, pt2, pt4);
                    g.DrawLine(pen, pt3, pt4);
                }
            }

            pen.Color = Color.Red;
            for (int i = 0; i < map_w - 1; ++i)
            {
                for (int j = 0; j < map_h - 1; j++)
                {
                    PointF pt1 = fit[i, j];
                    PointF pt2 = fit[i + 1, j];
                    PointF pt3 = fit[i, j + 1];
                    PointF pt4 = fit[i + 1, j + 1];
                    g.DrawLine(pen, pt1, pt2);
                    g.DrawLine(pen, pt1, pt3);
                    g.DrawLine(pen, pt2, pt4);
                    g.DrawLine(pen, pt3, pt4);
                }
            }
            pen.Width = 4;
            // Border points get no circle because generate_EP leaves them at 0.
            for (int i = 1; i < map_w-1; ++i)
            {
                for (int j = 1; j < map_h-1; j++)
                {
                    pen.Color = Color.Black;
                    if (EP[i, j] < 0.5f) pen.Color = Color.Green;
                    else if (EP[i, j] < 1) pen.Color = Color.Yellow;
                    else pen.Color = Color.Red;
                    PointF pt = map[i, j];
                    g.DrawEllipse(pen, pt.X - 20, pt.Y - 20, 40, 40);
                }
            }

            PointF pt0 = map[map_w / 2, map_h / 2];
            pen.Color = Color.Black;
            pen.Width = 10;
            g.DrawRectangle(pen, pt0.X - 40, pt0.Y - 30, 80, 60);
            pen.Dispose();
            g.Dispose();

            return img;
        }

        /// <summary>
        /// For each interior point, divides the map-to-fit distance by the mean distance from the
        /// fit point to its four fit neighbours and scales the result by 10. A 2-pixel offset with
        /// 40-pixel neighbour spacing gives 10*2/40 = 0.5. Border cells stay 0, and a mean distance
        /// of 0 gives an infinite or NaN value.
        /// </summary>
        private float[,] generate_EP(PointF[,] map, PointF[,] fit)
        {
            float[,] EP = new float[map_w, map_h];

            for (int i = 1; i < map_w-1; i++)
            {
                for (int j = 1; j < map_h-1; j++)
                {
                    float d1 = dist(ref fit[i, j], ref fit[i - 1, j]);
                    float d2 = dist(ref fit[i, j], ref fit[i + 1, j]);
                    float d3 = dist(ref fit[i, j], ref fit[i, j + 1]);
                    float d4 = dist(ref fit[i, j], ref fit[i, j - 1]);
                    float d = (d1 + d2 + d3 + d4) / 4;
                    EP[i, j] = 10f * dist(ref map[i, j], ref fit[i, j]) / d;
                }
            }
            return EP;
        }
        /// <summary>
        /// Border zeros are included, so for any non-empty grid the result is never below 0;
        /// -999999 comes back only for an empty grid.
        /// </summary>
        private float get_max_EP(PointF[,] map, PointF[,] fit)
        {
            var EP = generate_EP(map, fit);
            float max = -999999;
            foreach (var e in EP)
                max = Math.Max(max, e);
            return max;
        }
    }
}
