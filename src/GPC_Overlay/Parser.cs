using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Xml.Linq;
using Clipper2Lib;

namespace GPC_Overlay
{
    // Reads GML3 polygon layers, such as ogr2ogr writes, and writes polygons as GML fragments.
    public class Parser
    {
        private static readonly XNamespace gml = "http://www.opengis.net/gml";

        public List<Polygon> poly;

        // One Polygon for each gml:Polygon in the file, also those inside a multi-geometry.
        public Parser(string fileName)
        {
            poly = XDocument.Load(fileName).Descendants(gml + "Polygon").Select(readPolygon).ToList();
        }

        private static Polygon readPolygon(XElement element)
        {
            Polygon polygon = new Polygon();
            // The enclosing feature is the first element around it outside the gml namespace with an id.
            polygon.fID = element.Ancestors().Where(a => a.Name.Namespace != gml)
                .Select(a => (string)(a.Attribute(gml + "id") ?? a.Attribute("fid"))).FirstOrDefault(id => id != null) ?? "";
            polygon.srsname = element.AncestorsAndSelf().Select(a => (string)a.Attribute("srsName")).FirstOrDefault(s => s != null) ?? "";

            PathsD part = new PathsD();
            foreach (XElement posList in element.Elements(gml + "exterior").Concat(element.Elements(gml + "interior")).Descendants(gml + "posList"))
            {
                polygon.srsDimension = (string)posList.Attribute("srsDimension") ?? "2";
                int dimension = int.Parse(polygon.srsDimension, CultureInfo.InvariantCulture);
                double[] values = posList.Value.Split((char[])null, System.StringSplitOptions.RemoveEmptyEntries)
                    .Select(v => double.Parse(v, CultureInfo.InvariantCulture)).ToArray();
                PathD ring = new PathD();
                for (int i = 0; i + 1 < values.Length; i += dimension)
                    ring.Add(new PointD(values[i], values[i + 1]));
                // GML closes a ring by repeating its first point; Clipper2 closes it implicitly.
                if (ring.Count > 1 && ring[0] == ring[ring.Count - 1])
                    ring.RemoveAt(ring.Count - 1);
                part.Add(ring);
            }
            if (part.Count > 0)
                polygon.parts.Add(part);
            return polygon;
        }

        // The polygon alone as one gml:featureMember; "" when it has no rings.
        public static string PolygonToString(Polygon polygon)
        {
            if (polygon.parts.Count == 0)
                return "";
            XElement surface = new XElement(gml + "MultiSurface", new XAttribute("srsName", polygon.srsname),
                polygon.parts.Select(part => new XElement(gml + "surfaceMember", new XElement(gml + "Polygon",
                    part.Select((ring, i) => new XElement(gml + (i == 0 ? "exterior" : "interior"),
                        new XElement(gml + "LinearRing", new XElement(gml + "posList", new XAttribute("srsDimension", "2"), posList(ring)))))))));
            return new XElement(gml + "featureMember", new XAttribute(XNamespace.Xmlns + "gml", gml),
                new XElement("feature", new XAttribute(gml + "id", polygon.fID), new XElement("geometryProperty", surface)))
                .ToString(SaveOptions.DisableFormatting);
        }

        private static string posList(PathD ring)
        {
            return string.Join(" ", ring.Concat(ring.Take(1)).Select(point =>
                point.x.ToString("R", CultureInfo.InvariantCulture) + " " + point.y.ToString("R", CultureInfo.InvariantCulture)));
        }

        // Reads a task text: the polygon, then its overlayPolygons, split by '['.
        public static Polygon PolygonFromString(string text)
        {
            List<Polygon> pieces = text.Split('[').Select(fragmentToPolygon).ToList();
            Polygon polygon = pieces[0];
            polygon.overlayPolygons = pieces.Skip(1).ToList();
            return polygon;
        }

        private static Polygon fragmentToPolygon(string fragment)
        {
            List<Polygon> polygons = XElement.Parse(fragment).Descendants(gml + "Polygon").Select(readPolygon).ToList();
            Polygon polygon = polygons[0];
            polygon.parts = polygons.SelectMany(p => p.parts).ToList();
            return polygon;
        }

        // Gives each base polygon the overlay polygons whose bounding boxes meet its own; the
        // overlay list must be sorted ascending by lowest x.
        public static void createRelationships(ref List<Polygon> basePoly, ref List<Polygon> overlayPoly)
        {
            foreach (Polygon basePolygon in basePoly)
            {
                RectD box = basePolygon.Bounds;
                foreach (Polygon overlayPolygon in overlayPoly)
                {
                    RectD other = overlayPolygon.Bounds;
                    if (other.left > box.right)
                        break;
                    // Boxes that only touch meet too; top is the lowest y.
                    if (other.right >= box.left && other.top <= box.bottom && other.bottom >= box.top)
                        basePolygon.overlayPolygons.Add(overlayPolygon);
                }
            }
        }

        public static void logEntry(string message, string category)
        {
            Trace.WriteLine(message, category);
        }

        public static void logEntry(string message)
        {
            logEntry(message, "Error");
        }
    }
}
