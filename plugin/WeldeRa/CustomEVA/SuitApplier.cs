/*
 * Swaps the main texture of kerbal suit materials to a chosen custom texture and back, and draws a
 * roster window for choosing each kerbal's suit. SuitApplier polls every half second of unscaled
 * time, or on the next frame when the shared static ForceScan flag is set by SuitLibrary.SetSuit
 * or by the scenario load. Each poll walks every Kerbal and KerbalEVA object and resolves the
 * kerbal's name to a texture through SuitLibrary. Material textures are classified by name: stock
 * ones are replaced by the target, custom-prefixed ones are retargeted or restored, and any other
 * texture is left alone. SuitUI adds a launcher button in the space center and flight scenes,
 * shows the window while toggled on or while the astronaut complex is open, and writes choices
 * through SuitLibrary.SetSuit.
 */
using KSP.UI.Screens;
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace WeldeRa.CustomEVA
{
    /// <summary>
    /// Per-body marker so we remember which renderers were touched and to what.
    /// </summary>
    public class SuitState : MonoBehaviour
    {
        /// <summary>
        /// Keyed by the instanced material Apply changed, mapping to the stock texture it held
        /// before the first swap; read back only when the kerbal returns to Stock.
        /// </summary>
        public readonly Dictionary<Material, Texture> Originals = new Dictionary<Material, Texture>();
    }

    // =====================================================================
    // Applies chosen textures. Rescans the crew periodically and whenever
    // a rescan is requested (scene start, save loaded, suit changed).
    // =====================================================================
    [KSPAddon(KSPAddon.Startup.EveryScene, false)]
    public class SuitApplier : MonoBehaviour
    {
        /// <summary>
        /// When true, the next Update scans at once instead of waiting for the half-second timer;
        /// Update clears it just before scanning.
        /// </summary>
        public static bool ForceScan;
        /// <summary>
        /// Instance IDs of EVA objects already logged, so each EVA object's materials are dumped
        /// only once; being static, it outlives the scene.
        /// </summary>
        private static readonly HashSet<int> LoggedEva = new HashSet<int>();
        private float timer;

        private void Start()
        {
            // Only these scenes keep the component; in any other scene it removes itself before
            // any scan can run.
            var sc = HighLogic.LoadedScene;
            if (sc != GameScenes.FLIGHT && sc != GameScenes.EDITOR &&
                sc != GameScenes.SPACECENTER && sc != GameScenes.TRACKSTATION)
            {
                Destroy(this);
                return;
            }
            // Later calls return immediately, so only the first scene pays for loading; forcing a
            // scan repaints kerbals on the first Update of the scene.
            SuitLibrary.EnsureLoaded();
            ForceScan = true;
        }

        private void Update()
        {
            // Unscaled time keeps the polling rate independent of time warp and pause.
            timer += Time.unscaledDeltaTime;
            if (timer < 0.5f && !ForceScan) return;   // short period so GUI radio changes feel immediate
            timer = 0f;
            ForceScan = false;
            Scan();
        }

        private void Scan()
        {
            // With no suits loaded no material can be given a custom texture, so the whole scan is
            // skipped.
            if (SuitLibrary.Suits.Count == 0) return;

            var kerbals = FindObjectsOfType<Kerbal>();
            for (int i = 0; i < kerbals.Length; i++)
            {
                var k = kerbals[i];
                if (k == null || k.protoCrewMember == null) continue;
                Apply(k.gameObject, k.protoCrewMember.name);
            }

            // EVA kerbals are handled separately because their name comes from the EVA part's crew
            // list rather than from the component.
            var evas = FindObjectsOfType<KerbalEVA>();
            for (int i = 0; i < evas.Length; i++)
            {
                var eva = evas[i];
                if (eva == null || eva.part == null) continue;
                var crew = eva.part.protoModuleCrew;
                // An EVA part is treated as carrying one kerbal, the first crew entry; a part with
                // no crew is skipped.
                if (crew == null || crew.Count == 0) continue;
                // HashSet.Add returns false for an ID already present, so the diagnostic dump
                // fires only the first time each EVA object is seen.
                if (LoggedEva.Add(eva.GetInstanceID()))
                    SuitUI.DumpObject(eva.gameObject, "KerbalEVA " + crew[0].name + " suit=" + (SuitLibrary.GetSuit(crew[0].name) ?? "stock"));
                Apply(eva.gameObject, crew[0].name);
            }
        }

        /// <summary>
        /// A texture is stock when its name contains any StockTextureNames entry, ignoring case;
        /// e.g. a texture named "kerbal_ORANGESUITE_DIFFUSE" matches "orangeSuite_diffuse". Null or
        /// unnamed textures count as neither stock nor custom.
        /// </summary>
        private static bool IsStock(Texture t)
        {
            if (t == null || string.IsNullOrEmpty(t.name)) return false;
            var n = t.name;
            for (int i = 0; i < SuitLibrary.StockTextureNames.Count; i++)
                if (n.IndexOf(SuitLibrary.StockTextureNames[i], StringComparison.OrdinalIgnoreCase) >= 0)
                    return true;
            return false;
        }

        private static bool IsCustom(Texture t)
        {
            // SuitLibrary names every loaded texture TexNamePrefix plus its suit id, so this
            // case-sensitive prefix test is what recognizes them.
            return t != null && !string.IsNullOrEmpty(t.name) &&
                   t.name.StartsWith(SuitLibrary.TexNamePrefix, StringComparison.Ordinal);
        }

        /// <summary>
        /// Decides from a shared material, without instancing it, whether Apply would change it: a
        /// stock texture changes only when a target exists, and a custom one only when it differs
        /// from the target, where a null target means restore stock.
        /// </summary>
        private static bool NeedsChange(Material m, Texture2D target)
        {
            if (m == null) return false;
            var t = m.mainTexture;
            if (t == null) return false;
            if (IsStock(t)) return target != null;
            return IsCustom(t) && t != target;
        }

        private static void Apply(GameObject go, string kerbalName)
        {
            // A suit id that is assigned but missing from Suits leaves target null, so that kerbal
            // is treated exactly like Stock.
            var suitId = SuitLibrary.GetSuit(kerbalName);
            Texture2D target = null;
            if (suitId != null) SuitLibrary.Suits.TryGetValue(suitId, out target);

            var state = go.GetComponent<SuitState>();
            if (target == null && state == null) return; // never touched, stay stock

            // Inactive children are included, so parts that are hidden at scan time are retextured
            // too; once SuitState exists, a null target still walks here to revert custom
            // textures.
            var renderers = go.GetComponentsInChildren<Renderer>(true);
            for (int r = 0; r < renderers.Length; r++)
            {
                var renderer = renderers[r];
                // Only mesh-based renderers are considered; other renderer types on the kerbal are
                // never retextured.
                if (!(renderer is SkinnedMeshRenderer || renderer is MeshRenderer)) continue;

                // Reading renderer.materials creates per-renderer copies, so sharedMaterials are
                // checked first and one material needing change is enough to proceed.
                bool needed = false;
                var sharedMats = renderer.sharedMaterials;
                for (int m = 0; m < sharedMats.Length; m++)
                    if (NeedsChange(sharedMats[m], target)) { needed = true; break; }
                if (!needed) continue;                 // avoids renderer.materials leaks every cycle

                // SuitState is added on the first real change, which is what lets later scans with
                // a null target reach this object to revert it.
                if (state == null) state = go.AddComponent<SuitState>();
                var mats = renderer.materials;         // instanced copies, only when actually changing

                for (int m = 0; m < mats.Length; m++)
                {
                    var mat = mats[m];
                    if (mat == null) continue;
                    var tex = mat.mainTexture;
                    if (tex == null) continue;

                    if (IsStock(tex))
                    {
                        if (target != null)
                        {
                            // The original is recorded per instanced material and also kept
                            // globally as a fallback for materials with no recorded original.
                            state.Originals[mat] = tex;
                            SuitLibrary.LastStockTexture = tex;
                            mat.mainTexture = target;
                        }
                    }
                    else if (IsCustom(tex))
                    {
                        if (target == null)
                        {
                            Texture orig;
                            // With no original recorded for this material, the last stock texture
                            // seen anywhere is used; if neither exists, the custom texture stays.
                            if (!state.Originals.TryGetValue(mat, out orig))
                                orig = SuitLibrary.LastStockTexture;
                            if (orig != null) mat.mainTexture = orig;
                        }
                        else
                        {
                            // Switching between two custom suits leaves Originals untouched, so it
                            // still holds the stock texture from the first swap.
                            mat.mainTexture = target;
                        }
                    }
                }
            }
        }
    }

    // =====================================================================
    // Plugin toolbar button + roster window.
    // =====================================================================
    [KSPAddon(KSPAddon.Startup.EveryScene, false)]
    public class SuitUI : MonoBehaviour
    {
        /// <summary>
        /// Null whenever no button is registered; AddButton and RemoveButton test it so the button
        /// is never added or removed twice.
        /// </summary>
        private ApplicationLauncherButton button;
        private bool show;
        /// <summary>
        /// Set by the astronaut complex spawn and despawn events, so the window also shows while
        /// the complex is open even with the button off.
        /// </summary>
        private bool inComplex;
        /// <summary>
        /// GUILayout.Window returns the moved rectangle, which is stored back here so the window
        /// stays where it was dragged.
        /// </summary>
        private Rect win = new Rect(220, 120, 380, 440);
        private Vector2 scroll;

        private static Texture2D icon;
        private const int WinId = 20036;

        private void Start()
        {
            var sc = HighLogic.LoadedScene;
            // These two scenes match the AppScenes given to the launcher button.
            if (sc != GameScenes.SPACECENTER && sc != GameScenes.FLIGHT)
            {
                Destroy(this);
                return;
            }
            SuitLibrary.EnsureLoaded();
            GameEvents.onGUIApplicationLauncherReady.Add(AddButton);
            GameEvents.onGUIApplicationLauncherDestroyed.Add(RemoveButton);
            GameEvents.onGUIAstronautComplexSpawn.Add(OnComplexOpen);
            GameEvents.onGUIAstronautComplexDespawn.Add(OnComplexClose);
            // The launcher may already be ready before the subscription above, so the button is
            // added directly; the null check in AddButton stops the event from adding a second
            // one.
            if (ApplicationLauncher.Ready) AddButton();
        }

        private void OnDestroy()
        {
            // Each subscription made in Start is removed here so events stop calling into a
            // destroyed component.
            GameEvents.onGUIApplicationLauncherReady.Remove(AddButton);
            GameEvents.onGUIApplicationLauncherDestroyed.Remove(RemoveButton);
            GameEvents.onGUIAstronautComplexSpawn.Remove(OnComplexOpen);
            GameEvents.onGUIAstronautComplexDespawn.Remove(OnComplexClose);
            RemoveButton();
        }

        private void OnComplexOpen() { inComplex = true; }
        private void OnComplexClose() { inComplex = false; }

        private void AddButton()
        {
            if (button != null || ApplicationLauncher.Instance == null) return;
            // The on and off callbacks only flip show; the four nulls are the unused hover,
            // hover-out, enable and disable callbacks.
            button = ApplicationLauncher.Instance.AddModApplication(
                () => show = true,
                () => show = false, null, null, null, null,
                ApplicationLauncher.AppScenes.SPACECENTER | ApplicationLauncher.AppScenes.FLIGHT,
                GetIcon());
        }

        private void RemoveButton()
        {
            if (button != null && ApplicationLauncher.Instance != null)
                ApplicationLauncher.Instance.RemoveModApplication(button);
            button = null;
        }

        /// <summary>
        /// Builds a 38×38 icon once and caches it statically, colouring each pixel by its distance
        /// from the centre (18.5, 18.5): under 10 white, 10 to 14 dark, else orange. E.g. pixel
        /// (18,18) is about 0.7 away and white, while (0,0) is about 26.2 away and orange.
        /// </summary>
        private static Texture2D GetIcon()
        {
            if (icon != null) return icon;
            icon = new Texture2D(38, 38, TextureFormat.RGBA32, false);
            var orange = new Color(0.90f, 0.40f, 0.10f, 1f);
            var dark = new Color(0.15f, 0.15f, 0.15f, 1f);
            var white = new Color(0.85f, 0.90f, 0.95f, 1f);
            for (int y = 0; y < 38; y++)
                for (int x = 0; x < 38; x++)
                {
                    float d = Vector2.Distance(new Vector2(x, y), new Vector2(18.5f, 18.5f));
                    Color c = orange;
                    if (d < 14f) c = dark;
                    if (d < 10f) c = white;
                    icon.SetPixel(x, y, c);
                }
            // Apply uploads the SetPixel changes to the GPU; without it the icon would not show
            // them.
            icon.Apply();
            return icon;
        }

        /// <summary>
        /// In flight only the active vessel's crew is listed; elsewhere the roster's Crew is copied
        /// to a list, and with no game loaded the list is empty.
        /// </summary>
        private IEnumerable<ProtoCrewMember> GetCrew()
        {
            if (HighLogic.LoadedScene == GameScenes.FLIGHT && FlightGlobals.ActiveVessel != null)
                return FlightGlobals.ActiveVessel.GetVesselCrew();
            if (HighLogic.CurrentGame != null && HighLogic.CurrentGame.CrewRoster != null)
                return HighLogic.CurrentGame.CrewRoster.Crew.ToList();
            return new List<ProtoCrewMember>();
        }

        private void OnGUI()
        {
            if (!show && !inComplex) return;
            GUI.skin = HighLogic.Skin;
            string title = HighLogic.LoadedScene == GameScenes.FLIGHT
                ? "EVA Suits - Current Vessel Crew"
                : "EVA Suits - Crew Roster";
            win = GUILayout.Window(WinId, win, Draw, title);
        }

        private void Draw(int id)
        {
            // The roster is still drawn below this message, so Stock can be chosen for every
            // kerbal.
            if (SuitLibrary.Suits.Count == 0)
            {
                GUILayout.Label("No orangeSuite_diffuse_*.png files found next to the plugin.");
            }

            scroll = GUILayout.BeginScrollView(scroll);
            var crew = GetCrew();
            foreach (var kerbal in crew)
            {
                var current = SuitLibrary.GetSuit(kerbal.name);
                GUILayout.BeginVertical(GUI.skin.box);
                GUILayout.Label(kerbal.name + "   [" + (current == null ? "Stock" : SuitLibrary.Pretty(current)) + "]");
                GUILayout.BeginHorizontal();

                bool stockOn = current == null;
                // Toggle returns its new state, and acting only when it was off makes the buttons
                // behave as radio buttons: clicking the selected one does nothing.
                if (GUILayout.Toggle(stockOn, "Stock", GUI.skin.button) && !stockOn)
                    SuitLibrary.SetSuit(kerbal.name, null);

                // Ids are sorted so button order is stable between frames; the match uses the same
                // ignore-case rule as the Suits keys.
                foreach (var suitId in SuitLibrary.Suits.Keys.OrderBy(k => k))
                {
                    bool on = string.Equals(current, suitId, StringComparison.OrdinalIgnoreCase);
                    if (GUILayout.Toggle(on, SuitLibrary.Pretty(suitId), GUI.skin.button) && !on)
                        SuitLibrary.SetSuit(kerbal.name, suitId);
                }

                GUILayout.EndHorizontal();
                GUILayout.EndVertical();
            }
            GUILayout.EndScrollView();

            if (GUILayout.Button("Dump kerbal texture names to KSP.log"))
                Dump();

            // Called last with no rectangle, so the whole window drags while the controls drawn
            // above still receive their clicks first.
            GUI.DragWindow();
        }

        /// <summary>
        /// Logs every material of every Kerbal and KerbalEVA object in the scene, whatever suit is
        /// assigned.
        /// </summary>
        private static void Dump()
        {
            var kerbals = FindObjectsOfType<Kerbal>();
            for (int i = 0; i < kerbals.Length; i++)
            {
                var k = kerbals[i];
                DumpObject(k.gameObject, "Kerbal " + (k.protoCrewMember != null ? k.protoCrewMember.name : "?"));
            }
            var evas = FindObjectsOfType<KerbalEVA>();
            for (int i = 0; i < evas.Length; i++)
            {
                var e = evas[i];
                DumpObject(e.gameObject, "KerbalEVA " + e.name);
            }
        }

        internal static void DumpObject(GameObject go, string label)
        {
            // sharedMaterials are read so logging never instances materials; inactive children are
            // included and null materials skipped, giving one log line per material.
            var renderers = go.GetComponentsInChildren<Renderer>(true);
            for (int r = 0; r < renderers.Length; r++)
            {
                var mats = renderers[r].sharedMaterials;
                for (int m = 0; m < mats.Length; m++)
                {
                    var mat = mats[m];
                    if (mat == null) continue;
                    Debug.Log("[NDCustomEVA] " + label + " | renderer=" + renderers[r].name +
                              " | material=" + mat.name +
                              " | shader=" + (mat.shader != null ? mat.shader.name : "null") +
                              " | mainTexture=" + (mat.mainTexture != null ? mat.mainTexture.name : "null"));
                }
            }
        }
    }
}
