/*
 * Wraps ArcGIS geodatabase calls to create feature classes with a basic OBJECTID and SHAPE schema,
 * add fields, open file geodatabases, create and open raster and LAS datasets, and copy folder
 * trees. Both feature-class creators build their schema through CreateBasicFields. Raster creation
 * first uses OpenRasterDataset to find and delete an existing dataset when overwrite is set, then
 * opens its workspace the same way that method does. The format string "FGDBR" selects a file
 * geodatabase through OpenFileGDB, and any other format opens a folder raster workspace. The class
 * is exposed to COM under a fixed GUID.
 */
using System;
using System.Runtime.InteropServices;

using ESRI.ArcGIS.Geodatabase;
using ESRI.ArcGIS.Geometry;
using ESRI.ArcGIS.esriSystem;
using ESRI.ArcGIS.DataSourcesGDB;
using ESRI.ArcGIS.DataSourcesRaster;
using ESRI.ArcGIS.GeoDatabaseExtensions;


namespace dbUtilFunctions
{
    /// <summary>
    /// The fixed GUID gives the COM class the same identity on every build, so COM clients that
    /// registered it keep finding it.
    /// </summary>
    [Guid("E6C34AA1-AE5E-4ae1-87F1-B5C4CCA6B478")]
    [ComVisible(true)]
    public class dbUtil
    {
        /// <summary>
        /// The spatial reference is read from the feature dataset rather than taken as a parameter,
        /// so the new class always matches the dataset's coordinate system.
        /// </summary>
        public IFeatureClass CreateFeatureClassDS(IFeatureDataset FDS, string fcName, esriGeometryType shapeType, bool hasM, bool hasZ, double gridSize)
        {
            ISpatialReference SR = ((IGeoDataset)FDS).SpatialReference;
            IFields Fs = CreateBasicFields(shapeType, hasM, hasZ, SR, gridSize);
            UID UID_new = new UIDClass();
            UID_new.Value = "esriGeoDatabase.Feature";

            return FDS.CreateFeatureClass(fcName, Fs, null, null, esriFeatureType.esriFTSimple, "Shape", "");
        }


        /// <summary>
        /// Unlike CreateFeatureClassDS, the caller supplies the spatial reference, because a class
        /// created directly in a workspace has no containing dataset to take it from.
        /// </summary>
        public IFeatureClass CreateFeatureClassWS(IFeatureWorkspace FWS, string fcName, esriGeometryType shapeType, bool hasM, bool hasZ, ISpatialReference SR, double gridSize)
        {
            IFields Fs = CreateBasicFields(shapeType, hasM, hasZ, SR, gridSize);
            UID UID_new = new UIDClass();
            UID_new.Value = "esriGeoDatabase.Feature";
            return FWS.CreateFeatureClass(fcName, Fs, null, null, esriFeatureType.esriFTSimple, "Shape", "");
        }


        /// <summary>
        /// Returns exactly two fields, OBJECTID first and then SHAPE, with the geometry type, M and
        /// Z flags and spatial reference carried on the shape field's geometry definition.
        /// </summary>
        public IFields CreateBasicFields(esriGeometryType shapeType, bool hasM, bool hasZ, ISpatialReference SR, double gridSize)
        {
            IGeometryDefEdit geometryDefEdit_new = new GeometryDefClass();
            geometryDefEdit_new.GeometryType_2 = shapeType;
            geometryDefEdit_new.HasM_2 = hasM;
            geometryDefEdit_new.HasZ_2 = hasZ;
            geometryDefEdit_new.SpatialReference_2 = SR;
            // A gridSize of zero or less leaves the spatial index grid unset for the geodatabase
            // to choose; a positive one makes a single grid level of that size.
            if (gridSize > 0)
            {
                geometryDefEdit_new.GridCount_2 = 1;
                geometryDefEdit_new.set_GridSize(0, gridSize);
            }

            IField field_new = new FieldClass();
            IFieldEdit fieldEdit_new = (IFieldEdit)field_new;
            fieldEdit_new.Name_2 = "OBJECTID";
            fieldEdit_new.AliasName_2 = "OBJECTID";
            fieldEdit_new.Type_2 = ESRI.ArcGIS.Geodatabase.esriFieldType.esriFieldTypeOID;

            IFieldsEdit fieldsEdit_new = (IFieldsEdit)new FieldsClass();
            fieldsEdit_new.AddField(field_new);

            // A fresh FieldClass is assigned here so that setting the SHAPE properties does not
            // change the OBJECTID field already added to the collection.
            fieldEdit_new = new FieldClass();
            fieldEdit_new.Name_2 = "SHAPE";
            fieldEdit_new.IsNullable_2 = true;
            fieldEdit_new.Type_2 = esriFieldType.esriFieldTypeGeometry;
            fieldEdit_new.GeometryDef_2 = (IGeometryDef)geometryDefEdit_new;
            fieldEdit_new.Required_2 = true;

            fieldsEdit_new.AddField(fieldEdit_new);

            return fieldsEdit_new;
        }


