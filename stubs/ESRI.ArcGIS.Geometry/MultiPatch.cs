// Stand-in for the host's object library: ESRI.ArcGIS.Geometry, multipatches and their parts.
using System;
using System.Collections.Generic;
using ESRI.ArcGIS.esriSystem;

namespace ESRI.ArcGIS.Geometry
{
    public interface IMultiPatch : IGeometry
    {
    }

    /// <summary>
    /// A multipatch: parts are triangle strips, triangle fans, triangles and rings (outer or
    /// inner), kept with their Z. As a point collection it covers the points of all parts.
    /// </summary>
    public class MultiPatchClass : MultipartBase, IMultiPatch, ITransform3D
    {
        public MultiPatchClass()
        {
            ZAware = true;
        }

        public override esriGeometryType GeometryType
        {
            get { return esriGeometryType.esriGeometryMultiPatch; }
        }

        /// <summary>
        /// The stand-in's choice for the call the code makes (all arguments null): the footprint
        /// of the patches in X and Y map coordinates, as a polygon (the union of all triangles
        /// and outer rings, less the inner rings).
        /// </summary>
        public IGeometry ProjectToPlane(IPoint planarOrigin, IVector3D planarPositiveX, IVector3D planarNorm)
        {
            if (planarOrigin != null || planarPositiveX != null || planarNorm != null)
            {
                throw new NotImplementedException("ProjectToPlane is implemented for null arguments only (footprint in map coordinates).");
            }
            return NtsBridge.FromNts(NtsBridge.ToNts(this, true), esriGeometryType.esriGeometryPolygon, this);
        }

        /// <summary>The patch type of a part (rings keep theirs).</summary>
        internal static esriPatchType PartType(GeometryBase part)
        {
            switch (part)
            {
                case TriangleFanClass _:
                    return esriPatchType.esriPatchTypeTriangleFan;
                case TrianglesClass _:
                    return esriPatchType.esriPatchTypeTriangles;
                case RingClass r:
                    return r.PatchType;
                default:
                    return esriPatchType.esriPatchTypeTriangleStrip;
            }
        }

        /// <summary>A new, empty part of the given patch type.</summary>
        internal static PointCollectionBase NewPart(esriPatchType type)
        {
            switch (type)
            {
                case esriPatchType.esriPatchTypeTriangleFan:
                    return new TriangleFanClass { ZAware = true };
                case esriPatchType.esriPatchTypeTriangles:
                    return new TrianglesClass { ZAware = true };
                case esriPatchType.esriPatchTypeOuterRing:
                case esriPatchType.esriPatchTypeInnerRing:
                    return new RingClass { ZAware = true, PatchType = type };
                default:
                    return new TriangleStripClass { ZAware = true };
            }
        }

        /// <summary>The triangles of the strip, fan and triangles parts, as vertex triples.</summary>
        internal IEnumerable<Vtx[]> Triangles()
        {
            foreach (GeometryBase part in Parts)
            {
                List<Vtx> pts = part is PointCollectionBase pc ? pc.Pts : null;
                if (part is TriangleStripClass)
                {
                    for (int i = 2; i < pts.Count; i++)
                    {
                        yield return new[] { pts[i - 2], pts[i - 1], pts[i] };
                    }
                }
                else if (part is TriangleFanClass)
                {
                    for (int i = 2; i < pts.Count; i++)
                    {
                        yield return new[] { pts[0], pts[i - 1], pts[i] };
                    }
                }
                else if (part is TrianglesClass)
                {
                    for (int i = 2; i < pts.Count; i += 3)
                    {
                        yield return new[] { pts[i - 2], pts[i - 1], pts[i] };
                    }
                }
            }
        }

        internal override PointCollectionBase NewPart()
        {
            return new TriangleStripClass();
        }

        internal override MultipartBase NewEmpty()
        {
            return new MultiPatchClass();
        }
    }

    /// <summary>A triangle strip: each point with the two before it makes a triangle.</summary>
    public class TriangleStripClass : PointCollectionBase
    {
        public override esriGeometryType GeometryType
        {
            get { return esriGeometryType.esriGeometryTriangleStrip; }
        }

        internal override PointCollectionBase NewEmpty()
        {
            return new TriangleStripClass();
        }
    }

    /// <summary>A triangle fan: each point with the one before it and the first point makes a triangle.</summary>
    public class TriangleFanClass : PointCollectionBase
    {
        public override esriGeometryType GeometryType
        {
            get { return esriGeometryType.esriGeometryTriangleFan; }
        }

        internal override PointCollectionBase NewEmpty()
        {
            return new TriangleFanClass();
        }
    }

    /// <summary>Separate triangles, three points each.</summary>
    public class TrianglesClass : PointCollectionBase
    {
        public override esriGeometryType GeometryType
        {
            get { return esriGeometryType.esriGeometryTriangles; }
        }

        internal override PointCollectionBase NewEmpty()
        {
            return new TrianglesClass();
        }
    }

    public interface IGeneralMultiPatchCreator
    {
        void Init(int numPoints, int numParts, bool hasTextures, bool hasMaterials, bool hasMaterialIndex, int materialType, object materials);
        void SetWKSPointZ(int index, ref WKSPointZ point);
        void SetPatchPointIndex(int patchIndex, int pointIndex);
        void SetPatchType(int patchIndex, esriPatchType patchType);
        IGeometry CreateMultiPatch();
    }

    /// <summary>
    /// Builds a multipatch from a point array and, per part, the index of its first point and
    /// its type. Textures and materials are not kept.
    /// </summary>
    public class GeneralMultiPatchCreatorClass : IGeneralMultiPatchCreator
    {
        private WKSPointZ[] points = new WKSPointZ[0];
        private int[] partStarts = new int[0];
        private esriPatchType[] partTypes = new esriPatchType[0];

        public void Init(int numPoints, int numParts, bool hasTextures, bool hasMaterials, bool hasMaterialIndex, int materialType, object materials)
        {
            points = new WKSPointZ[numPoints];
            partStarts = new int[numParts];
            partTypes = new esriPatchType[numParts];
        }

        public void SetWKSPointZ(int index, ref WKSPointZ point)
        {
            points[index] = point;
        }

        public void SetPatchPointIndex(int patchIndex, int pointIndex)
        {
            partStarts[patchIndex] = pointIndex;
        }

        public void SetPatchType(int patchIndex, esriPatchType patchType)
        {
            partTypes[patchIndex] = patchType;
        }

        public IGeometry CreateMultiPatch()
        {
            var mp = new MultiPatchClass();
            for (int h = 0; h < partStarts.Length; h++)
            {
                int end = h + 1 < partStarts.Length ? partStarts[h + 1] : points.Length;
                PointCollectionBase part = MultiPatchClass.NewPart(partTypes[h]);
                for (int i = partStarts[h]; i < end; i++)
                {
                    part.Pts.Add(new Vtx(points[i].X, points[i].Y, points[i].Z, double.NaN));
                }
                mp.Parts.Add(part);
            }
            return mp;
        }
    }
}
