// Stand-in for the host's object library: ESRI.ArcGIS.esriSystem, system area.
using System.Collections.Generic;
using ESRI.ArcGIS.GeoDatabaseExtensions;

namespace ESRI.ArcGIS.esriSystem
{
    /// <summary>Shared element store for the stand-in's array classes.</summary>
    public abstract class ElementList<T>
    {
        protected readonly List<T> items = new List<T>();

        public int Count
        {
            get { return items.Count; }
        }

        public T get_Element(int index)
        {
            return items[index];
        }

        public void Add(T value)
        {
            items.Add(value);
        }

        public void RemoveAll()
        {
            items.Clear();
        }
    }

    public interface IArray
    {
        int Count { get; }
        object get_Element(int index);
        void Add(object value);
        void RemoveAll();
    }

    public class ArrayClass : ElementList<object>, IArray
    {
    }

    public interface ILongArray
    {
        int Count { get; }
        int get_Element(int index);
        void Add(int value);
        void RemoveAll();
    }

    public class LongArrayClass : ElementList<int>, ILongArray
    {
    }

    public interface IDoubleArray
    {
        int Count { get; }
        double get_Element(int index);
        void Add(double value);
        void RemoveAll();
    }

    public class DoubleArray : ElementList<double>, IDoubleArray
    {
    }

    public class DoubleArrayClass : DoubleArray
    {
    }

    public interface IStringArray
    {
        int Count { get; }
        string get_Element(int index);
        void Add(string value);
        void RemoveAll();
    }

    public class StrArrayClass : ElementList<string>, IStringArray
    {
    }

    public interface IVariantArray
    {
        int Count { get; }
        object get_Element(int index);
        void Add(object value);
        void RemoveAll();
    }

    public class VarArrayClass : ElementList<object>, IVariantArray
    {
    }

    public interface IXyzArray
    {
        int Count { get; }
        WKSPointZ get_Element(int index);
        void Add(ref WKSPointZ value);
        void RemoveAll();
    }

    public class XyzArrayClass : ElementList<WKSPointZ>, IXyzArray
    {
        public void Add(ref WKSPointZ value)
        {
            items.Add(value);
        }
    }

    public interface IRgbArray
    {
        int Count { get; }
        RGB32 get_Element(int index);
        void Add(ref RGB32 value);
        void RemoveAll();
    }

    public class RgbArrayClass : ElementList<RGB32>, IRgbArray
    {
        public void Add(ref RGB32 value)
        {
            items.Add(value);
        }
    }

    public struct WKSPointZ
    {
        public double X;
        public double Y;
        public double Z;
    }

    public enum esriLicenseProductCode
    {
        esriLicenseProductCodeEngine = 10,
        esriLicenseProductCodeEngineGeoDB = 20,
        esriLicenseProductCodeArcServer = 30,
        esriLicenseProductCodeBasic = 40,
        esriLicenseProductCodeStandard = 50,
        esriLicenseProductCodeAdvanced = 60,
        esriLicenseProductCodeArcView = esriLicenseProductCodeBasic,
        esriLicenseProductCodeArcEditor = esriLicenseProductCodeStandard,
        esriLicenseProductCodeArcInfo = esriLicenseProductCodeAdvanced
    }

    public enum esriLicenseExtensionCode
    {
        esriLicenseExtensionCode3DAnalyst = 9
    }

    public enum esriLicenseStatus
    {
        esriLicenseAvailable = 10,
        esriLicenseNotLicensed = 20,
        esriLicenseUnavailable = 30
    }

    public enum esriProductCode
    {
        esriProductCodeAdvanced = 3
    }

    public interface IAoInitialize
    {
        esriLicenseStatus IsExtensionCodeAvailable(esriLicenseProductCode productCode, esriLicenseExtensionCode extensionCode);
        esriLicenseStatus Initialize(esriLicenseProductCode productCode);
        esriLicenseStatus CheckOutExtension(esriLicenseExtensionCode extensionCode);
    }

    /// <summary>
    /// The host's licence manager. There is no licence here: it never answers available,
    /// so every tool's IsLicensed is false. Nothing can make it answer otherwise.
    /// </summary>
    public class AoInitialize : IAoInitialize
    {
        public esriLicenseStatus IsExtensionCodeAvailable(esriLicenseProductCode productCode, esriLicenseExtensionCode extensionCode)
        {
            return esriLicenseStatus.esriLicenseUnavailable;
        }

        public esriLicenseStatus Initialize(esriLicenseProductCode productCode)
        {
            return esriLicenseStatus.esriLicenseNotLicensed;
        }

        public esriLicenseStatus CheckOutExtension(esriLicenseExtensionCode extensionCode)
        {
            return esriLicenseStatus.esriLicenseNotLicensed;
        }
    }

    public class AoInitializeClass : AoInitialize
    {
    }

    public interface IName
    {
        object Open();
    }

    public interface IClone
    {
        IClone Clone();
    }

    public interface IProgressor
    {
        string Message { get; set; }
        void Show();
        void Step();
    }

    public interface IStepProgressor : IProgressor
    {
        int MaxRange { get; set; }
        int StepValue { get; set; }
        int Position { get; set; }
    }

    /// <summary>A step progressor that stores what it is given.</summary>
    public class StepProgressor : IStepProgressor
    {
        public string Message { get; set; }
        public int MaxRange { get; set; }
        public int StepValue { get; set; }
        public int Position { get; set; }

        /// <summary>There is no window here.</summary>
        public void Show()
        {
        }

        public void Step()
        {
            Position += StepValue;
        }
    }

    public interface ITrackCancel
    {
        bool Continue();
        IProgressor Progressor { get; }
    }

    /// <summary>The track-cancel the host hands to a tool: never cancels; its progressor stores values.</summary>
    public class TrackCancel : ITrackCancel
    {
        private readonly StepProgressor progressor = new StepProgressor();

        public bool Continue()
        {
            return true;
        }

        public IProgressor Progressor
        {
            get { return progressor; }
        }
    }

    public class UID
    {
        public object Value { get; set; }
    }

    public class UIDClass : UID
    {
    }

    public interface IPropertySet
    {
        void SetProperty(string name, object value);
        object GetProperty(string name);
    }

    public class PropertySetClass : IPropertySet
    {
        private readonly Dictionary<string, object> properties = new Dictionary<string, object>(System.StringComparer.OrdinalIgnoreCase);

        public void SetProperty(string name, object value)
        {
            properties[name] = value;
        }

        public object GetProperty(string name)
        {
            object value;
            return properties.TryGetValue(name, out value) ? value : null;
        }
    }
}
