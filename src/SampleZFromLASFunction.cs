/*
 * Samples z-values from a LAS dataset onto the vertices of input point or polyline features and
 * writes them as 3D features, working as a geoprocessing tool. ParameterInfo defines nine
 * parameters, and their order fixes the indices that Execute, UpdateMessages and UpdateParameters
 * read from the value array. Validate runs in three steps: UpdateParameters fills in a default
 * output, the framework's internal validation runs next, and then UpdateMessages adds its checks
 * on the LAS files and search distances. Execute opens the inputs, creates the output feature
 * class and calls SampleZ for every vertex. SampleZ widens a square search window over the point
 * cloud until it finds points, then reduces their z-values to a mean, minimum, maximum or nearest
 * value. One envelope and one point buffer are created per Execute run and shared by all of its
 * SampleZ calls.
 */
using      System;
using      System.Reflection;
using      System.IO;
using      System.Runtime.InteropServices;

using      ESRI.ArcGIS.Carto;
using      ESRI.ArcGIS.Geodatabase;
using      ESRI.ArcGIS.Geometry;
using      ESRI.ArcGIS.Geoprocessing;
using      ESRI.ArcGIS.DataSourcesFile;
using      ESRI.ArcGIS.DataSourcesGDB;
using      ESRI.ArcGIS.DataSourcesRaster;
using      ESRI.ArcGIS.esriSystem;
using      ESRI.ArcGIS.GeoDatabaseExtensions;
using dbUtilFunctions;

namespace DDDAnalystSampleTools
{
    /// <summary>
    /// Geoprocessing function object whose IGPFunction2 members are called by the framework. Every
    /// member below works through the single GP utilities instance created in the constructor, and
    /// the parameter indices they use all depend on the order set in ParameterInfo.
    /// </summary>
    public class SampleZFromLASFunction : IGPFunction2
    {

        /// <summary>
        /// Created once per instance. It unpacks parameter values, opens datasets and layers,
        /// deletes and checks existing outputs, validates and sets messages for every method in
        /// this class.
        /// </summary>
        IGPUtilities m_GPUtilities;
        /// <summary>
        /// Passed to the function factory in FullName and, through Name, to
        /// GenerateDefaultOutputValue, so it must match the name under which the factory knows this
        /// tool.
        /// </summary>
        string m_ToolName = "SampleZFromLAS";
        /// <summary>
        /// Only a file name; MetadataFile joins it to the folder of the executing assembly.
        /// </summary>
        string m_metadatafile = "SampleZFromLAS.xml";

        /// <summary>
        /// Filled from ParameterInfo on the first Validate call and reused on later calls, so the
        /// parameter array is built only once per instance.
        /// </summary>
        IArray m_Parameters;

        #region Constructor

        /// <summary>
        /// The GP utilities object must exist before any other member runs, because all of them
        /// dereference it without a null check.
        /// </summary>
        public SampleZFromLASFunction()
        {
            m_GPUtilities = (IGPUtilities)new GPUtilitiesClass();

        }

        #endregion

        #region IGPFunction Members
        /// <summary>
        /// The dialog (UID object) that will be brought up to collect the inputs for this tool.
        /// </summary>
        public UID DialogCLSID
        { 
            get { return null; }
        }

        /// <summary>
        /// The name of the tool that will appear in ArcToolbox
        /// </summary>
        public string DisplayName 
        {
            get { return "Sample Z From LAS"; }
        }

        /// <summary>
        /// Excutes the GPFuntion using the supplied paramters
        /// </summary>
        /// <param name="paramvalues">The paramters that were used to execute this tool</param>
        /// <param name="TrackCancel">A track cancel delegate used to determine if the tool should be canceled</param>
        /// <param name="envMgr">The environment delegate</param>
        /// <param name="Messages">Any messages that occured during execution</param>

