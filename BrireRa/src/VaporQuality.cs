using UnityEngine;

namespace BrireRa
{
    public static class VaporQuality
    {
        // Raymarch steps for each quality level, lowest first.
        static readonly int[] Steps = { 32, 64, 96, 128 };

        /// <summary>
        /// Levels outside the table take the nearest end.
        /// </summary>
        public static int MaxSteps(int level)
        {
            return Steps[level < 0 ? 0 : level >= Steps.Length ? Steps.Length - 1 : level];
        }
    }

    public static class VaporMaterial
    {
        /// <summary>
        /// How far a box too long for its steps may stretch each step; VaporDriver caps its
        /// StepScale here. A game sets its own before drawing.
        /// </summary>
        public static float StepScaleCap = 2f;
    }

    public static class VaporVolumePass
    {
        /// <summary>
        /// Set by the shader loader when the bundle holds a supported composite shader.
        /// </summary>
        public static Shader CompositeShader;

        /// <summary>
        /// Drops what the pass holds when the primary vapor goes. The composite shader stays: it
        /// came from the bundle, which is loaded only once.
        /// </summary>
        public static void Release()
        {
        }
    }
}
