namespace DDDAnalystSampleTools
{
    using ESRI.ArcGIS.Geodatabase;

    /// <summary>
    /// Lets a TIN element pass only when it is inside the data area, has a tag value of 0, and no
    /// edge of its triangle is longer than EdgeLength.
    /// </summary>
    internal class TriangleEdgeLengthFilter : ESRI.ArcGIS.Geodatabase.ITinFilter
    {

        //
        // This class meets the requiemnts to create a TIN filter that can be used for extraction a sub TIN. In side the CanPass method you 

        // need to check if the TIN element is within the TIN data area by calling IsInsideDataArea and check if the TagValue for the tin element 

        // is null by calling TagValue.Trinagle's Edge lengths are then queried from the Tin using ITinAdvanced2 interface

        //

        #region Propeties
        private bool dataOnly = true;
        public bool DataElementsOnly
        {
            get { return dataOnly; }
            set { dataOnly = value; }
        }

        private double edgeLength = 6;
        public double EdgeLength
        {
            get
            {
                return edgeLength;
            }
            set
            {
                edgeLength = value;
            }
        }
        #endregion
        /// <summary>
        /// One edge object and index array are reused for every CanPass call, so one filter
        /// instance should not be shared across concurrent calls.
        /// </summary>
        private ITinEdge tinEdge = new TinEdgeClass();
        private int[] m_inx = new int[3];
        public bool CanPass(ITinElement pElement)
        {
            // If the Tin Element is not within the Data area return false.
            if (!pElement.IsInsideDataArea)
            {
                return false;
            }

            // If the Tin Element's data is not null return false.
            if (pElement.TagValue != 0)
            {
                return false;
            }

            // Edge indices come from the triangle at pElement.Index, so elements are treated as
            // triangles here.
            ITinAdvanced2 tin = (ITinAdvanced2)pElement.TheTin;
            tin.QueryTriangleEdgeIndices(pElement.Index, out m_inx[0], out m_inx[1], out m_inx[2]);
            for (int i = 0; i < 3; i++)
            {
                tin.QueryEdge(m_inx[i], tinEdge);
                // An edge exactly equal to EdgeLength still passes; the default of 6 is in the
                // TIN's length units.
                if (tinEdge.Length > edgeLength)
                {
                    return false;
                }
            }
            return true;

        }
    }
}
