/*
 * Pairs a MeshOptimizer.Mesh with an Id that starts at -1 and a DoOptimize flag that starts true;
 * ExportOptions holds three plain export switches.
 */
namespace pelvitor.ospray
{
    class MeshData
    {
        public MeshData(MeshOptimizer.Mesh pMesh)
        {
            RawMesh = pMesh;
            Id = -1;
            DoOptimize = true;
        }

        public MeshOptimizer.Mesh RawMesh;
        public long Id;
        public bool DoOptimize; // Indicates whether the mesh is to be optimized
    }

    public class ExportOptions
    {
        public bool OverrideAcisQuality;
        public Pelvitor.Plugin.AcisQuality AcisQuality;
        public bool UseThinGlass;
    }
}
