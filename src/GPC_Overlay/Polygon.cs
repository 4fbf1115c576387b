using System;
using System.Collections.Generic;
using System.Linq;
using Clipper2Lib;

namespace GPC_Overlay
{
    public class Polygon
    {
        public string fID = "";
        public string srsname = "";
        public string srsDimension = "2";
        public List<Polygon> overlayPolygons = new List<Polygon>();

        // Each part is one outer ring followed by its holes; rings are not closed by a repeated point.
        public List<PathsD> parts = new List<PathsD>();

        private RectD? bounds;

        // Computed on first use.
        public RectD Bounds
        {
            get
            {
                if (bounds == null)
                    bounds = Clipper.GetBounds(Rings);
                return bounds.Value;
            }
        }

        public PathsD Rings
        {
            get { return new PathsD(parts.SelectMany(part => part)); }
        }

        public Polygon Clip(GpcOperation op, Polygon other)
        {
            ClipType clipType = (ClipType)Enum.Parse(typeof(ClipType), op.ToString(), true);
            PolyTreeD tree = new PolyTreeD();
            // 8 decimals is the highest precision Clipper2 takes.
            Clipper.BooleanOp(clipType, Rings, other.Rings, tree, FillRule.EvenOdd, 8);
            Polygon result = new Polygon();
            addParts(tree, result.parts);
            return result;
        }

        // Outer rings are the tree's (or a hole's) children; their children are their holes.
        private static void addParts(PolyPathD node, List<PathsD> parts)
        {
            foreach (PolyPathD outer in node)
            {
                PathsD part = new PathsD { outer.Polygon };
                foreach (PolyPathD hole in outer)
                {
                    part.Add(hole.Polygon);
                    addParts(hole, parts);
                }
                parts.Add(part);
            }
        }
    }
}