        public void Execute(IArray paramvalues, ITrackCancel TrackCancel, IGPEnvironmentManager envMgr, IGPMessages Messages)
        {
            //------------------------------------------------
            //  Process the parameters
            //
            IGPParameter inFeaturesParam = (IGPParameter)paramvalues.get_Element(0);
            // Indices 0 to 8 follow the order in which ParameterInfo adds its parameters. If a
            // parameter is inserted or moved there, every get_Element index here, in
            // UpdateMessages and in UpdateParameters has to move with it.
            IGPValue inFeaturesValue = m_GPUtilities.UnpackGPValue(inFeaturesParam);
            IGPParameter inLasParam = (IGPParameter)paramvalues.get_Element(1);
            IGPValue inLasValue = m_GPUtilities.UnpackGPValue(inLasParam);
            IGPParameter outFCParam = (IGPParameter)paramvalues.get_Element(2);
            IGPValue outFCValue = m_GPUtilities.UnpackGPValue(outFCParam);
            IGPParameter searchDistParam = (IGPParameter)paramvalues.get_Element(3);
            IGPValue searchDistValue = m_GPUtilities.UnpackGPValue(searchDistParam);
            IGPParameter maxSearchDistParam = (IGPParameter)paramvalues.get_Element(4);
            IGPValue maxSearchDistValue = m_GPUtilities.UnpackGPValue(maxSearchDistParam);
            IGPParameter searchIncrParam = (IGPParameter)paramvalues.get_Element(5);
            IGPValue searchIncrValue = m_GPUtilities.UnpackGPValue(searchIncrParam);
            IGPParameter usrNoDataZParam = (IGPParameter)paramvalues.get_Element(6);
            IGPValue usrNoDataZValue = m_GPUtilities.UnpackGPValue(usrNoDataZParam);
            IGPParameter sampleMethodParam = (IGPParameter)paramvalues.get_Element(7);
            IGPValue sampleMethodValue = m_GPUtilities.UnpackGPValue(sampleMethodParam);
            IGPParameter mapSampDistParam = (IGPParameter)paramvalues.get_Element(8);
            IGPValue mapSampDistValue = m_GPUtilities.UnpackGPValue(mapSampDistParam);

            IFeatureClass inFC;
            ILasDataset pcLASDataset;
            ILasFilter lasFilter = null;
            IEnvelope filterAOI = new EnvelopeClass();
            IQueryFilter queryFilter = null;
            IGPEnvironment extentEnv = null;
            IGPExtent gpExtent = null;
            IEnvelope envExtent = null;
            IEnvelope processExtent = null;
            esriGPExtentEnum extentType;
            IGPValue extentValue = null;
            IProgressor progressor = null;
            // arraySize is the largest batch the LAS point enumerator is asked to return, and
            // points is the one buffer it fills. Both are handed to every SampleZ call, so the
            // buffer length must never drop below arraySize.
            int arraySize = 5000;
            int sampleMethodInt = 1;
            WKSPointZ[] points = new WKSPointZ[arraySize];

            // A negative value marks an optional distance as unset. SampleZ does no widening when
            // the increment is zero or less, and lines are densified only when mapSamplingDist is
            // above zero.
            double searchDist = -1.0;
            double maxSearchDist = -1.0;
            double searchDistIncr = -1.0;
            // usrNoDataZ applies only once usrNoDataZSet is true. Without a user value, an
            // unsampled vertex causes its feature to be skipped; -9999 is never written.
            double usrNoDataZ = -9999.0;
            double mapSamplingDist = -1.0;

            bool usrNoDataZSet = false;

            try
            {
                // Open the input features either as a feature class or as a layer.
                if (inFeaturesValue is ESRI.ArcGIS.Geodatabase.DEFeatureClass) {
                    // A catalog feature class comes without a query filter, so queryFilter stays
                    // null and both FeatureCount and Search later cover every row. A layer
                    // supplies its own filter, and the same filter drives both calls.
                    inFC = (IFeatureClass)m_GPUtilities.OpenDataset(inFeaturesValue);
                } else {
                    m_GPUtilities.DecodeFeatureLayer(inFeaturesValue, out inFC, out queryFilter);
                }

                // Open the LAS Dataset either directly or through its layer.
                if (inLasValue is ESRI.ArcGIS.DataSourcesFile.DELasDataset) {
                    // A dataset opened directly gets a fresh filter with no restriction other than
                    // the area of interest that SampleZ sets for each vertex.
                    pcLASDataset = (ILasDataset)m_GPUtilities.OpenDataset(inLasValue);
                    lasFilter =  new LasFilterClass();
                } else {
                  ILasDatasetLayer mylasLayer;
                  mylasLayer = (ILasDatasetLayer)m_GPUtilities.DecodeLayer(inLasValue);
                  pcLASDataset = mylasLayer.Dataset;
                  // The layer's filter is cloned, so setting AreaOfInterest for every vertex
                  // changes the copy and not the layer's own filter.
                  lasFilter = mylasLayer.Filter.Clone() as ILasFilter;
                  // The mylasLayer object must be deleted when finished.
                  Marshal.ReleaseComObject(mylasLayer);
               }

              // The primary distance is required, so it is read without an emptiness check.
              searchDist = ((IGPDouble)searchDistValue).Value;
              if(!maxSearchDistParam.Value.IsEmpty() ){
                 maxSearchDist = ((IGPDouble)maxSearchDistValue).Value;
              } else {
                 // With no maximum, the maximum equals the primary distance. The widening loop in
                 // SampleZ then allows exactly one query at the starting window size, whatever the
                 // increment is.
                 maxSearchDist = searchDist;
              }
              if(!searchIncrParam.Value.IsEmpty() ){
                 searchDistIncr = ((IGPDouble)searchIncrValue).Value;
              }
              if(!usrNoDataZParam.Value.IsEmpty()){
               usrNoDataZ = ((IGPDouble)usrNoDataZValue).Value;
               usrNoDataZSet = true;
              }
              if(!sampleMethodParam.Value.IsEmpty() ){
                 // The method arrives as text from the coded-value domain, "1" to "4", which match
                 // the switch cases in SampleZ. If it is left empty, the mean method (1) stays in
                 // effect.
                 sampleMethodInt = Convert.ToInt32(sampleMethodValue.GetAsText());
              }
              if(!mapSampDistParam.Value.IsEmpty() ){
                 mapSamplingDist = ((IGPDouble)mapSampDistValue).Value;
              }

              // Read the processing extent from the environment.
              extentEnv = envMgr.FindEnvironment("extent");
              // Only two cases fill processExtent: an extent environment that is an explicit value
              // with non-empty text, or an envelope value for which GetExtent returns a geometry.
              // Every other setting leaves it null.
              extentValue = extentEnv.Value;
              if (extentValue is IGPExtent) {
                  gpExtent = (IGPExtent)extentValue;
                  envExtent = gpExtent.GetExtent(out extentType);
                  if (extentType == esriGPExtentEnum.esriGPExtentValue && !((IGPValue)gpExtent).GetAsText().Equals("")) {
                      processExtent = new EnvelopeClass();
                      processExtent.XMin = envExtent.XMin;
                      processExtent.XMax = envExtent.XMax;
                      processExtent.YMin = envExtent.YMin;
                      processExtent.YMax = envExtent.YMax;
                  }
              } else if (extentValue is GPEnvelope) {
                  IEnvelope valueExtent;
                  esriGPExtentEnum valueExtentType;
                  valueExtent = ((IGPUtilities2)m_GPUtilities).GetExtent(extentValue, out valueExtentType);
                  if (valueExtent != null) {
                      processExtent = new EnvelopeClass();
                      processExtent.XMin = valueExtent.XMin;
                      processExtent.XMax = valueExtent.XMax;
                      processExtent.YMin = valueExtent.YMin;
                      processExtent.YMax = valueExtent.YMax;
                  }
              }

              // Replace the output feature class if it already exists.
              if (m_GPUtilities.Exists(outFCValue)) {
                  m_GPUtilities.Delete(outFCValue);
              }

              IDataElement outElement = outFCValue as IDataElement;
              string outName = outElement.Name;
              // The catalog path is turned into a feature class name. Its workspace name is opened
              // to get the workspace that will hold the output.
              IFeatureClassName outFCName = (IFeatureClassName)((IGPUtilities)new GPUtilitiesClass()).CreateFeatureClassName(outElement.CatalogPath);
              IFeatureWorkspace outWorkspace = (IFeatureWorkspace)((IName)((IDatasetName)outFCName).WorkspaceName).Open();
              ISpatialReference inSpatialRef = ((IGeoDataset)inFC).SpatialReference;

              dbUtil dbUtility = new dbUtil();
              // A null feature dataset name means the output sits directly in the workspace. That
              // branch passes the input's spatial reference explicitly, while the feature-dataset
              // branch passes none. Both copy the input's shape type.
              if (outFCName.FeatureDatasetName == null) {
                  dbUtility.CreateFeatureClassWS(outWorkspace, outName, inFC.ShapeType, false, true, inSpatialRef, -1.0);
              } else {
                  IFeatureDataset outDataset = (IFeatureDataset)((IName)outFCName.FeatureDatasetName).Open();
                  dbUtility.CreateFeatureClassDS(outDataset, outName, inFC.ShapeType, false, true, -1.0);
              }

              // The class just created is reopened by name, to get the insert cursor and feature
              // buffer used in the loop.
              IFeatureClass outFC = outWorkspace.OpenFeatureClass(outName);
              // One buffered insert cursor and one feature buffer serve every output feature. Only
              // the buffer's Shape is reassigned before each InsertFeature call.
              IFeatureCursor insertCursor = outFC.Insert(true);
              IFeatureBuffer featureBuffer = outFC.CreateFeatureBuffer();
              IFeatureClassLoad featureClassLoad = null;
              // Load-only mode is switched on only when the output supports IFeatureClassLoad, and
              // it is switched off again after the loop ends.
              if (outFC is IFeatureClassLoad) {
                  featureClassLoad = (IFeatureClassLoad)outFC;
                  featureClassLoad.LoadOnlyMode = true;
              }

              // The range equals the number of features the same filter returns. The loop steps
              // once per feature, skipped features included, so the bar reaches its end when every
              // feature has been visited.
              progressor = TrackCancel.Progressor;
              ((IStepProgressor)progressor).StepValue = 1;
              ((IStepProgressor)progressor).MaxRange = inFC.FeatureCount(queryFilter);
              progressor.Show();

              ILasPointCloud pointCloud = (ILasPointCloud)pcLASDataset;
              // A square with half-width searchDist, centred on the origin. SampleZ recentres it
              // on each vertex. For searchDist 5 the envelope is (-5,-5) to (5,5), with width 10.
              filterAOI.PutCoords(-searchDist, -searchDist, searchDist, searchDist);

              // Set when any feature is dropped, so that a single warning is issued after the loop
              // rather than one per feature.
              bool featuresSkipped = false;
              IFeatureCursor searchCursor = inFC.Search(queryFilter, false);
              IFeature inFeature = searchCursor.NextFeature();
              IPoint pt = null;
              IPointCollection outPoints = null;
              bool sampled = false;

              while (inFeature != null) {
                  // Any shape type other than polyline is handled as a point. The input domain
                  // admits only those two geometry types.
                  if (inFC.ShapeType == esriGeometryType.esriGeometryPolyline) {
                      // Sample a z-value at each vertex of the line.
                      IPointCollection inPoints = (IPointCollection)inFeature.Shape;
                      // Densify adds vertices so that no segment is longer than the interval,
                      // which gives more sample positions along long segments. With the interval
                      // unset (-1), only the existing vertices are sampled.
                      if (mapSamplingDist > 0.0) {
                          ((IPolycurve)inPoints).Densify(mapSamplingDist, 0.0);
                      }
                      // A new Z-aware polyline is built for each feature to receive the sampled
                      // vertices. Without Z-awareness the z-values written by SampleZ would not be
                      // kept in the output shape.
                      outPoints = new PolylineClass();
                      ((IZAware)outPoints).ZAware = true;
                      sampled = true;
                      for (int i = 0; i < inPoints.PointCount; i++) {
                          pt = inPoints.get_Point(i);
                          // On success, SampleZ writes the z-value straight into pt. On failure
                          // pt.Z is left as it was, unless the no-data value is applied below.
                          if (!SampleZ(pt, pointCloud, lasFilter, filterAOI, searchDist, maxSearchDist,
                                       searchDistIncr, arraySize, points, sampleMethodInt)) {
                              if (usrNoDataZSet) {
                                  pt.Z = usrNoDataZ;
                              } else {
                                  // Without a no-data value, a single unsampled vertex drops the
                                  // whole line. The vertex loop stops, and the partly built
                                  // outPoints is never inserted.
                                  sampled = false;
                                  break;
                              }
                          }
                          // Passing Type.Missing for both positions appends the point at the end
                          // of the collection, which keeps the input vertex order.
                          object before = Type.Missing;
                          object after = Type.Missing;
                          outPoints.AddPoint(pt, ref before, ref after);
                      }
                  } else {
                      // Sample a z-value for the point.
                      sampled = true;
                      // The feature's own point is made Z-aware so that SampleZ can store a
                      // z-value on it. That same object then becomes the output shape.
                      pt = (IPoint)inFeature.Shape;
                      ((IZAware)pt).ZAware = true;
                      if (!SampleZ(pt, pointCloud, lasFilter, filterAOI, searchDist, maxSearchDist,
                                   searchDistIncr, arraySize, points, sampleMethodInt)) {
                          if (usrNoDataZSet) {
                              pt.Z = usrNoDataZ;
                          } else {
                              sampled = false;
                          }
                      }
                  }

                  // The output shape is chosen by the same shape-type test as the sampling branch
                  // above, so outPoints is used only for polylines.
                  if (sampled) {
                      if (inFC.ShapeType == esriGeometryType.esriGeometryPolyline) {
                          featureBuffer.Shape = (IGeometry)outPoints;
                      } else {
                          featureBuffer.Shape = pt;
                      }
                      insertCursor.InsertFeature(featureBuffer);
                  } else {
                      featuresSkipped = true;
                  }

                  progressor.Step();
                  // Cancellation is checked after each feature's progress step. On cancel the loop
                  // ends, but load-only mode is still reset and the warning and releases below
                  // still run.
                  if (!TrackCancel.Continue()) {
                      break;
                  }
                  inFeature = searchCursor.NextFeature();
              }

              if (featureClassLoad != null) {
                  featureClassLoad.LoadOnlyMode = false;
              }

              if (featuresSkipped) {
                  Messages.AddWarning("One or more features skipped. Unable to find LAS points within search distance of a vertex.");
              }

              // Releases the COM objects obtained in the try body on the success path. The finally
              // block releases the remaining ones whether or not an exception occurs.
              Marshal.ReleaseComObject(searchCursor);
              Marshal.ReleaseComObject(inFC);
              Marshal.ReleaseComObject(featureBuffer);
              Marshal.ReleaseComObject(insertCursor);
              Marshal.ReleaseComObject(outFC);
              Marshal.ReleaseComObject(outWorkspace);
              return;
    } // try
    catch(Exception caughtException){
      // The exception text is recorded as error 100. The exception thrown next carries no message
      // of its own, so the text reaches the user only through Messages.
      Messages.AddError(100, caughtException.Message);
      throw new Exception();
    }
    finally {
         //
         // The IGPFunction.Execute method must release any ArcObject
         // that is created in the body of the method.
         //
		  if (queryFilter   != null) Marshal.ReleaseComObject(queryFilter);
		  // Any of these may still be null if an exception occurs early, hence a separate check
		  // before each release.
		  if (progressor    != null) Marshal.ReleaseComObject(progressor);
		  if (extentEnv     != null) Marshal.ReleaseComObject(extentEnv);
		  if (gpExtent      != null) Marshal.ReleaseComObject(gpExtent);
		  if (envExtent     != null) Marshal.ReleaseComObject(envExtent);
		  if (processExtent != null) Marshal.ReleaseComObject(processExtent);
    }
  } //   execute

