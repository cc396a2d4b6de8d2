/*
 * The example host does the CAD host's part on the stand-in in stubs/: it opens a drawing file,
 * loads the plug-in's commands and runs each command typed on standard input, whose prompts read
 * their answers from the lines that follow.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;
using Autodesk.Civil.DatabaseServices;

namespace ComparePoints2024.Example
{
    public static class Host
    {
        // Each public method of the plug-in that carries [CommandMethod], by the attribute's name.
        private static readonly Dictionary<string, MethodInfo> Commands = Assembly.Load("ComparePoints2024").GetTypes()
            .SelectMany(t => t.GetMethods())
            .Where(m => m.GetCustomAttribute<CommandMethodAttribute>() != null)
            .ToDictionary(m => m.GetCustomAttribute<CommandMethodAttribute>().GlobalName, StringComparer.OrdinalIgnoreCase);

        public static void Main(string[] args)
        {
            Open(args[0]);
            Run();
        }

        /// <summary>
        /// Reads the drawing, one entity a line, into a new Database and makes it the active document:
        /// POINT number easting northing elevation description, TIN name x1 y1 z1 x2 y2 z2 x3 y3 z3
        /// (one triangle of that surface) or ALIGNMENT name x1 y1 x2 y2 ….
        /// </summary>
        public static void Open(string path)
        {
            Database db = new Database();
            Dictionary<string, TinSurface> surfaces = new Dictionary<string, TinSurface>();
            foreach (string line in File.ReadLines(path))
            {
                string[] f = line.Split(' ', 6, StringSplitOptions.RemoveEmptyEntries);
                switch (f.FirstOrDefault())
                {
                    case "POINT":
                        db.Add(new CogoPoint
                        {
                            PointNumber = uint.Parse(f[1]),
                            Easting = Number(f[2]),
                            Northing = Number(f[3]),
                            Elevation = Number(f[4]),
                            RawDescription = f.Length > 5 ? f[5] : ""
                        });
                        break;
                    case "TIN":
                        double[] v = Numbers(line);
                        if (!surfaces.TryGetValue(f[1], out TinSurface surface))
                            db.Add(surfaces[f[1]] = surface = new TinSurface { Name = f[1] });
                        surface.Triangles.Add(Enumerable.Range(0, 3).Select(i => new Point3d(v[3 * i], v[3 * i + 1], v[3 * i + 2])).ToArray());
                        break;
                    case "ALIGNMENT":
                        double[] xy = Numbers(line);
                        Polyline baseCurve = new Polyline(Enumerable.Range(0, xy.Length / 2).Select(i => new Point3d(xy[2 * i], xy[2 * i + 1], 0)));
                        db.Add(new Alignment { Name = f[1], BaseCurve = baseCurve });
                        break;
                }
            }
            Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument = new Document(db);
        }

        private static double Number(string text) => double.Parse(text, CultureInfo.InvariantCulture);

        // The numbers after a line's kind and name.
        private static double[] Numbers(string line) =>
            line.Split(' ', StringSplitOptions.RemoveEmptyEntries).Skip(2).Select(Number).ToArray();

        /// <summary>Runs each command named on standard input, on a new instance of its class, until the input ends.</summary>
        public static void Run()
        {
            string line;
            while ((line = Console.In.ReadLine()) != null)
            {
                if (Commands.TryGetValue(line.Trim(), out MethodInfo command))
                    command.Invoke(Activator.CreateInstance(command.DeclaringType), null);
                else
                    Console.Write("Unknown command: " + line);
                Console.WriteLine();
            }
        }
    }
}
