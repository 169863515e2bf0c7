/*
 * Filters the triangles of a TIN by deciding, one element at a time, whether it passes. An element
 * fails if it lies outside the data area (when DataElementsOnly is set), if it already carries the
 * Tag value, or if it is steeper than SlopeThreshold (when IncludeSlope is set). Otherwise it
 * passes only when its three node heights span less than ZThreshold. The properties hold the
 * settings that CanPass reads.
 */
using System;
using System.Linq;
using ESRI.ArcGIS.Geodatabase;
using ESRI.ArcGIS.Geometry;
using ESRI.ArcGIS.Geoprocessing;
using ESRI.ArcGIS.Carto;

namespace DDDAnalystSampleTools
{
    public class TriangleGroundFilter : ITinFilter, ITriangleGroundFilter
    {
        private bool dataOnly = true;
        private int[] inx = new int[3];
        private bool doSlope = false;
        private double slopeThreshold = 60.0;
        private double zThreshold = 0.5;
        private int tagValue = 1;

        // ITinFilter Member

        public bool CanPass(ITinElement pElement)
        {
            if (dataOnly == true && pElement.IsInsideDataArea == false)
                return false;

            // Triangles already marked with the tag value are rejected, so tagging passing
            // triangles with this value stops them from passing again.
            if (pElement.TagValue == tagValue)
                return false;

            ITinTriangle thisTriangle = (ITinTriangle)pElement;
            if (IncludeSlope == true && thisTriangle.SlopePercent > slopeThreshold)
                return false;

            ITinAdvanced2 tin = (ITinAdvanced2)pElement.TheTin;
            tin.QueryTriangleNodeIndices(thisTriangle.Index, out inx[0], out inx[1], out inx[2]);

            // These start values are sentinels that the first node's Z replaces.
            double Zmin = 999999999.0;
            double Zmax = -999999999.0;

            double z;
            for (int i = 0; i <= 2; i++)
            {
                z = tin.GetNodeZ(inx[i]);
                if (z < Zmin) Zmin = z;
                if (z > Zmax) Zmax = z;
            }
            tin = null;

            // The comparison is strict. For example, node Z values of 10.0, 10.2 and 10.4 give a
            // range of 0.4, which is below the default 0.5, so the triangle passes; a range of
            // exactly 0.5 fails.
            return (zThreshold > (Zmax - Zmin));
        }

        // ITriangleGroundFilter Members

        public bool DataElementsOnly
        {
            get { return dataOnly; }
            set { dataOnly = value; }
        }

        public bool IncludeSlope
        {
            get { return doSlope; }
            set { doSlope = value; }
        }

        public double SlopeThreshold
        {
            get { return slopeThreshold; }
            set { slopeThreshold = value; }
        }

        public double ZThreshold
        {
            get { return zThreshold; }
            set { zThreshold = value; }
        }

        public int Tag
        {
            get { return tagValue; }
            set { tagValue = value; }
        }
    }
}