		/// <summary>
		/// Returns true and sets pt.Z when at least one LAS point lies inside the final search
		/// window around pt. Otherwise it returns false and leaves pt.Z unchanged. filterAOI,
		/// lasFilter and points are shared with Execute: the envelope is recentred, possibly
		/// widened, and then restored to the primary size before the method returns.
		/// </summary>
		public bool SampleZ(IPoint pt, ILasPointCloud pointCloud, ILasFilter lasFilter, IEnvelope filterAOI,
	                         double searchDist, double maxSearchDist, double searchDistIncr, int arraySize,
                             WKSPointZ[] points, int zMethod) 
		{
			// CenterAt moves the envelope and keeps its size, so the window starts at whatever
			// size it entered with. The reset after the widening loop makes that the primary size
			// for the next call.
			filterAOI.CenterAt(pt);
			lasFilter.AreaOfInterest = filterAOI;

			//  Expand the search area by the increment until points are found
			//   or the max search distance is reached.
			//
			IEnumLasPoint lasPoints = null;
			int pointCount = 0;   
			// Each widening moves both sides out by the increment, adding twice the increment to
			// the width. Trace with searchDist 1, max 3 and increment 1: widths 2, 4 and 6 are
			// queried in turn, and at width 8 the condition fails. If twice the maximum is below
			// the starting width, no query runs at all, pointCount stays 0 and the method returns
			// false.
			while ((pointCount == 0) && (filterAOI.Width <= maxSearchDist * 2)) 
			{
				// A new enumerator is made for each window size. The one from the last query is
				// the one the batch loop below keeps reading from.
				lasPoints = pointCloud.GetLasPoints(null, lasFilter, 1, 1);
				// The first batch of up to arraySize points is written into the shared buffer from
				// index 0, and pointCount receives how many were filled.
				lasPoints.Next(arraySize, out pointCount, out points[0], null, null, null);
				// The loop stops as soon as a batch holds points. With no positive increment, it
				// stops after the single first query, found or not.
				if (pointCount > 0 || searchDistIncr <= 0) break;

				filterAOI.XMin = filterAOI.XMin - searchDistIncr;				
				filterAOI.YMin = filterAOI.YMin - searchDistIncr;
				filterAOI.XMax = filterAOI.XMax + searchDistIncr;
				filterAOI.YMax = filterAOI.YMax + searchDistIncr;
				lasFilter.AreaOfInterest = filterAOI;

			}

			// Restores the starting size only if widening took place. The next call's CenterAt
			// then positions it at the primary search distance.
			if (filterAOI.Width > searchDist * 2)
			{
				filterAOI.PutCoords(-searchDist, -searchDist, searchDist, searchDist);
			}

			//  Read the filtered points in batches until none are returned.
			//
			int totalPoints = 0;
			double zTotal = 0;
			// The start values are replaced by the first point's z whenever that z lies between
			// them. zNearest and nearestDist are used only by method 4.
			double zMin = 999999999;
			double zMax = -999999999;
			double zNearest = 0;
			double nearestDist = 999999999;
			// The first batch was already read by the widening loop. Each pass folds the current
			// batch into the totals and then refills the same buffer, until a call returns zero
			// points.
			while (pointCount > 0) 
			{
				totalPoints = totalPoints + pointCount;
				for(int i = 0; i < pointCount; i++)
				{
					double pointZ = points[i].Z;
					zTotal = zTotal + pointZ;
					if (pointZ < zMin) zMin = pointZ;
					if (pointZ > zMax) zMax = pointZ;

					// Squared planar distances are compared, which keeps the same order as true
					// distances without a square root. Because the test is strict, ties keep the
					// earliest point read.
					if (zMethod == 4)
					{
						WKSPointZ thisPt = points[i];
						double newDist = Math.Pow((pt.X - thisPt.X), 2) + Math.Pow((pt.Y - thisPt.Y), 2);
						if (newDist < nearestDist)
						{
							nearestDist = newDist;
							zNearest = pointZ;
						}
					}

				}
				lasPoints.Next(arraySize, out pointCount, out points[0], 
					null, null, null);
			}

			// Example with z-values 10, 12 and 17: mean gives 13, min gives 10, max gives 17, and
			// nearest takes the z of the point closest in X and Y. A method code outside 1 to 4
			// leaves pt.Z unchanged but still returns true.
			if (totalPoints > 0)
			{
				switch (zMethod)
				{
					case 1:
						pt.Z = zTotal / totalPoints;
						break;
					case 2:
						pt.Z = zMin;
						break;
					case 3:  
						pt.Z = zMax;
						break;
					case 4:
						pt.Z = zNearest;
						break;
				}
				return true;
			}
			else 
			{
				return false;
			}
		}

