/*
 * Provides three Civil 3D commands that check survey points and write the results as CSV files on
 * the desktop. Each command prompts first, creates or overwrites its file, then reads the
 * drawing's points inside one transaction. One reports close point pairs, one reports each
 * filtered point's height against a TIN surface and adds a new point holding that difference, and
 * one reports distance along and distance from an alignment's base polyline.
 */
using System;
using System.IO;
using System.Linq;
using System.Collections.Generic;
using Autodesk.AutoCAD.Runtime;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using Autodesk.Civil.ApplicationServices;
using Autodesk.Civil.DatabaseServices;

namespace ComparePoints2024
{
    public class EntryPoint
    {
        /// <summary>
        /// Writes every unordered pair of points whose horizontal distance is within the tolerance;
        /// elevation does not affect the test.
        /// </summary>
        [CommandMethod("POINT2POINTCOMP")]
        public void ComparePointsToPoints()
        {
            Document doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
            Editor ed = doc.Editor;
            CivilDocument civilDoc = CivilApplication.ActiveDocument;
            Database db = doc.Database;

            PromptDoubleOptions pdo = new PromptDoubleOptions("\nEnter max XY tolerance (meters):")
            {
                DefaultValue = 0.01
            };
            // Cancelling the prompt ends the command before any file is written.
            PromptDoubleResult pdr = ed.GetDouble(pdo);
            if (pdr.Status != PromptStatus.OK) return;
            double tolerance = pdr.Value;

            string desktop = Environment.GetFolderPath(System.Environment.SpecialFolder.Desktop);
            string outputCsv = Path.Combine(desktop, "Point_Point_Diff.csv");

            // The false argument overwrites any earlier file. The writer encloses the transaction,
            // so the file is closed only after the transaction ends.
            using (StreamWriter writer = new StreamWriter(outputCsv, false))
            {
                writer.WriteLine("ID1,E1,N1,Z1,Desc1,ID2,E2,N2,Z2,Desc2,DE,DN,DZ");

                using (Transaction tr = db.TransactionManager.StartTransaction())
                {
                    // Loads every point once so that the nested loop can index them by position.
                    List<CogoPoint> points = civilDoc.CogoPoints
                        .Cast<ObjectId>()
                        .Select(id => tr.GetObject(id, OpenMode.ForRead) as CogoPoint)
                        .ToList();

                    for (int i = 0; i < points.Count; i++)
                    {
                        // Starting j at i + 1 compares each pair once and never compares a point
                        // with itself, so n points give n(n-1)/2 comparisons.
                        for (int j = i + 1; j < points.Count; j++)
                        {
                            CogoPoint a = points[i];
                            CogoPoint b = points[j];

                            // Differences are always second point minus first, so their signs
                            // follow the order of the point collection.
                            double dE = b.Easting - a.Easting;
                            double dN = b.Northing - a.Northing;
                            double dZ = b.Elevation - a.Elevation;
                            double dist = Math.Sqrt(dE * dE + dN * dN);

                            // The test includes the boundary: with tolerance 0.01, dE 0.006 and dN
                            // 0.008 give dist 0.010 and the pair is written.
                            if (dist <= tolerance)
                            {
                                writer.WriteLine(
                                    $"{a.PointNumber},{a.Easting:F3},{a.Northing:F3},{a.Elevation:F3},{CsvField(a.RawDescription)}," +
                                    $"{b.PointNumber},{b.Easting:F3},{b.Northing:F3},{b.Elevation:F3},{CsvField(b.RawDescription)}," +
                                    $"{dE:F3},{dN:F3},{dZ:F3}"
                                );
                            }
                        }
                    }
                    // Commits even though this command only reads points.
                    tr.Commit();
                }
            }

            ed.WriteMessage("Point-to-point comparison exported to: " + outputCsv);
        }

