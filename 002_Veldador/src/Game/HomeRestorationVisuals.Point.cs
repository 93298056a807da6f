using UnityEngine;

namespace Veldador.Game {
public sealed partial class HomeRestorationVisuals {
    /// <summary>
    /// A house-local point on top of the wooden floor. x and z are fractions of the floor's
    /// half-extents from its centre, so (1, 1) is the far corner and (0, 0) the middle.
    /// </summary>
    Vector3 Point(float x,float z)=>new Vector3(floor.center.x+x*floor.extents.x,floor.max.y,floor.center.z+z*floor.extents.z);
}
}
