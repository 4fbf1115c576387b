/*
 * Tests parsing, the GML round trip, relating base to overlay polygons and clipping, all without
 * storage. Layers writes a two-feature GML3 sample to a temp file and parses it, and it builds
 * axis-aligned squares as one-ring polygons for the other tests.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Clipper2Lib;
using Xunit;

namespace GPC_Overlay.Tests
{
    static class Layers
    {
        // As ogr2ogr writes GML3: a polygon with a hole, and one inside a multi-geometry.
        public static List<Polygon> Example()
        {
            // Parser takes a file name, so the sample goes through a temp file.
            string file = Path.GetTempFileName();
            File.WriteAllText(file, @"<FeatureCollection xmlns:gml=""http://www.opengis.net/gml"">
<gml:featureMember><base gml:id=""base.0""><geometryProperty><gml:Polygon srsName=""EPSG:4326""><gml:exterior><gml:LinearRing><gml:posList srsDimension=""2"">0 0 10 0 10 10 0 10 0 0</gml:posList></gml:LinearRing></gml:exterior><gml:interior><gml:LinearRing><gml:posList srsDimension=""2"">2 2 4 2 4 4 2 4 2 2</gml:posList></gml:LinearRing></gml:interior></gml:Polygon></geometryProperty></base></gml:featureMember>
<gml:featureMember><base gml:id=""base.1""><geometryProperty><gml:MultiSurface srsName=""EPSG:4326""><gml:surfaceMember><gml:Polygon><gml:exterior><gml:LinearRing><gml:posList srsDimension=""2"">3 3 6 3 6 6 3 6 3 3</gml:posList></gml:LinearRing></gml:exterior></gml:Polygon></gml:surfaceMember></gml:MultiSurface></geometryProperty></base></gml:featureMember>
</FeatureCollection>");
            return new Parser(file).poly;
        }

        public static Polygon Square(string fID, double left, double bottom, double right, double top)
        {
            Polygon square = new Polygon { fID = fID };
            // MakePath reads x,y pairs: the four corners counterclockwise from (left, bottom),
            // with no repeated closing point.
            square.parts.Add(new PathsD { Clipper.MakePath(new[] { left, bottom, right, bottom, right, top, left, top }) });
            return square;
        }
    }

    public class ParserTests
    {
        [Fact]
        public void ReadsOnePolygonPerGmlPolygonWithFeatureIdSrsNameAndHoles()
        {
            List<Polygon> polygons = Layers.Example();

            // base.1's id comes from the feature around the MultiSurface that holds its polygon.
            Assert.Equal(new[] { "base.0", "base.1" }, polygons.Select(p => p.fID));
            Assert.All(polygons, p => Assert.Equal("EPSG:4326", p.srsname));
            // The exterior ring, then the hole.
            Assert.Equal(new[] { 100.0, 4.0 }, polygons[0].parts.Single().Select(ring => Math.Abs(Clipper.Area(ring))));
            // There are four points because the closing "3 3" is dropped on reading.
            Assert.Equal(4, polygons[1].parts.Single().Single().Count);
        }

        [Fact]
        public void PolygonFromStringReadsBackWhatPolygonToStringWrote()
        {
            // Two parts: the square less a strip through its middle.
            Polygon twoParts = Layers.Square("a", 0, 0, 10, 10).Clip(GpcOperation.Difference, Layers.Square("b", 4.25, -1, 6.125, 11));
            Polygon base0 = Layers.Example()[0];

            Polygon read = Parser.PolygonFromString(Parser.PolygonToString(twoParts) + "[" + Parser.PolygonToString(base0));

            Assert.Equal(twoParts.parts, read.parts);
            Assert.Equal(base0.parts, read.overlayPolygons.Single().parts);
            Assert.Equal("base.0", read.overlayPolygons[0].fID);
            // GML closes a ring by repeating its first point.
            Assert.Contains(">3 3 6 3 6 6 3 6 3 3<", Parser.PolygonToString(Layers.Example()[1]));
            Assert.Equal("", Parser.PolygonToString(new Polygon()));
        }

        [Fact]
        public void CreateRelationshipsAfterSortRelatesOnlyOverlaysWhoseBoxesMeet()
        {
            Polygon basePolygon = Layers.Square("base", 0, 0, 10, 10);
            List<Polygon> basePoly = new List<Polygon> { basePolygon };
            List<Polygon> overlayPoly = new List<Polygon>
            {
                Layers.Square("right", 11, 0, 12, 10),
                Layers.Square("xOnly", 5, 20, 8, 30),
                Layers.Square("touching", 10, 10, 12, 12),
                Layers.Square("inside", 2, 2, 3, 3),
            };

            // Sorted by lowest x: inside 2, xOnly 5, touching 10, right 11.
            ParallelSort.QuicksortParallel(overlayPoly, true);
            Parser.createRelationships(ref basePoly, ref overlayPoly);

            Assert.Equal(new[] { "inside", "xOnly", "touching", "right" }, overlayPoly.Select(p => p.fID));
            // xOnly overlaps in x but lies at y 20..30; right starts at 11 > 10, so the loop
            // breaks there; touching meets the base only at corner (10,10).
            Assert.Equal(new[] { "inside", "touching" }, basePolygon.overlayPolygons.Select(p => p.fID));
        }
    }

    public class PolygonTests
    {
        [Theory]
        [InlineData(GpcOperation.Difference, 75)]
        [InlineData(GpcOperation.XOr, 150)]
        public void ClipOfOverlappingSquaresHasTheOperationsArea(GpcOperation op, double area)
        {
            // The overlap is 5×5=25, so the difference is 100-25=75 and the xor is 75+75=150.
            Polygon clipped = Layers.Square("a", 0, 0, 10, 10).Clip(op, Layers.Square("b", 5, 5, 15, 15));

            Assert.Equal(area, Clipper.Area(clipped.Rings), 6);
        }

        [Fact]
        public void ClipKeepsHolesAndFractionalCoordinates()
        {
            Polygon withHole = Layers.Example()[0];

            Polygon clipped = withHole.Clip(GpcOperation.Intersection, Layers.Square("b", 1.23456789, 1, 5, 5));

            Assert.Equal(2, clipped.parts.Single().Count);
            // The box keeps 4 units of height and 5-1.23456789 of width inside the base; the 2×2
            // hole lies wholly inside it and is subtracted, giving one part with two rings.
            Assert.Equal((5 - 1.23456789) * 4 - 4, Clipper.Area(clipped.Rings), 6);
        }
    }
}
