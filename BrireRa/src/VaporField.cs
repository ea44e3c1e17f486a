/*
 * A plain data holder for one vapor field: per-sample arrays, per-strip tables for twelve strips,
 * member lookups and cached measurements. It has no methods, so whoever fills these fields keeps
 * them consistent with each other.
 */
using UnityEngine;
namespace BrireRa
{
    public class VaporField
    {
        public float[] density;
        public float[] suction;
        public float[] chordFrac;
        public float[] camberShape;
        public float[] peakShape;
        public float[] sampleSide;
        public byte[] buried;
        public float[] sectionChord;
        public int[] stripOf;
        /// <summary>
        /// Holds one entry more than the 12-entry per-strip max arrays below.
        /// </summary>
        public int[] stripStart = new int[12 + 1];
        /// <summary>
        /// The member arrays start empty rather than null, so their lengths can be read before they
        /// are filled.
        /// </summary>
        public int[] memberIdx = new int[0];
        public float[] memberFrac = new float[0];
        public float[] memberSign = new float[0];
        public bool[] memberLeads = new bool[0];
        public float[] stripCamberMax = new float[12];
        public float[] stripPeakMax = new float[12];
        /// <summary>
        /// Starts at -1.
        /// </summary>
        public long areaSignature = -1;
        public Vector2 cachedSpan;
        public float chord;
        public float peakWater;
        public float effArea;
        public long id;
        public bool hasDensity;
        public bool measured;
        public bool buriedMeasured;
        public bool seen;
    }
}