        /// <summary>
        /// Defines the ToolName as it will appear within the Geoprocessing Framework
        /// </summary>
        public IName FullName
        {
            get
            {
                // The factory is asked for the name registered under m_ToolName, and the result is
                // returned as an IName.
                IGPFunctionFactory functionFactory = new DDDAnalystSampleToolsFunctionFactory() as IGPFunctionFactory;
                return ((IName)(functionFactory.GetFunctionName(m_ToolName)));
            }
        }

        /// <summary>
        /// Used to retrieve the symbology to be associated with the output param value.
        /// </summary>
        /// <param name="pParam"></param>
        /// <returns></returns>
        public object GetRenderer(IGPParameter pParam)
        {
            
            return null;
        }

        /// <summary>
        /// The context used to locate the help topic (used in conjunction with HelpFile above).
        /// </summary>
        public int HelpContext
        {
            get { return 0; }
        }

        /// <summary>
        /// The .chm or xml file to used for the tool help (the xml file that contains help links...).
        /// </summary>
        public string HelpFile
        {
            get { return null; }
        }

        /// <summary>
        /// Determines if the tool is licensed to execute.
        /// </summary>
        /// <returns></returns>
       
        public bool IsLicensed()
        {
            // License is ESRI 3D Analyst.
            bool esri3DLicensed = false;
            // Each product below is tested against this status, so only an extension reported as
            // available counts.
            esriLicenseStatus licenseStatus = esriLicenseStatus.esriLicenseAvailable;
            // Tries products in a fixed order: Advanced, Standard, Basic, Engine, EngineGeoDB,
            // ArcServer. The first product for which 3D Analyst is available is initialized and
            // the extension is checked out. If none qualifies, nothing is initialized and false is
            // returned. Every call creates a new AoInitialize object and repeats the checks.
            IAoInitialize aoInitialize = new AoInitializeClass();

            if (aoInitialize.IsExtensionCodeAvailable(esriLicenseProductCode.esriLicenseProductCodeAdvanced,
                esriLicenseExtensionCode.esriLicenseExtensionCode3DAnalyst) == licenseStatus)
            {
                aoInitialize.Initialize(esriLicenseProductCode.esriLicenseProductCodeAdvanced);
                aoInitialize.CheckOutExtension(esriLicenseExtensionCode.esriLicenseExtensionCode3DAnalyst);
                esri3DLicensed = true;

            }
            else if (aoInitialize.IsExtensionCodeAvailable(esriLicenseProductCode.esriLicenseProductCodeStandard, 
              esriLicenseExtensionCode.esriLicenseExtensionCode3DAnalyst) == licenseStatus)
            {
               aoInitialize.Initialize(esriLicenseProductCode.esriLicenseProductCodeStandard);
               aoInitialize.CheckOutExtension(esriLicenseExtensionCode.esriLicenseExtensionCode3DAnalyst);
               esri3DLicensed = true;

            }
            else if (aoInitialize.IsExtensionCodeAvailable(esriLicenseProductCode.esriLicenseProductCodeBasic, 
              esriLicenseExtensionCode.esriLicenseExtensionCode3DAnalyst) == licenseStatus)
            {
               aoInitialize.Initialize(esriLicenseProductCode.esriLicenseProductCodeBasic);
               aoInitialize.CheckOutExtension(esriLicenseExtensionCode.esriLicenseExtensionCode3DAnalyst);
               esri3DLicensed = true;
            }
            else if (aoInitialize.IsExtensionCodeAvailable(esriLicenseProductCode.esriLicenseProductCodeEngine, 
              esriLicenseExtensionCode.esriLicenseExtensionCode3DAnalyst) == licenseStatus)
            {
               aoInitialize.Initialize(esriLicenseProductCode.esriLicenseProductCodeEngine);
               aoInitialize.CheckOutExtension(esriLicenseExtensionCode.esriLicenseExtensionCode3DAnalyst);
               esri3DLicensed = true;
            }
            else if (aoInitialize.IsExtensionCodeAvailable(esriLicenseProductCode.esriLicenseProductCodeEngineGeoDB, 
              esriLicenseExtensionCode.esriLicenseExtensionCode3DAnalyst) == licenseStatus)
            {
               aoInitialize.Initialize(esriLicenseProductCode.esriLicenseProductCodeEngineGeoDB);
               aoInitialize.CheckOutExtension(esriLicenseExtensionCode.esriLicenseExtensionCode3DAnalyst);
               esri3DLicensed = true;
            }
            else if (aoInitialize.IsExtensionCodeAvailable(esriLicenseProductCode.esriLicenseProductCodeArcServer, 
              esriLicenseExtensionCode.esriLicenseExtensionCode3DAnalyst) == licenseStatus)
            {
               aoInitialize.Initialize(esriLicenseProductCode.esriLicenseProductCodeArcServer);
               aoInitialize.CheckOutExtension(esriLicenseExtensionCode.esriLicenseExtensionCode3DAnalyst);
               esri3DLicensed = true;
            }
            return esri3DLicensed;
        }

