// Stand-in for Rhino (RhinoCommon), the CAD host the plug-in runs inside. Rhino is not served by
// any registry here, so this assembly keeps RhinoCommon's names and holds only the members that the
// plug-in, the Grasshopper stand-in, the example and the tests call. The document lives in memory,
// dialogs answer as a user pressing Cancel and messages go to the console.
using System;
using System.Collections.Generic;
using Rhino.DocObjects;
using Rhino.Geometry;

namespace Rhino
{
    public static class RhinoApp
    {
        public static void WriteLine(string message)
        {
            Console.WriteLine(message);
        }
    }

    // Rhino's numbering; the underlying type is byte as in RhinoCommon.
    public enum UnitSystem : byte
    {
        None = 0,
        Microns = 1,
        Millimeters = 2,
        Centimeters = 3,
        Meters = 4,
        Kilometers = 5,
        Microinches = 6,
        Mils = 7,
        Inches = 8,
        Feet = 9,
        Miles = 10,
        CustomUnits = 11,
        Angstroms = 12,
        Nanometers = 13,
        Decimeters = 14,
        Dekameters = 15,
        Hectometers = 16,
        Megameters = 17,
        Gigameters = 18,
        Yards = 19,
        PrinterPoints = 20,
        PrinterPicas = 21,
        NauticalMiles = 22,
        AstronomicalUnits = 23,
        LightYears = 24,
        Parsecs = 25,
        Unset = 255,
    }

    public static class RhinoMath
    {
        public const double UnsetValue = -1.23432101234321e+308;

        public static double ToRadians(double degrees)
        {
            return degrees * Math.PI / 180.0;
        }

        // Length of one unit in meters; units without a fixed length count as 1.
        static double MetersPerUnit(UnitSystem units)
        {
            switch (units)
            {
                case UnitSystem.Angstroms: return 1e-10;
                case UnitSystem.Nanometers: return 1e-9;
                case UnitSystem.Microns: return 1e-6;
                case UnitSystem.Millimeters: return 1e-3;
                case UnitSystem.Centimeters: return 1e-2;
                case UnitSystem.Decimeters: return 1e-1;
                case UnitSystem.Dekameters: return 1e1;
                case UnitSystem.Hectometers: return 1e2;
                case UnitSystem.Kilometers: return 1e3;
                case UnitSystem.Megameters: return 1e6;
                case UnitSystem.Gigameters: return 1e9;
                case UnitSystem.Microinches: return 2.54e-8;
                case UnitSystem.Mils: return 2.54e-5;
                case UnitSystem.Inches: return 0.0254;
                case UnitSystem.Feet: return 0.3048;
                case UnitSystem.Yards: return 0.9144;
                case UnitSystem.Miles: return 1609.344;
                case UnitSystem.PrinterPoints: return 0.0254 / 72.0;
                case UnitSystem.PrinterPicas: return 0.0254 / 6.0;
                case UnitSystem.NauticalMiles: return 1852.0;
                case UnitSystem.AstronomicalUnits: return 1.495978707e11;
                case UnitSystem.LightYears: return 9.4607304725808e15;
                case UnitSystem.Parsecs: return 3.08567758149137e16;
                default: return 1.0;
            }
        }

        // Factor that turns a length in `from` units into `to` units.
        public static double UnitScale(UnitSystem from, UnitSystem to)
        {
            return MetersPerUnit(from) / MetersPerUnit(to);
        }
    }

    public class DocumentEventArgs : EventArgs
    {
        public DocumentEventArgs(RhinoDoc document)
        {
            Document = document;
        }

        public RhinoDoc Document { get; }
    }

    // A document in memory, in meters unless the host sets other units.
    public class RhinoDoc
    {
        static RhinoDoc s_activeDoc;
        UnitSystem _modelUnitSystem = UnitSystem.Meters;

        public static RhinoDoc ActiveDoc
        {
            get { return s_activeDoc ?? (s_activeDoc = new RhinoDoc()); }
            set { s_activeDoc = value; }
        }

        public static event EventHandler<DocumentEventArgs> DocumentPropertiesChanged;

        public UnitSystem ModelUnitSystem
        {
            get { return _modelUnitSystem; }
            set
            {
                if (value == _modelUnitSystem)
                    return;
                _modelUnitSystem = value;
                DocumentPropertiesChanged?.Invoke(this, new DocumentEventArgs(this));
            }
        }

        public ObjectTable Objects { get; } = new ObjectTable();

        public ObjectAttributes CreateDefaultAttributes()
        {
            return new ObjectAttributes();
        }
    }

    public class ObjectTable
    {
        readonly Dictionary<Guid, GeometryBase> _objects = new Dictionary<Guid, GeometryBase>();

        public int Count => _objects.Count;

        public Guid AddMesh(Mesh mesh, ObjectAttributes attributes)
        {
            var id = Guid.NewGuid();
            _objects.Add(id, mesh.Duplicate());
            return id;
        }
    }
}

namespace Rhino.DocObjects
{
    public class ObjectAttributes
    {
        public ObjectAttributes Duplicate()
        {
            return new ObjectAttributes();
        }
    }
}

namespace Rhino.UI
{
    public static class Dialogs
    {
        public static void ShowMessage(string message, string title)
        {
            RhinoApp.WriteLine(title + ": " + message);
        }

        // Answers as a user pressing Cancel: no text is ever entered.
        public static bool ShowEditBox(string title, string message, string defaultText, bool multiline, out string text)
        {
            text = null;
            return false;
        }
    }
}
