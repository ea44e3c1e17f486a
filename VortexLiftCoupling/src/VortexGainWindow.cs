/*
 * Shows a draggable flight-scene window for editing vortex-lift tuning values in GainSettings,
 * both for the active vessel and as defaults. A launcher button or Alt+G sets the open flag. OnGUI
 * lays out Draw only while that flag is set and the game UI is not hidden. Each text field keeps
 * its own string so partial input survives between frames, and a value that parses goes straight
 * to a GainSettings setter. Update saves dirty settings after SaveDelay seconds of unscaled time,
 * and closing or destroying the window saves them at once.
 */
using System;
using System.Globalization;
using UnityEngine;

namespace VortexLiftCoupling
{
    // 临时实时调节窗口：按钮在飞行场景的 Application Launcher。
    // OnGUI 自行判断窗口是否打开。
    [KSPAddon(KSPAddon.Startup.Flight, false)]
    public class VortexGainWindow : MonoBehaviour
    {
        /// <summary>
        /// Fixed id for GUILayout.Window; it must stay the same across frames so IMGUI keeps
        /// treating this as the same window.
        /// </summary>
        const int WindowId = 1465144834;
        /// <summary>
        /// Seconds of unscaled time a change must wait before Update writes it, so a burst of
        /// keystrokes gives one save.
        /// </summary>
        const float SaveDelay = 1f;
        /// <summary>
        /// Static, so the copied skin and its font are built once and shared by every instance.
        /// </summary>
        static GUISkin zhSkin;
        /// <summary>
        /// Initial position and width; the height of 10 is only a start value that GUILayout.Window
        /// grows to fit the content.
        /// </summary>
        Rect rect = new Rect(170, 170, 330, 10);
        /// <summary>
        /// Window visibility, set by the launcher callbacks, or directly by Alt+G when there is no
        /// button.
        /// </summary>
        bool open;
        /// <summary>
        /// Follows the game's hide-UI toggle so the window disappears with the rest of the
        /// interface.
        /// </summary>
        bool uiHidden;
        KSP.UI.Screens.ApplicationLauncherButton button;
        Texture2D icon;
        /// <summary>
        /// Edit buffers for the craft and default rows; null means Draw rebuilds the text from
        /// GainSettings.
        /// </summary>
        string kText;
        string kDefaultText;
        string stallText;
        string stallDefaultText;
        string thresholdText;
        string thresholdDefaultText;
        string strakeText;
        string strakeDefaultText;
        /// <summary>
        /// Vessel the buffers were filled for; a different active vessel clears them all.
        /// </summary>
        Vessel craft;
        GUIStyle heading, section, note;

        void Start()
        {
            GameEvents.onGUIApplicationLauncherReady.Add(AddButton);
            GameEvents.onGUIApplicationLauncherDestroyed.Add(RemoveButton);
            GameEvents.onHideUI.Add(HideUI);
            GameEvents.onShowUI.Add(ShowUI);
            // If the launcher was ready before this component started, its ready event will not
            // fire here, so the button is added now; AddButton's guard stops a second add.
            if (KSP.UI.Screens.ApplicationLauncher.Ready) { AddButton(); }
        }

        void OnDestroy()
        {
            // Removes the same delegates added in Start so game events stop calling into a
            // destroyed component.
            GameEvents.onGUIApplicationLauncherReady.Remove(AddButton);
            GameEvents.onGUIApplicationLauncherDestroyed.Remove(RemoveButton);
            GameEvents.onHideUI.Remove(HideUI);
            GameEvents.onShowUI.Remove(ShowUI);
            RemoveButton();
            if (icon != null) { Destroy(icon); }
            // Writes changes still inside the SaveDelay wait, which Update would no longer reach.
            if (GainSettings.Dirty) { GainSettings.Save(); }
            if (GainSettings.VesselDirty) { GainSettings.SaveVessel(); }
        }

        void HideUI() => uiHidden = true;

        void ShowUI() => uiHidden = false;