        /// <summary>
        /// The metadata file associated with the tool.  
        /// </summary>
        public string MetadataFile
        {
            get
            {
                // The metadata file is expected in the same folder as the assembly that contains
                // this class.
                return System.IO.Path.Combine(System.IO.Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location),
                    m_metadatafile);
            }
        }

        /// <summary>
        /// The name of the tool inside of your toolbox
        /// </summary>
        public string Name
        {
            get
            {
                return m_ToolName;
            }
        }

   /// <summary>
   /// The array of parameters to be used with this tool.
   /// </summary>
   public IArray ParameterInfo {
        get{
            // A new array is built on every get. Validate keeps the first one in m_Parameters.
            IArray parameterArray = new ESRI.ArcGIS.esriSystem.ArrayClass();

            // First parameter - input point or line features.
            //
            ESRI.ArcGIS.Geoprocessing.IGPParameterEdit3 iGPParameterEdit3 = new ESRI.ArcGIS.Geoprocessing.GPParameterClass();
            iGPParameterEdit3.DataType = (IGPDataType)new GPFeatureLayerTypeClass();
            iGPParameterEdit3.Value = (ESRI.ArcGIS.Geodatabase.IGPValue)new GPFeatureLayerClass();
            iGPParameterEdit3.Direction = ESRI.ArcGIS.Geoprocessing.esriGPParameterDirection.esriGPParameterDirectionInput;
            iGPParameterEdit3.DisplayName = "Input Features";
            iGPParameterEdit3.Name = "input_features";
            iGPParameterEdit3.ParameterType = ESRI.ArcGIS.Geoprocessing.esriGPParameterType.esriGPParameterTypeRequired;

            //  Set up and attach a domain for the input features:
            //
            ESRI.ArcGIS.Geoprocessing.IGPFeatureClassDomain iGPFeatureClassDomain = new GPFeatureClassDomainClass();
            // Only simple features with point or polyline geometry are accepted, matching the two
            // sampling branches in Execute.
            iGPFeatureClassDomain.AddFeatureType(ESRI.ArcGIS.Geodatabase.esriFeatureType.esriFTSimple);
            iGPFeatureClassDomain.AddType(ESRI.ArcGIS.Geometry.esriGeometryType.esriGeometryPoint);
            iGPFeatureClassDomain.AddType(ESRI.ArcGIS.Geometry.esriGeometryType.esriGeometryPolyline);
            iGPParameterEdit3.Domain = iGPFeatureClassDomain as ESRI.ArcGIS.Geodatabase.IGPDomain;

            parameterArray.Add(iGPParameterEdit3);

            //---------------------------------------
            //  Second parameter - Input LAS Dataset
            //
            ESRI.ArcGIS.Geoprocessing.IGPParameterEdit3 iGPParameterEdit4 = new ESRI.ArcGIS.Geoprocessing.GPParameterClass();
            // The type is a LAS dataset layer. Execute and UpdateMessages both handle the value
            // either as a dataset element or as a layer.
            iGPParameterEdit4.DataType = (IGPDataType)new GPLasDatasetLayerTypeClass();
            iGPParameterEdit4.Value = (ESRI.ArcGIS.Geodatabase.IGPValue)new GPLasDatasetLayerClass();
            iGPParameterEdit4.Direction = ESRI.ArcGIS.Geoprocessing.esriGPParameterDirection.esriGPParameterDirectionInput;
            iGPParameterEdit4.DisplayName = "Input LAS Dataset";
            iGPParameterEdit4.Name = "input_las_dataset";
            iGPParameterEdit4.ParameterType = ESRI.ArcGIS.Geoprocessing.esriGPParameterType.esriGPParameterTypeRequired;
            parameterArray.Add(iGPParameterEdit4);

            //---------------------------------------------------
            // Third parameter - output 3D feature class
            //
            ESRI.ArcGIS.Geoprocessing.IGPParameterEdit3 iGPParameterEdit5 = new ESRI.ArcGIS.Geoprocessing.GPParameterClass();
            // The output starts with no value. UpdateParameters supplies a default while the user
            // has neither set nor changed it.
            iGPParameterEdit5.DataType = (IGPDataType)new DEFeatureClassTypeClass();
            iGPParameterEdit5.Direction = ESRI.ArcGIS.Geoprocessing.esriGPParameterDirection.esriGPParameterDirectionOutput;
            iGPParameterEdit5.DisplayName = "Output 3D Line Feature Class";
            iGPParameterEdit5.Name = "output_3d_lines";
            iGPParameterEdit5.ParameterType = esriGPParameterType.esriGPParameterTypeRequired;
            parameterArray.Add(iGPParameterEdit5);

            //----------------------------------
            // Fourth parameter - search distance
            //
            ESRI.ArcGIS.Geoprocessing.IGPParameterEdit3 iGPParameterEdit6 = new ESRI.ArcGIS.Geoprocessing.GPParameterClass();
            iGPParameterEdit6.DataType = (IGPDataType)new GPDoubleTypeClass();    
            iGPParameterEdit6.Value = (ESRI.ArcGIS.Geodatabase.IGPValue)new GPDoubleClass();  
            iGPParameterEdit6.Direction = esriGPParameterDirection.esriGPParameterDirectionInput;
            iGPParameterEdit6.DisplayName = "Primary Search Distance";
            iGPParameterEdit6.Name = "search_distance";
            iGPParameterEdit6.ParameterType = ESRI.ArcGIS.Geoprocessing.esriGPParameterType.esriGPParameterTypeRequired;
            //
            // Set up a domain for the distance
            //
            ESRI.ArcGIS.Geodatabase.IGPDomain pdomain3 = new ESRI.ArcGIS.Geoprocessing.GPNumericDomainClass();
            ((IGPNumericDomain)pdomain3).LowLimit  = 0.0;
            ((IGPNumericDomain)pdomain3).LowLimitInclusive  = false;
            iGPParameterEdit6.Domain = pdomain3;
            parameterArray.Add(iGPParameterEdit6);

            //------------------------------------------------
            // Fifth parameter - MAXIMUM search distance
            //
            ESRI.ArcGIS.Geoprocessing.IGPParameterEdit3 iGPParameterEdit7 = new ESRI.ArcGIS.Geoprocessing.GPParameterClass();
            iGPParameterEdit7.DataType = (IGPDataType)new GPDoubleTypeClass();
            iGPParameterEdit7.Value = (ESRI.ArcGIS.Geodatabase.IGPValue)new GPDoubleClass();
            iGPParameterEdit7.Direction = ESRI.ArcGIS.Geoprocessing.esriGPParameterDirection.esriGPParameterDirectionInput;
            iGPParameterEdit7.DisplayName = "Maximum Search Distance";
            iGPParameterEdit7.Name = "max_search_distance";
            iGPParameterEdit7.ParameterType = ESRI.ArcGIS.Geoprocessing.esriGPParameterType.esriGPParameterTypeOptional;
            ((IGPNumericDomain)pdomain3).LowLimit = 0.0;
            ((IGPNumericDomain)pdomain3).LowLimitInclusive = false;
            iGPParameterEdit7.Domain = pdomain3;
            parameterArray.Add(iGPParameterEdit7);

            //--------------------------------------------------
            // Sixth parameter - search distance increment
            //
            ESRI.ArcGIS.Geoprocessing.IGPParameterEdit3 iGPParameterEdit8 = new ESRI.ArcGIS.Geoprocessing.GPParameterClass();
            iGPParameterEdit8.DataType = (IGPDataType)new GPDoubleTypeClass();
            iGPParameterEdit8.Value = (ESRI.ArcGIS.Geodatabase.IGPValue)new GPDoubleClass();
            iGPParameterEdit8.Direction = ESRI.ArcGIS.Geoprocessing.esriGPParameterDirection.esriGPParameterDirectionInput;
            iGPParameterEdit8.DisplayName = "Search Distance Increment";
            iGPParameterEdit8.Name = "search_distance_increment";
            iGPParameterEdit8.ParameterType = ESRI.ArcGIS.Geoprocessing.esriGPParameterType.esriGPParameterTypeOptional;
            ((IGPNumericDomain)pdomain3).LowLimit = 0.0;
            ((IGPNumericDomain)pdomain3).LowLimitInclusive = false;
            iGPParameterEdit8.Domain = pdomain3;
            parameterArray.Add(iGPParameterEdit8);

            //---------------------------------------
            // Seventh parameter - no data z value
            //
            ESRI.ArcGIS.Geoprocessing.IGPParameterEdit3 iGPParameterEdit9 = new ESRI.ArcGIS.Geoprocessing.GPParameterClass();
            iGPParameterEdit9.DataType = (IGPDataType)new GPDoubleTypeClass();
            iGPParameterEdit9.Value = (ESRI.ArcGIS.Geodatabase.IGPValue)new GPDoubleClass();
            iGPParameterEdit9.Direction = ESRI.ArcGIS.Geoprocessing.esriGPParameterDirection.esriGPParameterDirectionInput;
            iGPParameterEdit9.DisplayName = "Nodata Z";
            iGPParameterEdit9.Name = "nodata_z";
            iGPParameterEdit9.ParameterType = ESRI.ArcGIS.Geoprocessing.esriGPParameterType.esriGPParameterTypeOptional;
            // No domain is attached, so any double, negative values included, is accepted as the
            // no-data z.
            parameterArray.Add(iGPParameterEdit9);

            //--------------------------------------------
            // Eighth parameter - sample method
            // Set up a domain for the optional method.
            ESRI.ArcGIS.Geodatabase.IGPCodedValueDomain pdomain4 = new ESRI.ArcGIS.Geoprocessing.GPCodedValueDomainClass();
            // The codes are strings that Execute converts with Convert.ToInt32 and SampleZ
            // switches on. Changing a code here means changing the matching switch case.
            pdomain4.AddStringCode("1", "Mean");
            pdomain4.AddStringCode("2", "Min");
            pdomain4.AddStringCode("3", "Max");
            pdomain4.AddStringCode("4", "Nearest");

            ESRI.ArcGIS.Geoprocessing.IGPParameterEdit3 iGPParameterEdit10 = new ESRI.ArcGIS.Geoprocessing.GPParameterClass();
            iGPParameterEdit10.DataType = (IGPDataType)new GPVariantTypeClass();
            iGPParameterEdit10.Domain = (ESRI.ArcGIS.Geodatabase.IGPDomain)pdomain4;
            // The default is the first coded value, "1" (Mean). This matches the default Execute
            // uses when the parameter is empty.
            iGPParameterEdit10.Value = pdomain4.get_Value(0);
            iGPParameterEdit10.Direction = ESRI.ArcGIS.Geoprocessing.esriGPParameterDirection.esriGPParameterDirectionInput;
            iGPParameterEdit10.DisplayName = "Method";
            iGPParameterEdit10.Name = "method";
            iGPParameterEdit10.ParameterType = ESRI.ArcGIS.Geoprocessing.esriGPParameterType.esriGPParameterTypeOptional;
            parameterArray.Add(iGPParameterEdit10);

            //----------------------------------
            // Ninth parameter - line sample interval
            //
            ESRI.ArcGIS.Geoprocessing.IGPParameterEdit3 iGPParameterEdit11 = new ESRI.ArcGIS.Geoprocessing.GPParameterClass();
            // The densify interval is used only for polyline input. Execute ignores it for point
            // features.
            iGPParameterEdit11.DataType = (IGPDataType)new GPDoubleTypeClass();
            iGPParameterEdit11.Value = (ESRI.ArcGIS.Geodatabase.IGPValue)new GPDoubleClass ();
            iGPParameterEdit11.Direction = ESRI.ArcGIS.Geoprocessing.esriGPParameterDirection.esriGPParameterDirectionInput;
            iGPParameterEdit11.DisplayName = "Line Sample Interval";
            iGPParameterEdit11.Name = "line_sample_interval";
            iGPParameterEdit11.ParameterType = ESRI.ArcGIS.Geoprocessing.esriGPParameterType.esriGPParameterTypeOptional;
            ((IGPNumericDomain)pdomain3).LowLimit = 0.0;
            ((IGPNumericDomain)pdomain3).LowLimitInclusive = false;
            iGPParameterEdit11.Domain = pdomain3;
            parameterArray.Add(iGPParameterEdit11);

             return parameterArray;
        }
   }
  

