/*
 * Builds G-code text for two jobs. The map job burns a short horizontal dash on every grid point
 * except the one within 1 unit of the seed, then moves to the seed and traces a small circle
 * around it. The path job traces clamped polylines. Both bodies sit between the same fixed header
 * and tail, in the order header, body, seed circle (map job only), tail. Z, F and S are strings
 * copied into the output unchanged.
 */
using System;
using System.Drawing;
using System.Globalization;
using System.Windows.Forms;

namespace AutoCorrect
{
    public static class GenGcode
    {
        /// <summary>
        /// pt is indexed [row, column], and each row's Y is taken from its column 0.
        /// </summary>
        public static string generate_map_gcode(string Z, string F, string S, PointF[,] pt, Point seed)
        {
            string gcode = gcode_head(Z, F, S);
            gcode += gcode_scan(F, S, pt, seed);
            gcode += gcode_seed(F, S, seed);
            gcode += gcode_tail();

            return gcode;
        }

        public static string generate_gcode(PointF[][] path,string Z, string F, string S)
        {
            string gcode = gcode_head(Z, F, S);
            gcode += gcode_scan(F, S, path);
            gcode += gcode_tail();

            return gcode;
        }

        /// <summary>
        /// Fixed preamble in which only the G0 Z line and the final G1 F and M4 S lines vary, so F
        /// and S are in effect for the body that follows.
        /// </summary>
        private static string gcode_head(string Z, string F, string S)
        {
            string gcode = "G0 X50 Y0\n";
            gcode += "M31 Z75\n";
            gcode += String.Format("G0 Z{0}\n",Z);
            gcode += "standard\n";
            gcode += "M34 S0\n";
            gcode += "M4 S0\n";
            gcode += "G1 F10000\n";
            gcode += "M19 S1\n";
            gcode += "M18 S0\n";
            gcode += "G0 F10000\n";
            gcode += "(engrave start) color=rgb(253,147,40)\n";
            gcode += "G4 P0.1\n";
            gcode += "M104 S0\n";
            gcode += "M4 S500\n";
            gcode += "M34 S0\n";
            gcode += "G0 F20000\n";
            gcode += "M32 P12.4\n";
            gcode += "M33 P12.4\n";
            gcode += String.Format("G1 F{0}\n",F);
            gcode += String.Format("M4 S{0}\n",S);

            return gcode;
        }

        private static string gcode_tail()
        {
            string gcode = "M4 S0\n";
            gcode += "(engrave end)\n";
            gcode += "M4 S0\n";
            gcode += "G4 P0.1\n";
            gcode += "M34 S0\n";
            gcode += "G0 F10000\n";
            gcode += "M6 P1\n";
            gcode += "M31 Z21\n";

            return gcode;
        }

        /// <summary>
        /// True when both axes differ by less than 1; for seed (10, 20), the point (10.4, 20.9)
        /// matches but (11.0, 20.0) does not.
        /// </summary>
        static bool equal(PointF pt, Point seed)
        {
            return Math.Abs(pt.X - seed.X) < 1 && Math.Abs(pt.Y - seed.Y) < 1;
        }


        /// <summary>
        /// Walks rows, then columns within a row. Each point becomes an unpowered G1 to x-0.5
        /// followed by a powered G1 to x+0.5, so a point at X 12.3 gives a dash from 11.8000 to
        /// 12.8000. Dashes in a row are emitted in column order.
        /// </summary>
        private static string gcode_scan(string F, string S, PointF[,] pt, Point seed)
        {
            string gcode = "\n";
            
            for (int i = 0; i < pt.GetLength(0); ++i)
            {
                float y = pt[i, 0].Y;
                bool first = true;
                for (int j = 0; j < pt.GetLength(1); ++j)
                {
                    float x = pt[i, j].X;

                    if (equal(pt[i, j], seed)) continue;

                    // Y is emitted only on the first dash written in a row, which may follow a
                    // skipped seed; later dashes rely on the modal Y.
                    if (first)
                        gcode += String.Format(CultureInfo.InvariantCulture, "G1 X{0:0.0000} Y{1:0.0000} S0\n", x - 0.5f, y);
                    else
                        gcode += String.Format(CultureInfo.InvariantCulture, "G1 X{0:0.0000} S0\n", x - 0.5f);

                    gcode += String.Format(CultureInfo.InvariantCulture, "G1 X{0:0.0000} S{1}\n", x + 0.5f, S);
                    first = false;
                }
            }

            return gcode;
        }

        /// <summary>
        /// Rapids to 0,0 and then to the seed at F15000. It then steps the angle t by 0.1 rad up to
        /// 6.3, about one full turn, emitting G1 moves on a circle of radius 0.5 at feed F and
        /// power S. F and S are strings, so the {2:0} and {3:0} formats leave them as given.
        /// </summary>
        static string gcode_seed(string F, string S, Point seed)
        {
            string gcode = String.Format("G0 X{0:0} Y{1:0} F15000\n", 0, 0);

            gcode += String.Format("G0 X{0:0} Y{1:0} F15000\n", seed.X, seed.Y);

            float r = 0.5f;
            for (float t = 0; t < 6.3f; t += 0.1f)
            {
                float x = seed.X + r * (float)Math.Cos(t);
                float y = seed.Y + r * (float)Math.Sin(t);

                gcode += String.Format(CultureInfo.InvariantCulture, "G1 X{0:0.0000} Y{1:0.0000} F{2:0} S{3:0}\n", x, y, F, S);
            }

            return gcode;
        }


        /// <summary>
        /// Each point is clamped to X 1..499 and Y 1..299, so (520, -3) becomes X499.000 Y1.000.
        /// The first point of every polyline is a G0 rapid and the rest are G1 moves. An empty
        /// polyline emits nothing.
        /// </summary>
        private static string gcode_scan(string F, string S, PointF[][] path)
        {
            string gcode = "";

            

            for (int i = 0; i < path.Length; ++i)
            {
                for (int j = 0; j < path[i].Length; ++j)
                {
                    float x = Math.Max(1, Math.Min(499, path[i][j].X));
                    float y = Math.Max(1, Math.Min(299, path[i][j].Y));

                    if (j == 0)
                        gcode += String.Format(CultureInfo.InvariantCulture, "G0 X{0:0.000} Y{1:0.000}\n", x, y);
                    else
                        gcode += String.Format(CultureInfo.InvariantCulture, "G1 X{0:0.000} Y{1:0.000}\n", x, y);
                }
            }

            return gcode;
        }
    }
}