        void AddButton()
        {
            // Returns if a button already exists, so Start and the ready event cannot add two, or
            // if the launcher is not available.
            if (button != null || KSP.UI.Screens.ApplicationLauncher.Instance == null) { return; }
            // The icon is built once and reused when the button is re-added after the launcher is
            // destroyed.
            if (icon == null) { icon = MakeGainIcon(); }
            button = KSP.UI.Screens.ApplicationLauncher.Instance.AddModApplication(
                OnOpen, OnClose, null, null, null, null,
                KSP.UI.Screens.ApplicationLauncher.AppScenes.FLIGHT, icon);
        }

        void RemoveButton()
        {
            if (button != null && KSP.UI.Screens.ApplicationLauncher.Instance != null)
            { KSP.UI.Screens.ApplicationLauncher.Instance.RemoveModApplication(button); }
            // Cleared even when the launcher is gone, so Alt+G and Close fall back to toggling
            // open directly.
            button = null;
        }

        void OnOpen() => open = true;

        void OnClose()
        {
            open = false;
            // Closing saves pending edits at once instead of waiting for the delay in Update.
            if (GainSettings.Dirty) { GainSettings.Save(); }
            if (GainSettings.VesselDirty) { GainSettings.SaveVessel(); }
        }

        void Update()
        {
            if ((Input.GetKey(KeyCode.LeftAlt) || Input.GetKey(KeyCode.RightAlt))
                && Input.GetKeyDown(KeyCode.G))
            {
                // With a button, the toggle goes through it so the button state matches the
                // window; passing true makes the button call OnOpen or OnClose.
                if (button != null)
                {
                    if (open) { button.SetFalse(true); }
                    else { button.SetTrue(true); }
                }
                else
                {
                    open = !open;
                    if (!open)
                    {
                        if (GainSettings.Dirty) { GainSettings.Save(); }
                        if (GainSettings.VesselDirty) { GainSettings.SaveVessel(); }
                    }
                }
            }
            // Delayed save: a change at ChangedAt = 10.0 s is written on the first frame after
            // 11.0 s. Unscaled time keeps this running while the game is paused or warped.
            if (GainSettings.Dirty && Time.unscaledTime - GainSettings.ChangedAt > SaveDelay)
            { GainSettings.Save(); }
            if (GainSettings.VesselDirty &&
                Time.unscaledTime - GainSettings.VesselChangedAt > SaveDelay)
            { GainSettings.SaveVessel(); }
        }

        void OnGUI()
        {
            if (!open || uiHidden) { return; }
            UseCjkSkin();
            // Assigning the result back keeps the dragged position and the height GUILayout
            // computed.
            rect = GUILayout.Window(WindowId, rect, Draw, T("Vortex Gain", "涡增益"), GUILayout.Width(330));
            // Keeps at least 60 px across and 40 px down of the window on screen so it can still
            // be grabbed. On a 1920-wide screen, x stays within 0 to 1860.
            rect.x = Mathf.Clamp(rect.x, 0f, Screen.width - 60f);
            rect.y = Mathf.Clamp(rect.y, 0f, Screen.height - 40f);
        }