   /// <summary>
   /// If any of the parameters on your dialog require custom messaging (other than the standard
   /// null check for required values) then put that code here.
   /// </summary>
   /// <param name="paramvalues"></param>
   /// <param name="pEnvMgr"></param>
   /// <param name="Messages"></param>
   public void UpdateMessages (IArray paramvalues, IGPEnvironmentManager pEnvMgr, IGPMessages Messages)
   {
      // Any exception in these checks is swallowed, so validation goes on with whatever messages
      // were set before the failure.
      try { 
      //
      // Error check the las Dataset
      //
      IGPParameter lasParam = (IGPParameter)paramvalues.get_Element(1);

      // The LAS files are checked only when the parameter has been altered, so an unchanged
      // dataset is not reopened on every validation pass.
      if (lasParam.Altered)
      {
        ILasDataset lasDataset;
        IGPValue gPValue = m_GPUtilities.UnpackGPValue(lasParam);
        //
        //  Open the LAS dataset from its path, or through its layer.
        //
        if (gPValue is ESRI.ArcGIS.DataSourcesFile.DELasDataset) {
          string pathlas = (gPValue as IDataElement).CatalogPath;
          // A dataset element is opened by initializing a new LAS dataset from its catalog path,
          // without going through the GP utilities.
          lasDataset = new LasDatasetClass();
          lasDataset.Init(pathlas);
        } else {
          // The geoprocessing framework has opened the dataset as a layer.
          ILasDatasetLayer mylasLayer;
          mylasLayer = (ILasDatasetLayer)m_GPUtilities.DecodeLayer(gPValue);
          lasDataset = mylasLayer.Dataset;
          // The mylasLayer object must be deleted when finished.
          Marshal.ReleaseComObject(mylasLayer);
        }
        //
        //  Check the LAS file set for missing files
        //
        bool isMissing;
        // Only the first missing file is reported, as one error; the loop then breaks. Each file
        // object is released before the test, so the break leaves none held.
        for ( int i = 0; i < lasDataset.FileCount; i++ ) {
           ILasFile lasFile = lasDataset.get_File(i);
           isMissing = lasFile.IsFileMissing;
           Marshal.ReleaseComObject(lasFile);
           if (isMissing == true) {
                    ((IGPMessageManager)m_GPUtilities).SetMessageText(
                    ESRI.ArcGIS.Geodatabase.esriGPMessageType.esriGPMessageTypeError, 
                    152, "Input LAS Dataset is invalid. At least one LAS file is missing.",
                    1, Messages);
           break;
          }
        }
      }
     //
     // Now check the search distance parameters for errors.
     //
            IGPParameter searchMinParam = (IGPParameter)paramvalues.get_Element(3);
            IGPValue searchMinValue = m_GPUtilities.UnpackGPValue(searchMinParam);
            IGPParameter searchMaxParam = (IGPParameter)paramvalues.get_Element(4);
            IGPValue searchMaxValue = m_GPUtilities.UnpackGPValue(searchMaxParam);
            IGPParameter searchIncrParam = (IGPParameter)paramvalues.get_Element(5);
            IGPValue searchIncrValue = m_GPUtilities.UnpackGPValue(searchIncrParam);

            // An empty parameter stays at -1, so each test below sees an unset value as negative.
            double searchDist = -1.0;
               if(!searchMinParam.Value.IsEmpty()){
                searchDist = ((IGPDouble)searchMinValue).Value;
              }
            double  maxSearchDist = -1.0;
               if(!searchMaxParam.Value.IsEmpty()){
                maxSearchDist = ((IGPDouble)searchMaxValue).Value;
              }
            double  searchDistIncr = -1.0;
              if(!searchIncrParam.Value.IsEmpty()){  //The increment should be greater than zero.
                searchDistIncr = ((IGPDouble)searchIncrValue).Value;
              }

                // Examples for the four checks: primary 5 with maximum 5 fails the first; maximum
                // 10 with no increment fails the second; increment 2 with no maximum fails the
                // third; maximum 10 with increment 20 fails the fourth. All four are tested
                // independently, so several errors can appear at once.
                if ((searchDist > 0) && (maxSearchDist > 0) && (maxSearchDist <= searchDist))
                    ((IGPMessageManager)m_GPUtilities).SetMessageText(ESRI.ArcGIS.Geodatabase.esriGPMessageType.esriGPMessageTypeError, 
                        172, "The max search distance needs to be larger than the primary search distance.",
                        4, Messages);
            //
                if ((maxSearchDist > 0) && (searchDistIncr < 0))
                    ((IGPMessageManager)m_GPUtilities).SetMessageText(ESRI.ArcGIS.Geodatabase.esriGPMessageType.esriGPMessageTypeError, 152, 
                        "If a max search distance is used then an increment is required.",
                        5, Messages);
            //
                if ((maxSearchDist < 0) && (searchDistIncr > 0))
                    ((IGPMessageManager)m_GPUtilities).SetMessageText(ESRI.ArcGIS.Geodatabase.esriGPMessageType.esriGPMessageTypeError, 152, 
                        "If a search distance increment is used then a max search distance is required.",
                        4, Messages);
            //
                if ((maxSearchDist > 0) && (searchDistIncr > 0) && (searchDistIncr > maxSearchDist))
                    ((IGPMessageManager)m_GPUtilities).SetMessageText(ESRI.ArcGIS.Geodatabase.esriGPMessageType.esriGPMessageTypeError, 152, 
                        "The search distance increment needs to be smaller than the max search distance.",
                        5, Messages);

      } catch (Exception) {
          //
          //  Drop to finish with no error message.
          //
      }
   }

