/*
 * Declares the settings a triangle ground filter exposes: slope, height, and tag controls.
 */
namespace DDDAnalystSampleTools
{
    public interface ITriangleGroundFilter
    {
        bool IncludeSlope { get; set; }
        double SlopeThreshold { get; set; }
        double ZThreshold { get; set; }
        int Tag { get; set; }
    }
}