        /// <summary>
        /// Writes each filtered point's height above the selected TIN surface and adds a new point
        /// at the same easting and northing whose elevation is that difference.
        /// </summary>
        [CommandMethod("POINT2SURFACECOMP")]
        public void ComparePointsToSurface()
        {
            Document doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
            Editor ed = doc.Editor;
            CivilDocument civilDoc = CivilApplication.ActiveDocument;
            Database db = doc.Database;

            PromptEntityOptions peo = new PromptEntityOptions("\nSelect a TIN Surface:");
            peo.SetRejectMessage("\nOnly surfaces allowed.");
            // Passing true also accepts classes derived from TinSurface.
            peo.AddAllowedClass(typeof(TinSurface), true);
            PromptEntityResult per = ed.GetEntity(peo);
            if (per.Status != PromptStatus.OK) return;

            PromptResult rawDescFilterResult = ed.GetString("\nEnter Raw Description filter:");
            if (rawDescFilterResult.Status != PromptStatus.OK) return;
            // The filter and each description are both upper-cased, so the match ignores case and
            // finds the text anywhere in the description.
            string rawDescFilter = rawDescFilterResult.StringResult.ToUpper();

            string desktop = Environment.GetFolderPath(System.Environment.SpecialFolder.Desktop);
            string outputCsv = Path.Combine(desktop, "Point_Surface_Diff.csv");

            using (StreamWriter writer = new StreamWriter(outputCsv, false))
            {
                writer.WriteLine("PointID,Easting,Northing,PointZ,SurfaceZ,Difference");

                using (Transaction tr = db.TransactionManager.StartTransaction())
                {
                    TinSurface surface = tr.GetObject(per.ObjectId, OpenMode.ForRead) as TinSurface;
                    CogoPointCollection civilPoints = civilDoc.CogoPoints;
                    int count = 0;

                    foreach (ObjectId pid in civilPoints.Cast<ObjectId>().ToList())
                    {
                        CogoPoint cp = tr.GetObject(pid, OpenMode.ForRead) as CogoPoint;
                        // Points with a blank description never match and produce no row.
                        if (cp == null || string.IsNullOrWhiteSpace(cp.RawDescription)) continue;
                        if (!cp.RawDescription.ToUpper().Contains(rawDescFilter)) continue;

                        double surfaceZ;
                        // If the elevation lookup throws, the point is skipped and gets no CSV row
                        // and no new point.
                        try
                        {
                            surfaceZ = surface.FindElevationAtXY(cp.Easting, cp.Northing);
                        }
                        catch { continue; }

                        // A positive difference means the point is above the surface: point Z
                        // 101.250 with surface Z 101.200 gives 0.050.
                        double zDiff = cp.Elevation - surfaceZ;
                        writer.WriteLine($"{cp.PointNumber},{cp.Easting:F3},{cp.Northing:F3},{cp.Elevation:F3},{surfaceZ:F3},{zDiff:F3}");

                        // The new point's elevation holds the difference itself, not a real
                        // height.
                        Point3d newPt = new Point3d(cp.Easting, cp.Northing, zDiff);
                        Point3dCollection pts = new Point3dCollection();
                        pts.Add(newPt);

                        // The loop iterates a copy of the ids taken before it starts, so the new
                        // point is added to the collection but never visited by the loop.
                        ObjectIdCollection createdIds = civilPoints.Add(pts, true);
                        if (createdIds.Count > 0)
                        {
                            CogoPoint newCp = tr.GetObject(createdIds[0], OpenMode.ForWrite) as CogoPoint;
                            // The fixed description marks generated points; count includes only
                            // points that were actually created.
                            newCp.RawDescription = "Z DIFF";
                            count++;
                        }
                    }
                    tr.Commit();
                    ed.WriteMessage($"\nCreated {count} new points. CSV saved to: {outputCsv}");
                }
            }
        }

        /// <summary>
        /// Writes each filtered point's distance along the alignment's base polyline as an
        /// approximate station, together with its unsigned distance from that polyline.
        /// </summary>
        [CommandMethod("POINT2ALIGNMENTCOMP")]
        public void ComparePointsToAlignment()
        {
            Document doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
            Editor ed = doc.Editor;
            Database db = doc.Database;
            CivilDocument civilDoc = CivilApplication.ActiveDocument;

            PromptEntityOptions peo = new PromptEntityOptions("\nSelect an alignment:");
            peo.SetRejectMessage("\nOnly alignments are allowed.");
            peo.AddAllowedClass(typeof(Alignment), true);
            PromptEntityResult per = ed.GetEntity(peo);
            if (per.Status != PromptStatus.OK) return;

            PromptResult desc = ed.GetString("\nEnter Raw Description filter (e.g. CL):");
            if (desc.Status != PromptStatus.OK) return;
            string rawDescFilter = desc.StringResult.ToUpper();

            string desktop = Environment.GetFolderPath(System.Environment.SpecialFolder.Desktop);
            string outputCsv = Path.Combine(desktop, "Approx_Stations_From_BaseCurve.csv");

            using (StreamWriter writer = new StreamWriter(outputCsv, false))
            {
                writer.WriteLine("PointID,Easting,Northing,Elevation,Description,ApproxStation,ApproxOffset");

                using (Transaction tr = db.TransactionManager.StartTransaction())
                {
                    Alignment alignment = tr.GetObject(per.ObjectId, OpenMode.ForRead) as Alignment;
                    // Only a base curve that is a Polyline is handled; a missing alignment also
                    // gives null here.
                    var baseCurve = alignment?.BaseCurve as Polyline;
                    if (baseCurve == null)
                    {
                        ed.WriteMessage("\nBaseCurve is not a Polyline.");
                        // Returning here ends the transaction without a commit and leaves a CSV
                        // that holds only the header row.
                        return;
                    }

                    foreach (ObjectId id in civilDoc.CogoPoints)
                    {
                        CogoPoint cp = tr.GetObject(id, OpenMode.ForRead) as CogoPoint;
                        // Matching is case-insensitive, as in the surface command.
                        if (cp == null || !cp.RawDescription.ToUpper().Contains(rawDescFilter)) continue;

                        // Z is set to zero so that the lookup measures in plan.
                        Point3d pt = new Point3d(cp.Easting, cp.Northing, 0);
                        // With false, the closest point is kept on the polyline itself, so a point
                        // beyond an end is measured to that endpoint.
                        Point3d closest = baseCurve.GetClosestPointTo(pt, false);
                        // The offset has no sign, so points on the left and the right of the line
                        // look the same.
                        double offset = pt.DistanceTo(closest);
                        // Converts the closest point to a parameter and then to the length from
                        // the polyline's start, so the value starts at zero and ignores the
                        // alignment's starting station.
                        double distAlong = baseCurve.GetDistanceAtParameter(baseCurve.GetParameterAtPoint(closest));

                        writer.WriteLine($"{cp.PointNumber},{cp.Easting:F3},{cp.Northing:F3},{cp.Elevation:F3},{CsvField(cp.RawDescription)},{distAlong:F3},{offset:F3}");
                    }

                    tr.Commit();
                }
            }

            ed.WriteMessage("Station data exported to: " + outputCsv);
        }

        // Quotes a description that holds a comma, a quote or a line break, doubling its quotes,
        // so that it stays one CSV field.
        private static string CsvField(string text) =>
            text != null && text.IndexOfAny(new[] { ',', '"', '\r', '\n' }) >= 0 ? "\"" + text.Replace("\"", "\"\"") + "\"" : text;
    }
}
