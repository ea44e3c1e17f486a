using UnityEngine;

namespace BrireRa
{
    public static class CanonicalFrame
    {
        /// <summary>
        /// The rotation taking airframe axes (X toward the tail, Y up, Z = X × Y along the span)
        /// to root-local ones, given the root-local nose direction and up.
        /// </summary>
        public static Quaternion FromAxes(Vector3 fwd, Vector3 up)
        {
            Vector3 tail = -fwd.normalized;
            Vector3 span = Vector3.Cross(tail, up).normalized;
            // LookRotation sends +Z to span and +Y to up; +X then lands on up × span, the tail.
            return Quaternion.LookRotation(span, up);
        }
    }
}
