// Stand-in for the host's object library: ESRI.ArcGIS.Analyst3D, tin area.
namespace ESRI.ArcGIS.Analyst3D
{
    public interface IScene
    {
        ISceneGraph SceneGraph { get; }
    }

    public interface ISceneGraph
    {
        void Invalidate(object layer, bool invalidateSelection, bool recalculateExtent);
    }
}