        void Draw(int id)
        {
            // Styles are copied from GUI.skin on first draw, inside OnGUI after UseCjkSkin has set
            // it.
            if (heading == null) { heading = new GUIStyle(GUI.skin.toggle) { richText = true }; }
            if (section == null)
            { section = new GUIStyle(GUI.skin.label) { richText = true, fontStyle = FontStyle.Bold }; }
            if (note == null)
            { note = new GUIStyle(GUI.skin.label) { fontSize = 11, wordWrap = true }; }
            var active = FlightGlobals.ActiveVessel;
            // A vessel switch drops all eight buffers, so the craft rows show the new vessel's
            // values.
            if (active != craft)
            { craft = active; kText = kDefaultText = stallText = stallDefaultText = thresholdText = thresholdDefaultText = strakeText = strakeDefaultText = null; }
            // Buffers are filled only when null, so formatted values do not overwrite typing each
            // frame. "0.###" in the invariant culture gives at most three decimals with a dot:
            // 1.23456 becomes "1.235" and 2 becomes "2".
            if (kText == null)
            { kText = GainSettings.LiftCoefficientFor(active).ToString("0.###", CultureInfo.InvariantCulture); }
            if (kDefaultText == null)
            { kDefaultText = GainSettings.LiftCoefficient.ToString("0.###", CultureInfo.InvariantCulture); }
            if (stallText == null)
            { stallText = GainSettings.StallAoAIncreaseFor(active).ToString("0.###", CultureInfo.InvariantCulture); }
            if (stallDefaultText == null)
            { stallDefaultText = GainSettings.StallAoAIncreaseDeg.ToString("0.###", CultureInfo.InvariantCulture); }
            if (thresholdText == null)
            { thresholdText = GainSettings.VortexThresholdFor(active).ToString("0.###", CultureInfo.InvariantCulture); }
            if (thresholdDefaultText == null)
            { thresholdDefaultText = GainSettings.VortexThresholdAoA.ToString("0.###", CultureInfo.InvariantCulture); }
            if (strakeText == null)
            { strakeText = GainSettings.StrakeLengthFor(active).ToString("0.###", CultureInfo.InvariantCulture); }
            if (strakeDefaultText == null)
            { strakeDefaultText = GainSettings.StrakeLength.ToString("0.###", CultureInfo.InvariantCulture); }

            GUILayout.Space(4);
            GUILayout.Label(T("Vortex lift coefficient", "涡升系数"), section);
            // Craft rows call the per-vessel setters with the active vessel captured in the
            // lambda; default rows assign the GainSettings properties.
            NumberRow(T("This craft", "本机"), ref kText, "×",
                v => GainSettings.SetLiftCoefficientFor(active, v));
            NumberRow(T("Default", "默认"), ref kDefaultText, "×",
                v => GainSettings.LiftCoefficient = v);

            GUILayout.Space(8);
            GUILayout.Label(T("Critical AoA gain", "临界迎角增益"), section);
            NumberRow(T("This craft", "本机"), ref stallText, "°",
                v => GainSettings.SetStallAoAIncreaseFor(active, v));
            NumberRow(T("Default", "默认"), ref stallDefaultText, "°",
                v => GainSettings.StallAoAIncreaseDeg = v);

            GUILayout.Space(8);
            GUILayout.Label(T("Vortex threshold AoA", "涡阈值 AoA"), section);
            NumberRow(T("This craft", "本机"), ref thresholdText, "°",
                v => GainSettings.SetVortexThresholdFor(active, v));
            NumberRow(T("Default", "默认"), ref thresholdDefaultText, "°",
                v => GainSettings.VortexThresholdAoA = v);
            GUILayout.Label(T("Vortex starts at this reference-wing AoA; it stops 2° lower.",
                              "参考翼达到该攻角时涡开始；低于 2° 才结束。"), note);

            GUILayout.Space(8);
            GUILayout.Label(T("Strake length L", "边条长度 L"), section);
            NumberRow(T("This craft", "本机"), ref strakeText, "m",
                v => GainSettings.SetStrakeLengthFor(active, v));
            NumberRow(T("Default", "默认"), ref strakeDefaultText, "m",
                v => GainSettings.StrakeLength = v);
            GUILayout.Label(T("When L = 0, vortex lift is disabled", "默认L=0，此时涡增益关闭。"), note);
            // The cap is formatted with no decimals and used in both sentences, so the text
            // follows MaxStallAoAIncreaseDeg.
            var maxStallText = GainSettings.MaxStallAoAIncreaseDeg.ToString("0", CultureInfo.InvariantCulture);
            GUILayout.Label(T("Critical AoA gain is capped at " + maxStallText + " deg; higher input is saved as " + maxStallText + ".",
                "临界迎角增益最大 " + maxStallText + "°；输入更高会按 " + maxStallText + "° 保存。"), note);

            GUILayout.Space(10);
            GUILayout.BeginHorizontal();
            // After defaults are applied, only the craft buffers are refreshed, and only when
            // there is an active vessel; the default rows keep their text.
            if (GUILayout.Button(T("Defaults", "默认值")))
            {
                GainSettings.ApplyDefaultsTo(active);
                if (active != null)
                {
                    kText = GainSettings.LiftCoefficientFor(active)
                                .ToString("0.###", CultureInfo.InvariantCulture);
                    stallText = GainSettings.StallAoAIncreaseFor(active)
                                .ToString("0.###", CultureInfo.InvariantCulture);
                    thresholdText = GainSettings.VortexThresholdFor(active)
                                .ToString("0.###", CultureInfo.InvariantCulture);
                    strakeText = GainSettings.StrakeLengthFor(active)
                                .ToString("0.###", CultureInfo.InvariantCulture);
                }
            }
            if (GUILayout.Button(T("Close", "关闭")))
            {
                // Closing through the button keeps its state in step and still reaches OnClose;
                // without a button, OnClose is called directly so pending edits are saved.
                if (button != null) { button.SetFalse(true); }
                else { OnClose(); }
            }
            GUILayout.EndHorizontal();
            GUILayout.Label(T("Alt+G opens and closes this window.", "Alt+G 开关本窗口。"), note);
            // Called after the controls so they take their clicks first and the rest of the window
            // acts as a drag handle.
            GUI.DragWindow();
        }

