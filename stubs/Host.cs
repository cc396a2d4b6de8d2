/*
 * A stand-in for the CAD host's .NET API, not the host itself: only the members that src/ and the
 * example host call, in the host's namespaces. It computes everything from the drawing that its
 * Database holds; objects are edited in place, so a transaction has nothing to write back.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;

namespace Autodesk.AutoCAD.Runtime
{
    [AttributeUsage(AttributeTargets.Method)]
    public class CommandMethodAttribute : Attribute
    {
        public CommandMethodAttribute(string globalName) { GlobalName = globalName; }
        public string GlobalName { get; }
    }
}

namespace Autodesk.AutoCAD.ApplicationServices
{
    public class Document
    {
        public Document(Database database) { Database = database; Editor = new Editor(database); }
        public Database Database { get; }
        public Editor Editor { get; }
    }

    public class DocumentCollection
    {
        public Document MdiActiveDocument { get; set; }
    }
}

namespace Autodesk.AutoCAD.ApplicationServices.Core
{
    public static class Application
    {
        public static Autodesk.AutoCAD.ApplicationServices.DocumentCollection DocumentManager { get; } = new Autodesk.AutoCAD.ApplicationServices.DocumentCollection();
    }
}

namespace Autodesk.AutoCAD.DatabaseServices
{
    public enum OpenMode { ForRead, ForWrite }

    public readonly struct ObjectId
    {
        internal ObjectId(DBObject target) { Target = target; }
        internal DBObject Target { get; }
    }

    public class ObjectIdCollection : List<ObjectId> { }

    public class DBObject
    {
        public ObjectId ObjectId { get; internal set; }
    }

    public class Entity : DBObject { }

    public class Database
    {
        internal List<DBObject> Objects { get; } = new List<DBObject>();
        public TransactionManager TransactionManager { get; } = new TransactionManager();

        /// <summary>
        /// AutoCAD's Database has no such method; there, entities join the drawing through a block
        /// table record and the transaction that creates them.
        /// </summary>
        public ObjectId Add(DBObject obj)
        {
            obj.ObjectId = new ObjectId(obj);
            Objects.Add(obj);
            return obj.ObjectId;
        }
    }

    public class TransactionManager
    {
        public Transaction StartTransaction() => new Transaction();
    }

    public class Transaction : IDisposable
    {
        /// <summary>
        /// The open mode is ignored in this stub, whereas AutoCAD opens the object for reading or
        /// writing as the mode asks.
        /// </summary>
        public DBObject GetObject(ObjectId id, OpenMode mode) => id.Target;
        public void Commit() { }
        /// <summary>
        /// Disposing does nothing in this stub, whereas in AutoCAD disposing a transaction that was
        /// not committed aborts it and undoes its changes.
        /// </summary>
        public void Dispose() { }
    }

    /// <summary>Straight segments through its vertices; parameter i + t lies the fraction t along segment i.</summary>
    public class Polyline : Entity
    {
        private readonly List<Point3d> vertices;

        public Polyline(IEnumerable<Point3d> vertices) { this.vertices = vertices.ToList(); }

        /// <summary>
        /// The extend argument is ignored in this stub, whereas in AutoCAD true lets the closest
        /// point fall on the curve's extension.
        /// </summary>
        public Point3d GetClosestPointTo(Point3d point, bool extend) => Closest(point, out _);

        public double GetParameterAtPoint(Point3d point)
        {
            Closest(point, out double parameter);
            return parameter;
        }

        public double GetDistanceAtParameter(double value)
        {
            double distance = 0;
            for (int i = 0; i + 1 < vertices.Count && i < value; i++)
                distance += vertices[i].DistanceTo(vertices[i + 1]) * Math.Min(1, value - i);
            return distance;
        }

        // The nearest point on the segments themselves, never on their extensions.
        private Point3d Closest(Point3d point, out double parameter)
        {
            Point3d best = vertices[0];
            parameter = 0;
            for (int i = 0; i + 1 < vertices.Count; i++)
            {
                Point3d a = vertices[i], b = vertices[i + 1];
                double dx = b.X - a.X, dy = b.Y - a.Y, length2 = dx * dx + dy * dy;
                double t = length2 == 0 ? 0 : Math.Clamp(((point.X - a.X) * dx + (point.Y - a.Y) * dy) / length2, 0, 1);
                Point3d candidate = new Point3d(a.X + t * dx, a.Y + t * dy, a.Z + t * (b.Z - a.Z));
                if (point.DistanceTo(candidate) < point.DistanceTo(best))
                {
                    best = candidate;
                    parameter = i + t;
                }
            }
            return best;
        }
    }
}

namespace Autodesk.AutoCAD.Geometry
{
    public readonly struct Point3d
    {
        public Point3d(double x, double y, double z) { X = x; Y = y; Z = z; }
        public double X { get; }
        public double Y { get; }
        public double Z { get; }

        public double DistanceTo(Point3d other) =>
            Math.Sqrt((X - other.X) * (X - other.X) + (Y - other.Y) * (Y - other.Y) + (Z - other.Z) * (Z - other.Z));
    }

    public class Point3dCollection : List<Point3d> { }
}

namespace Autodesk.AutoCAD.EditorInput
{
    public enum PromptStatus { OK, Cancel }

    public class PromptResult
    {
        public PromptStatus Status { get; internal set; }
        public string StringResult { get; internal set; }
    }

    public class PromptDoubleResult : PromptResult
    {
        public double Value { get; internal set; }
    }

    public class PromptEntityResult : PromptResult
    {
        public ObjectId ObjectId { get; internal set; }
    }

    public class PromptOptions
    {
        public PromptOptions(string message) { Message = message; }
        public string Message { get; }
    }

    public class PromptDoubleOptions : PromptOptions
    {
        public PromptDoubleOptions(string message) : base(message) { }
        public double DefaultValue { get; set; }
    }

    public class PromptEntityOptions : PromptOptions
    {
        private readonly List<(Type Type, bool Derived)> allowed = new List<(Type, bool)>();

        public PromptEntityOptions(string message) : base(message) { }
        internal string RejectMessage { get; private set; }

        public void SetRejectMessage(string message) => RejectMessage = message;

        // As src/ takes it: true also accepts classes derived from the type.
        public void AddAllowedClass(Type type, bool derived) => allowed.Add((type, derived));

        internal bool Allows(DBObject obj) =>
            allowed.Any(a => a.Derived ? a.Type.IsInstanceOfType(obj) : a.Type == obj.GetType());
    }

    /// <summary>Each prompt writes its message and reads one line of standard input; its end cancels.</summary>
    public class Editor
    {
        private readonly Database database;

        internal Editor(Database database) { this.database = database; }

        public void WriteMessage(string message) => Console.Write(message);

        private static string Ask(string message)
        {
            Console.Write(message + " ");
            return Console.In.ReadLine();
        }

        public PromptDoubleResult GetDouble(PromptDoubleOptions options)
        {
            while (true)
            {
                string line = Ask(options.Message);
                if (line == null) return new PromptDoubleResult { Status = PromptStatus.Cancel };
                double value = options.DefaultValue;
                if (line.Length == 0 || double.TryParse(line, NumberStyles.Float, CultureInfo.InvariantCulture, out value))
                    return new PromptDoubleResult { Status = PromptStatus.OK, Value = value };
            }
        }

        public PromptResult GetString(string message)
        {
            string line = Ask(message);
            return new PromptResult { Status = line == null ? PromptStatus.Cancel : PromptStatus.OK, StringResult = line };
        }

        // The answer names a surface or an alignment of the drawing.
        public PromptEntityResult GetEntity(PromptEntityOptions options)
        {
            while (true)
            {
                string line = Ask(options.Message);
                if (line == null) return new PromptEntityResult { Status = PromptStatus.Cancel };
                DBObject picked = database.Objects.FirstOrDefault(o => (o as Autodesk.Civil.DatabaseServices.Entity)?.Name == line.Trim());
                if (picked != null && options.Allows(picked))
                    return new PromptEntityResult { Status = PromptStatus.OK, ObjectId = picked.ObjectId };
                WriteMessage(options.RejectMessage);
            }
        }
    }
}

namespace Autodesk.Civil.ApplicationServices
{
    using Autodesk.Civil.DatabaseServices;

    public class CivilDocument
    {
        internal CivilDocument(Database database) { CogoPoints = new CogoPointCollection(database); }
        public CogoPointCollection CogoPoints { get; }
    }

    public static class CivilApplication
    {
        public static CivilDocument ActiveDocument =>
            new CivilDocument(Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument.Database);
    }
}

namespace Autodesk.Civil.DatabaseServices
{
    public abstract class Entity : Autodesk.AutoCAD.DatabaseServices.Entity
    {
        public string Name { get; set; }
    }

    public class CogoPoint : Entity
    {
        public uint PointNumber { get; set; }
        public double Easting { get; set; }
        public double Northing { get; set; }
        public double Elevation { get; set; }
        public string RawDescription { get; set; } = "";
    }

    public class CogoPointCollection : IEnumerable
    {
        private readonly Database database;

        internal CogoPointCollection(Database database) { this.database = database; }

        private IEnumerable<CogoPoint> Points => database.Objects.OfType<CogoPoint>();

        // Enumerates the drawing's live list, so adding a point meanwhile throws, as it does for a .NET List.
        public IEnumerator GetEnumerator() => Points.Select(p => p.ObjectId).GetEnumerator();

        // Each new point takes the number after the highest in use.
        public ObjectIdCollection Add(Point3dCollection points, bool useNextPointNumber)
        {
            ObjectIdCollection ids = new ObjectIdCollection();
            foreach (Point3d p in points)
            {
                uint number = Points.Select(c => c.PointNumber).DefaultIfEmpty(0u).Max() + 1;
                ids.Add(database.Add(new CogoPoint { PointNumber = number, Easting = p.X, Northing = p.Y, Elevation = p.Z }));
            }
            return ids;
        }
    }

    public class TinSurface : Entity
    {
        public List<Point3d[]> Triangles { get; } = new List<Point3d[]>();

        // Interpolates on the plane of the first triangle that holds (x, y), edges included.
        public double FindElevationAtXY(double x, double y)
        {
            foreach (Point3d[] t in Triangles)
            {
                double d = (t[1].Y - t[2].Y) * (t[0].X - t[2].X) + (t[2].X - t[1].X) * (t[0].Y - t[2].Y);
                double a = ((t[1].Y - t[2].Y) * (x - t[2].X) + (t[2].X - t[1].X) * (y - t[2].Y)) / d;
                double b = ((t[2].Y - t[0].Y) * (x - t[2].X) + (t[0].X - t[2].X) * (y - t[2].Y)) / d;
                if (a >= -1e-9 && b >= -1e-9 && 1 - a - b >= -1e-9) return a * t[0].Z + b * t[1].Z + (1 - a - b) * t[2].Z;
            }
            throw new InvalidOperationException("The point is outside the surface.");
        }
    }

    public class Alignment : Entity
    {
        public Polyline BaseCurve { get; set; }
    }
}