        /// <summary>
        /// Name, nullability, type and length are always set, while precision and scale are applied
        /// only when positive; passing 0 for either leaves the field's default.
        /// </summary>
        public void AddField(IFeatureClass featCls, string fieldName, bool isN, esriFieldType fieldType, int fieldLength, int fieldPrecision, int fieldScale)
        {
            IFieldEdit fieldEdit = new FieldClass();
            fieldEdit.Name_2 = fieldName;
            fieldEdit.IsNullable_2 = isN;
            fieldEdit.Type_2 = fieldType;
            fieldEdit.Length_2 = fieldLength;
            if (fieldPrecision > 0)
                fieldEdit.Precision_2 = fieldPrecision;
            if (fieldScale > 0)
                fieldEdit.Scale_2 = fieldScale;

            featCls.AddField(fieldEdit);
        }


        public IFeatureWorkspace OpenFileGDB(string path)
        {
            FileGDBWorkspaceFactoryClass fileGDBfact = new FileGDBWorkspaceFactoryClass();
            IPropertySet pset_new = new PropertySetClass();
            pset_new.SetProperty("DATABASE", path);
            // The DATABASE property holds the path of the file geodatabase, and the opened
            // workspace is returned as a feature workspace so callers can pass it to
            // CreateFeatureClassWS.
            return (IFeatureWorkspace)fileGDBfact.Open(pset_new, 0);
        }

        
        public IRasterDataset CreateRasterSurf(string dir, string name, string format, IPoint origin, int nCol, int nRow, double cellsizeX, double cellsizeY, rstPixelType pixelType, ISpatialReference SR, bool permanent, bool overwrite)
        {
            if (overwrite)
            {
                // OpenRasterDataset returns null when nothing can be opened, so overwriting a name
                // that does not exist yet simply skips the delete.
                IDataset rD = (IDataset)OpenRasterDataset(dir, name, format);
                if (rD != null)
                { 
                    rD.Delete();
                    rD = null;
                }
            }

            IRasterWorkspace2 RWS = null;
            if (format == "FGDBR")
                RWS = (IRasterWorkspace2)OpenFileGDB(dir);
            else
                RWS = (IRasterWorkspace2)(new RasterWorkspaceFactoryClass()).OpenFromFile(dir, 0);

            // Every raster created here has a single band.
            int nBands = 1;
            return RWS.CreateRasterDataset(name, format, origin, nCol, nRow, cellsizeX, cellsizeY, nBands, pixelType, SR, permanent);
        }


        /// <summary>
        /// Any exception, whether from opening the workspace or the dataset, is turned into a null
        /// result, so a missing dataset and a bad directory look the same to the caller.
        /// </summary>
        public IRasterDataset OpenRasterDataset(string dir, string name, string format)
        {
            IRasterDataset rDS = null;
            try
            {
                IRasterWorkspace2 RWS = null;
                if (format == "FGDBR")
                    RWS = (IRasterWorkspace2)OpenFileGDB(dir);
                else
                    RWS = (IRasterWorkspace2)(new RasterWorkspaceFactoryClass()).OpenFromFile(dir, 0);
                rDS = RWS.OpenRasterDataset(name);
            }
            catch
            {
                rDS = null;
            }
            return rDS;
        }


        /// <summary>
        /// Opens dir as a LAS dataset workspace and returns null on any failure, in the same way
        /// OpenRasterDataset does.
        /// </summary>
        public ILasDataset OpenLasDataset(string dir, string name)
        {
            try
            {
                LasDatasetWorkspaceFactoryClass lasDSfact = new LasDatasetWorkspaceFactoryClass();
                IPropertySet pset = new PropertySetClass();
                pset.SetProperty("DATABASE", dir);
                IWorkspace WS = lasDSfact.Open(pset, 0);
                return ((ILasDatasetWorkspace)WS).OpenLasDataset(name);
            }
            catch
            {
                return null;
            }
        }


        /// <summary>
        /// All directories are created before any file is copied, so every target folder exists
        /// when File.Copy runs; File.Copy without an overwrite flag throws if a destination file
        /// already exists.
        /// </summary>
        public void CopyFolderRecursively(string SourcePath, string DestinationPath)
        {
            //Now Create all of the directories, the destination itself first
            System.IO.Directory.CreateDirectory(DestinationPath);
            // For example, with SourcePath "C:\a", DestinationPath "D:\x" and subdirectory
            // "C:\a\b\c", the substring is "\b\c" and the folder created is "D:\x\b\c".
            foreach (string dirPath in System.IO.Directory.GetDirectories(SourcePath, "*", System.IO.SearchOption.AllDirectories))
            {
                // Each subdirectory path is mapped by putting DestinationPath in place of its
                // SourcePath prefix, so the destination tree mirrors the source; CreateDirectory is
                // a no-op for folders that already exist.
                System.IO.Directory.CreateDirectory(DestinationPath + dirPath.Substring(SourcePath.Length));
            }

            //Copy all the files
            foreach (string newPath in System.IO.Directory.GetFiles(SourcePath, "*.*", System.IO.SearchOption.AllDirectories))
                System.IO.File.Copy(newPath, DestinationPath + newPath.Substring(SourcePath.Length));
        }
    }

}
