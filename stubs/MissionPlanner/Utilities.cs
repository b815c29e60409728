// Stand-in for the host's utility types (MissionPlanner.Utilities): PointLatLngAlt, the settings
// store and the parameter list of the vehicle.
using System;
using System.Collections.Generic;
using System.IO;
using System.Xml.Linq;

namespace MissionPlanner.Utilities
{
    public class PointLatLngAlt
    {
        public PointLatLngAlt()
        {
        }

        public PointLatLngAlt(double lat, double lng, double alt = 0, string tag = "")
        {
            Lat = lat;
            Lng = lng;
            Alt = alt;
            Tag = tag;
        }

        public double Lat { get; set; }
        public double Lng { get; set; }
        public double Alt { get; set; }
        public string Tag { get; set; }

        /// <summary>Initial great-circle bearing to p2, degrees 0..360.</summary>
        public double GetBearing(PointLatLngAlt p2)
        {
            double lat1 = Lat * Math.PI / 180, lat2 = p2.Lat * Math.PI / 180;
            double dLng = (p2.Lng - Lng) * Math.PI / 180;
            double y = Math.Sin(dLng) * Math.Cos(lat2);
            double x = Math.Cos(lat1) * Math.Sin(lat2) - Math.Sin(lat1) * Math.Cos(lat2) * Math.Cos(dLng);
            return (Math.Atan2(y, x) * 180 / Math.PI + 360) % 360;
        }

        public override string ToString()
        {
            return Lat + "," + Lng + "," + Alt;
        }
    }

    /// <summary>Key/value settings kept in config.xml beside the exe.</summary>
    public class Settings
    {
        public static readonly Settings Instance = new Settings();
        private readonly Dictionary<string, string> _values = new Dictionary<string, string>(StringComparer.Ordinal);

        private Settings()
        {
            try
            {
                if (File.Exists(FileName))
                    foreach (XElement e in XDocument.Load(FileName).Root.Elements())
                        _values[(string)e.Attribute("key")] = e.Value;
            }
            catch { }
        }

        private static string FileName
        {
            get { return Path.Combine(GetRunningDirectory(), "config.xml"); }
        }

        public string this[string key]
        {
            get
            {
                string value;
                return _values.TryGetValue(key, out value) ? value : null;
            }
            set { _values[key] = value; }
        }

        public static string GetRunningDirectory()
        {
            return AppDomain.CurrentDomain.BaseDirectory.TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
        }

        public void Save()
        {
            var root = new XElement("Config");
            foreach (var pair in _values)
                root.Add(new XElement("item", new XAttribute("key", pair.Key), pair.Value ?? string.Empty));
            new XDocument(root).Save(FileName);
        }
    }

    public class MAVLinkParam
    {
        public MAVLinkParam(string name, double value)
        {
            Name = name;
            Value = value;
        }

        public string Name { get; private set; }
        public double Value { get; set; }

        public static explicit operator float(MAVLinkParam p)
        {
            return (float)p.Value;
        }
    }

    /// <summary>The vehicle's parameters; empty while no vehicle is connected.</summary>
    public class MAVLinkParamList : Dictionary<string, MAVLinkParam>
    {
    }
}
