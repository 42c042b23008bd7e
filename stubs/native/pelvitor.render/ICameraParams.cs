// Stand-in for the host's native camera parameters.
using Pelvitor.Plugin;

namespace pelvitor.render
{
    unsafe public partial struct ICameraParams
    {
        public int projection;
        public double fov;
        public double ymag;
        public bool dofEnabled;
        public double dofDistance;
        public double dofAperture;
        public GeVec3d eye;
        public GeVec3d target;
        public GeVec3d up;
    }
}
