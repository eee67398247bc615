using System;
using System.Drawing;
using AutoCorrect;

namespace AutoCorrect.Example
{
    /// <summary>
    /// Writes the G-code of a 3x3 grid of marks with its seed in the middle, then of two short
    /// cut paths.
    /// </summary>
    static class Program
    {
        static void Main()
        {
            var points = new PointF[3, 3];
            for (int i = 0; i < 3; i++)
                for (int j = 0; j < 3; j++)
                    points[i, j] = new PointF(100 + 10 * j, 50 + 10 * i);

            Console.Write(GenGcode.generate_map_gcode("20", "3000", "800", points, new Point(110, 60)));

            var paths = new[]
            {
                new[] { new PointF(10, 10), new PointF(40, 10), new PointF(40, 30) },
                new[] { new PointF(60, 10), new PointF(90, 40) },
            };
            Console.Write(GenGcode.generate_gcode(paths, "20", "3000", "800"));
        }
    }
}