   /// <summary>
   /// Called after returning from the internal validate routine.  Use this method
   /// for any additional validation you might need to do (e.g. in our case to 
   /// set a default value for the output parameter based on the input in the first
   /// parameter).
   /// </summary>
   /// <param name="paramvalues"></param>
   /// <param name="pEnvMgr"></param>
   public void UpdateParameters (IArray paramvalues, IGPEnvironmentManager pEnvMgr)
   {
      // A default output is generated only when the user has not touched the output parameter and
      // it is still empty.
      IGPParameter inputParam = (IGPParameter)paramvalues.get_Element(0);
      IGPValue inputValue = m_GPUtilities.UnpackGPValue(inputParam);

      IGPParameter outputParam = (IGPParameter)paramvalues.get_Element(2);
      IGPValue outputValue = m_GPUtilities.UnpackGPValue(outputParam);
      //
      // Generate a default output value here to supply to the internal validation
      //
      if ((!(outputParam.Altered)) && (outputValue.IsEmpty()))
      {
         // The scratch workspace environment is read as a data element. An empty path means that
         // environment is not set.
         IDataElement elem = pEnvMgr.FindEnvironment("scratchWorkspace").Value as IDataElement;
         string extension = "";
         // Without a scratch workspace, the input's workspace decides: a file-system workspace
         // gives a shapefile extension, and any other gives none. With no input yet, the extension
         // stays empty.
         if (elem.GetPath() == "")  //Environment wasn't set, so we have to ask the user.
         {
           if (!(inputValue.IsEmpty()))
            {
               // Get input features to see if output should be shapefile or featureclass.
               // Open the input feature class as a Feature class
               IFeatureClass inFC;
               IQueryFilter dummyFilter = null;
               if (inputValue is ESRI.ArcGIS.Geodatabase.DEFeatureClass) {
                 // The input is opened the same way as in Execute, either as a feature class or by
                 // decoding the layer. This is done only to read its workspace type.
                 inFC = (IFeatureClass)m_GPUtilities.OpenDataset(inputValue);
               } else {
                 m_GPUtilities.DecodeFeatureLayer(inputValue, out inFC, out dummyFilter);
               }
              if (((IDataset)inFC).Workspace.Type == esriWorkspaceType.esriFileSystemWorkspace) extension = "shp";
            }
         }
         else
         {
            // A folder scratch workspace gives a shapefile. Any other element type gets no
            // extension.
            if (elem.Type == "DEFolder") extension = "shp";
            else extension = "";
          }
      // The default output value is built from the tool name, the output parameter and the input.
      // PackGPValue then writes it back into the output parameter.
      IGPValue newOutputValue = m_GPUtilities.GenerateDefaultOutputValue(pEnvMgr, Name, outputParam, 
         inputValue, extension, 27);
      m_GPUtilities.PackGPValue(newOutputValue, outputParam);
      }
    }

