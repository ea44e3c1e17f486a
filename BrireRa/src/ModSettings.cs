namespace BrireRa
{
    /// <summary>
    /// The player's vapor settings, read every frame.
    /// </summary>
    public static class ModSettings
    {
        // Whether the wing vapor sheet is drawn at all.
        public static bool VaporSheet = true;
        // Opacity of the sheet, 0..1; at 0.01 or less no sheet is drawn.
        public static float VaporScale = 1f;
        // How far the sheet reaches off the wing, as a scale on the model's reach.
        public static float SheetDepth = 1f;
    }
}