        /// <summary>
        /// Draws a label, a text field of at most 10 characters and a unit label, then applies the
        /// value when the text changed and parses. Text that fails to parse, such as "1.2." or an
        /// empty field, stays in the buffer and leaves the setting unchanged.
        /// </summary>
        static void NumberRow(string label, ref string text, string unit, Action<float> apply)
        {
            GUILayout.BeginHorizontal();
            GUILayout.Label(label, GUILayout.Width(72));
            var edited = GUILayout.TextField(text, 10, GUILayout.Width(80));
            GUILayout.Label(unit, GUILayout.Width(18));
            GUILayout.EndHorizontal();
            if (edited != text)
            {
                // The buffer takes every edit, valid or not, so half-typed input like "-" stays
                // visible.
                text = edited;
                if (TryParseNumber(edited, out var v)) { apply(v); }
            }
        }

        static bool Zh => LanguageConfig.Chinese;

        internal static string T(string en, string zh) => Zh ? zh : en;

        /// <summary>
        /// Copies the game skin once and gives it a size-14 OS font from the first installed name
        /// in the list; if none is found, the copy keeps its own font. The copy is applied on every
        /// OnGUI call, whatever the language setting.
        /// </summary>
        static void UseCjkSkin()
        {
            if (zhSkin == null)
            {
                zhSkin = Instantiate(HighLogic.Skin);
                var cjk = Font.CreateDynamicFontFromOSFont(
                    new[] { "Microsoft YaHei UI", "Microsoft YaHei", "SimHei", "Noto Sans CJK SC" }, 14);
                if (cjk != null) { zhSkin.font = cjk; }
            }
            GUI.skin = zhSkin;
        }

        /// <summary>
        /// Trims the text and maps a comma to a dot, so "1,5" parses as 1.5. Results of NaN or
        /// infinity, as from "NaN" or "Infinity", are rejected before any setter sees them.
        /// </summary>
        static bool TryParseNumber(string text, out float value)
        {
            value = 0f;
            return float.TryParse(text.Trim().Replace(',', '.'),
                       NumberStyles.Float, CultureInfo.InvariantCulture, out value)
                   && !float.IsNaN(value) && !float.IsInfinity(value);
        }

