/*
 * Checks the G-code text from GenGcode against exact lines. Map output marks every grid point
 * except the seed with a short dash and draws a circle around the seed. Path output starts each
 * sub path with a rapid move, clamps points to the bed, and switches the laser off at the end.
 * Each test also reruns the generator under a comma culture and expects identical text.
 */
using System;
using System.Drawing;
using System.Globalization;
using System.Linq;
using AutoCorrect;
using Xunit;

namespace Tests
{
    public class GenGcodeTests
    {
        static string[] lines(string gcode)
        {
            // The output ends with a newline, so the last element is an empty string.
            return gcode.Split('\n');
        }

        /// <summary>
        /// Runs make under a culture that writes decimals with a comma.
        /// </summary>
        internal static T in_comma_culture<T>(Func<T> make)
        {
            var culture = CultureInfo.CurrentCulture;
            CultureInfo.CurrentCulture = new CultureInfo("de-DE");
            // The finally block restores the culture even if make throws. The method is internal
            // so DataManagerTests can reuse it.
            try { return make(); }
            finally { CultureInfo.CurrentCulture = culture; }
        }

        [Fact]
        public void map_gcode_marks_each_point_but_the_seed_and_circles_the_seed()
        {
            var pt = new PointF[2, 3];
            for (int i = 0; i < 2; i++)
                for (int j = 0; j < 3; j++)
                    pt[i, j] = new PointF(10 * j, 5 + 10 * i);

            var gcode = lines(GenGcode.generate_map_gcode("20", "3000", "800", pt, new Point(10, 5)));

            Assert.Equal(new[] { "G0 X50 Y0", "M31 Z75", "G0 Z20" }, gcode.Take(3));
            Assert.Equal(new[] { "G1 F3000", "M4 S800" }, gcode.Skip(18).Take(2));
            var dashes = gcode.Where(l => l.StartsWith("G1 X") && !l.Contains(" F")).ToArray();
            // Each dash runs from x - 0.5 with the laser off (S0) to x + 0.5 at S800, and only a
            // row's first dash carries Y. Row 0 skips the seed at x = 10, while row 1 marks 0, 10
            // and 20.
            Assert.Equal(new[]
            {
                "G1 X-0.5000 Y5.0000 S0", "G1 X0.5000 S800", "G1 X19.5000 S0", "G1 X20.5000 S800",
                "G1 X-0.5000 Y15.0000 S0", "G1 X0.5000 S800", "G1 X9.5000 S0", "G1 X10.5000 S800",
                "G1 X19.5000 S0", "G1 X20.5000 S800",
            }, dashes);
            Assert.Contains("G0 X10 Y5 F15000", gcode);
            var circle = gcode.Where(l => l.EndsWith(" F3000 S800")).ToArray();
            // The circle has 64 segments and starts at (10.5, 5), which is 0.5 to the right of the
            // seed.
            Assert.Equal(64, circle.Length);
            Assert.Equal("G1 X10.5000 Y5.0000 F3000 S800", circle[0]);
            Assert.Equal(new[] { "M6 P1", "M31 Z21", "" }, gcode.Skip(gcode.Length - 3));
            Assert.Equal(gcode, lines(in_comma_culture(() => GenGcode.generate_map_gcode("20", "3000", "800", pt, new Point(10, 5)))));
        }

        [Fact]
        public void map_gcode_sends_the_row_y_when_the_seed_is_the_first_point()
        {
            var pt = new PointF[2, 2] { { new PointF(0, 0), new PointF(10, 0) }, { new PointF(0, 10), new PointF(10, 10) } };

            var gcode = lines(GenGcode.generate_map_gcode("20", "3000", "800", pt, new Point(0, 10)));

            // The seed (0, 10) is the first point of row 1, so the next dash, at x = 10, has to
            // carry Y10.
            Assert.Contains("G1 X9.5000 Y10.0000 S0", gcode);
        }

        [Fact]
        public void path_gcode_rapids_to_each_sub_path_and_clamps_to_the_bed()
        {
            var path = new[]
            {
                new[] { new PointF(10, 20), new PointF(600, -5) },
                new[] { new PointF(30, 40), new PointF(0.5f, 350), new PointF(50, 60) },
            };

            var gcode = lines(GenGcode.generate_gcode(path, "20", "3000", "800"));

            int start = System.Array.IndexOf(gcode, "M4 S800") + 1;
            // Clamping pulls 600 to 499, -5 to 1, 0.5 to 1 and 350 to 299, so X stays within
            // 1..499 and Y within 1..299. Path coordinates use three decimals, while map
            // coordinates use four.
            Assert.Equal(new[]
            {
                "G0 X10.000 Y20.000", "G1 X499.000 Y1.000",
                "G0 X30.000 Y40.000", "G1 X1.000 Y299.000", "G1 X50.000 Y60.000", "M4 S0",
            }, gcode.Skip(start).Take(6));
            Assert.Equal(gcode, lines(in_comma_culture(() => GenGcode.generate_gcode(path, "20", "3000", "800"))));
        }
    }
}
