/*
 * Decides, triangle by triangle, whether a TIN triangle passes as part of a rooftop by its slope
 * or node spread and by its height above a ground surface. Callers set GroundTin and tune the
 * thresholds through properties, then the TIN framework calls CanPass for each element.
 */
using System;

using ESRI.ArcGIS.Geometry;
using ESRI.ArcGIS.Geodatabase;
using ESRI.ArcGIS.esriSystem;

namespace DDDAnalystSampleTools
{
    /// <summary>
    /// Tin filter whose CanPass assumes every element is a triangle.
    /// </summary>
    class TriangleRooftopFilter: ITinFilter
    {

        /// <summary>
        /// Returned as DataElementsOnly; starts true.
        /// </summary>
        bool dataOnly = true;
        
        /// <summary>
        /// Maximum slope in percent; used only when UseZRange is off.
        /// </summary>
        double grade = 100;
        double minHeight = 5;
        double maxHeight = 15;
        /// <summary>
        /// Triangles with this tag value always fail.
        /// </summary>
        int tritag = 6;
        /// <summary>
        /// Surface the node heights are measured against; must be set before CanPass runs.
        /// </summary>
        ITinSurface groundTin;
        /// <summary>
        /// Point and index buffers reused by every CanPass call.
        /// </summary>
        IPoint m_pt = new PointClass();
        int[] m_inx = new int[3];
        WKSPointZ[] pts = new WKSPointZ[3];

        double zRange = 1;
        bool useZRange = false;

        #region ITinFilter Members

        /// <summary>
        /// Checks run in order and the first failure returns false: data area, tag, slope or node
        /// spread, then height above ground.
        /// </summary>
        public bool CanPass(ITinElement pElement)
        {
            ITinTriangle tri = (ITinTriangle)pElement;

            if (!tri.IsInsideDataArea)
            {
                return false;
            }

            if (tri.TagValue == tritag)
            { 
                return false; 
            }

            // With UseZRange on, the slope check is skipped and the node Z spread below replaces
            // it.
            if (!useZRange)
            {
                if (tri.SlopePercent > grade)
                {
                    return false;
                }
            }

            // Gets the three node indices of this triangle for the Z and height checks.
            ITinAdvanced2 tin = (ITinAdvanced2)pElement.TheTin;
            tin.QueryTriangleNodeIndices(pElement.Index, out m_inx[0], out m_inx[1], out m_inx[2]);

            double min = 999999999;
            double max = -999999999;

            for (int i = 0; i < 3; i++)
            {
                double z = tin.GetNodeZ(m_inx[i]);
                if (z < min)
                    min = z;
                if (z > max)
                    max = z;
            }
            // For example, nodes at 10.2, 10.5 and 11.4 give a spread of 1.2, which fails the
            // default ZRange of 1 when UseZRange is set.
            if (useZRange && max - min > zRange)
                return false;

            double triLower, triUpper;
            triLower = 999999;
            triUpper = -999999;

            // Height of each node above the ground; for example node Z values of 12, 13 and 14
            // over ground at 5 give heights 7, 8 and 9, which pass the default range of 5 to 15.
            for (int i = 0; i <= 2; i++)
            {
                tin.QueryNodeAsPoint(m_inx[i], m_pt);
                double subtractElev = m_pt.Z - groundTin.GetElevation(m_pt);
                // A node off the ground surface has no height above it, so the triangle fails.
                if (double.IsNaN(subtractElev))
                    return false;
                if (subtractElev < triLower)
                    triLower = subtractElev;
                if (subtractElev > triUpper)
                    triUpper = subtractElev;
            }

            // Every node must be at least MinHeight and at most MaxHeight above the ground.
            if (triLower < minHeight)
                return false;
            if (triUpper > maxHeight)
                return false;

            return true;
            
        }

        public bool DataElementsOnly
        {
            get
            {
                return dataOnly;
            }
            set
            {
                dataOnly = value;
            }
        }
        /// <summary>
        /// Must be assigned before the filter is used, since CanPass calls it for every node.
        /// </summary>
        public ITinSurface GroundTin
        {
            get
            {
                return groundTin;
            }
            set
            {
                groundTin = value;
            }
        }

        public double MinHeight
        {
            get 
            { 
                return minHeight; 
            }
            set 
            { 
                minHeight = value; 
            }
        }

        public double MaxHeight
        {
            get 
            { 
                return maxHeight; 
            }
            set 
            { 
                maxHeight = value; 
            }
        }

        public double Grade
        {
            get
            { 
                return grade; 
            }
            set 
            { 
                grade = value; 
            }
        }

        /// <summary>
        /// Switches CanPass from the slope test to the node Z spread test.
        /// </summary>
        public bool UseZRange
        {
            get { return useZRange; }
            set { useZRange = value; }
        }

        public double ZRange
        {
            get { return zRange; }
            set { zRange = value; }
        }
        #endregion
    }
}