        // 图标：楔形机身、三道带缺口的椭圆涡纹和螺旋描边，4×4 超采样后缩到 38×38。
        static Texture2D MakeGainIcon()
        {
            // samples equals target × factor (38 × 4 = 152), so each output pixel averages an
            // exact 4×4 block of the supersampled grid.
            const int target = 38, samples = 152, factor = 4;
            // u is the wedge axis toward larger x and smaller y, which after the row flip is up
            // and right; norm keeps the raw length, about 1.068, which the body test uses as its
            // scale.
            float ux = 0.76f, uy = -0.75f;
            float norm = Mathf.Sqrt(ux * ux + uy * uy);
            ux /= norm; uy /= norm;
            // v is u turned by 90° and measures distance across the wedge.
            float vx = -uy, vy = ux;
            const float tilt = 18f * Mathf.Deg2Rad;
            float c = Mathf.Cos(tilt), s = Mathf.Sin(tilt);
            // g and h are the v/u frame turned by 18°; they are the long and short axes of the
            // rings and the spiral.
            float gx = vx * c + ux * s, gy = vy * c + uy * s;
            float hx = -vx * s + ux * c, hy = -vy * s + uy * c;
            // Ring centre sits 0.01 behind the wedge apex at (0.185, 0.79), along −u.
            float cx = 0.185f - ux * 0.01f, cy = 0.79f - uy * 0.01f;
            // Per ring: semi-major length along g, minor-to-major ratio, stroke half-width, and
            // gap half-angle around +g in degrees. Ring 0 has axes 0.255 and 0.110 and a 12° gap.
            float[] lengths = { 0.255f, 0.178f, 0.104f };
            float[] semi = { 0.43f, 0.445f, 0.46f };
            float[] thickness = { 0.020f, 0.020f, 0.018f };
            float[] gaps = { 6f, 18f, 30f };
            Color[] ringColors =
            {
                new Color32(170, 170, 170, 255),
                new Color32(90, 90, 90, 255),
                new Color32(255, 255, 255, 220)
            };
            var bodyColor = new Color32(214, 214, 214, 255);
            var divider = new Color32(255, 255, 255, 255);
            var outline = new Color32(255, 255, 255, 230);

            // Spiral polyline: 73 points sweep 1.2 turns from 25° to 457° while the radius grows
            // from 0.0312 to 0.104, squashed to 0.46 along h.
            const int arcCount = 73;
            float[] arcX = new float[arcCount], arcY = new float[arcCount];
            for (int i = 0; i < arcCount; i++)
            {
                float t = i / (arcCount - 1f);
                float theta = (25f + 360f * 1.2f * t) * Mathf.Deg2Rad;
                float radius = (0.30f + 0.70f * t) * 0.104f;
                arcX[i] = cx + gx * radius * Mathf.Cos(theta) + hx * radius * 0.46f * Mathf.Sin(theta);
                arcY[i] = cy + gy * radius * Mathf.Cos(theta) + hy * radius * 0.46f * Mathf.Sin(theta);
            }

            // Half-width for the wedge divider and spiral outline, about 1.5 supersampled pixels.
            const float edge = 0.01f;
            var backing = new Color[samples * samples];
            for (int ty = 0; ty < samples; ty++)
            {
                float y = (ty + 0.5f) / samples;
                for (int tx = 0; tx < samples; tx++)
                {
                    float x = (tx + 0.5f) / samples;
                    Color pixel = new Color(0, 0, 0, 0);

                    float dxBody = x - 0.185f, dyBody = y - 0.79f;
                    // along is 0 at the apex and 1 at distance norm along u. The half-width
                    // 0.15·(1−along)^2.4 tapers to zero there; halfway it is about 0.028.
                    float along = (dxBody * ux + dyBody * uy) / norm;
                    if (along >= 0f && along <= 1f)
                    {
                        float dist = Mathf.Abs(dxBody * vx + dyBody * vy);
                        float boundary = 0.15f * Mathf.Pow(1f - along, 2.4f);
                        if (dist <= boundary) { pixel = bodyColor; }
                        // Checked after the fill, so pixels near the taper boundary become the
                        // white divider.
                        if (Mathf.Abs(dist - boundary) <= edge) { pixel = divider; }
                    }

                    // Later rings are tested after earlier ones and overwrite them where strokes
                    // overlap.
                    for (int k = 0; k < lengths.Length; k++)
                    {
                        // Projects onto the tilted g/h frame; dividing by the semi-axes makes r =
                        // 1 on the ellipse.
                        float ox = (x - cx) * gx + (y - cy) * gy;
                        float oy = (x - cx) * hx + (y - cy) * hy;
                        float l = lengths[k], ly = lengths[k] * semi[k];
                        float nx = ox / l, ny = oy / ly;
                        float r = Mathf.Sqrt(nx * nx + ny * ny);
                        // Skips the centre, where the angle has no meaning.
                        if (r >= 0.001f)
                        {
                            // Scaling |r−1| by the smaller semi-axis approximates the distance to
                            // the ellipse without solving for the nearest point.
                            float boundaryDist = Mathf.Abs(r - 1f) * Mathf.Min(l, ly);
                            float theta = Mathf.Atan2(ny, nx) * Mathf.Rad2Deg;
                            if (theta < 0f) { theta += 360f; }
                            // Angles within gaps[k] degrees of +g on either side stay open and
                            // form the notch.
                            if (theta >= gaps[k] && theta <= 360f - gaps[k] && boundaryDist <= thickness[k])
                            {
                                pixel = ringColors[k];
                            }
                        }
                    }
                    // The outline is drawn only over pixels already covered by the body or a ring,
                    // never on bare background.
                    if (pixel.a > 0.01f)
                    {
                        float best = float.MaxValue;
                        for (int j = 0; j < arcCount - 1; j++)
                        {
                            float ax = arcX[j], ay = arcY[j], bx = arcX[j + 1], by = arcY[j + 1];
                            float px = x - ax, py = y - ay, sx = bx - ax, sy = by - ay;
                            float ll = sx * sx + sy * sy;
                            // Clamped projection onto the segment, using the start point when the
                            // segment has zero length; squared distances are compared and one root
                            // is taken.
                            float u = ll > 1e-9f ? Mathf.Clamp01((px * sx + py * sy) / ll) : 0f;
                            float dx = px - sx * u, dy = py - sy * u;
                            float dist = dx * dx + dy * dy;
                            if (dist < best) { best = dist; }
                        }
                        if (Mathf.Sqrt(best) <= edge) { pixel = outline; }
                    }
                    backing[ty * samples + tx] = pixel;
                }
            }

            var result = new Color[target * target];
            for (int y = 0; y < target; y++)
            {
                for (int x = 0; x < target; x++)
                {
                    float r = 0f, g = 0f, b = 0f, alpha = 0f;
                    for (int sy = 0; sy < factor; sy++)
                    {
                        for (int sx = 0; sx < factor; sx++)
                        {
                            Color sample = backing[(y * factor + sy) * samples + (x * factor + sx)];
                            // Colours are weighted by alpha so transparent samples do not darken
                            // edges; output alpha is mean coverage, so 8 opaque white samples of
                            // 16 give white at alpha 0.5.
                            float w = sample.a;
                            r += sample.r * w; g += sample.g * w; b += sample.b * w; alpha += w;
                        }
                    }
                    // An all-transparent block gets black rather than a division by zero.
                    float inv = alpha > 1e-5f ? 1f / alpha : 0f;
                    // SetPixels fills from the bottom row, so grid row 0 lands at the top of the
                    // texture.
                    result[(target - 1 - y) * target + x] =
                        new Color(r * inv, g * inv, b * inv, alpha / (factor * factor));
                }
            }
            // ARGB32 without mipmaps; Apply uploads the pixels so the launcher can show them.
            var tex = new Texture2D(target, target, TextureFormat.ARGB32, false);
            tex.SetPixels(result);
            tex.Apply();
            return tex;
        }
    }
}