    /// <summary>
    /// This is the method that will be called when the tool user hits "OK" in the tool dialog.
    /// In this method, you will validate the parameters that the user has supplied, and you'll
    /// call UpdateMessages which actually adds the validation messages to the tool dialog box.
    /// You'll also call UpdateParameters which performs any neccessary pre-processing on the 
    /// tool parameters.
    /// </summary>
    /// <param name="paramvalues"></param>
    /// <param name="updateValues"></param>
    /// <param name="envMgr"></param>
    /// <returns></returns>
  public IGPMessages Validate (IArray paramvalues, bool updateValues, IGPEnvironmentManager envMgr)
  {
        // The parameter definitions are built once and cached for later validations.
        if (m_Parameters == null) 
            m_Parameters = ParameterInfo;

            // UpdateParameters runs first so that a generated default output goes through internal
            // validation like a user-entered value.
            if (updateValues) 
            UpdateParameters(paramvalues, envMgr);

        // InternalValidate checks the values against the cached definitions' types, domains and
        // required flags, and collects the results.
        IGPMessages validateMessages = m_GPUtilities.InternalValidate(m_Parameters, paramvalues, updateValues, true, envMgr);

            // The custom LAS-file and search-distance checks are added to the same message set
            // after internal validation, and that set is returned.
            UpdateMessages(paramvalues, envMgr, validateMessages);

            return validateMessages;

    }


    #endregion

	}
}
