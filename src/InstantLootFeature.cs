/*
 * Speeds up creature death loot and replaces vanilla pickup messages with a stacked on-screen
 * feed. A Ragdoll.Awake postfix starts DropNow on a persistent host component. After DropDelay,
 * and only on the ragdoll's network owner, DropNow invokes Ragdoll's SpawnLoot by reflection with
 * _spawningLoot set, then chains DestroyNow, which removes the body; the vanilla
 * Ragdoll.DestroyNow is skipped while the feature is on. An ItemDrop.Awake postfix uses
 * _spawningLoot to recognise drops created during that call and delays their auto-pickup. Other
 * patches throttle and widen the local player's auto-pickup and route pickup messages into
 * PickupFeed, which merges lines by name, ages them in Update and draws them in OnGUI.
 */
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace TorviRex;

internal sealed class InstantLootFeature : IKingFeature
{
    private enum NotificationAnchor
    {
        BottomRight,
        BottomLeft,
        TopRight,
        TopLeft,
    }

    private const string Section = "InstantLoot";
    /// <summary>
    /// Looked up once by name and parameter type; if the lookup returns null, DropNow spawns
    /// nothing but still chains the destroy.
    /// </summary>
    private static readonly MethodInfo SpawnLootMethod = AccessTools.Method(
        typeof(Ragdoll),
        "SpawnLoot",
        new[] { typeof(Vector3) });

    private static ConfigEntry<bool> _featureEnabled;
    private static ConfigEntry<float> _dropDelay;
    private static ConfigEntry<float> _destroyDelay;
    private static ConfigEntry<float> _autoPickupDelay;
    private static ConfigEntry<float> _autoPickupRange;
    private static ConfigEntry<bool> _notificationEnabled;
    private static ConfigEntry<NotificationAnchor> _notificationAnchor;
    private static ConfigEntry<int> _notificationX;
    private static ConfigEntry<int> _notificationY;
    private static ConfigEntry<int> _notificationWidth;
    private static ConfigEntry<int> _notificationHeight;
    private static ConfigEntry<float> _notificationOpacity;
    private static ConfigEntry<float> _notificationLinger;
    private static ConfigEntry<int> _notificationFontSize;
    /// <summary>
    /// Set only for the duration of the synchronous SpawnLoot invoke, so ItemDrops whose Awake runs
    /// inside that call can be told apart from every other drop.
    /// </summary>
    private static bool _spawningLoot;
    /// <summary>
    /// Runs every coroutine this feature starts; its GameObject is kept across scene loads.
    /// </summary>
    private static InstantLootHost _host;

    public string Name => Section;

    public void Init(ConfigFile config, Harmony harmony)
    {
        _featureEnabled = config.Bind(
            FeatureToggles.Section, Section, true,
            "When on (default), creature loot spawns almost immediately on death instead of waiting through the full death animation, and you can tune ragdoll lifetime, auto-pickup delay/range, and a stacked pickup notification feed. When off, death loot and pickup messages behave like vanilla. " +
            "What you see: bodies drop loot quickly and may vanish sooner; loot can auto-vacuum from farther away. Multiplayer: loot spawn and ragdoll destroy run only on the ragdoll owner so peers do not duplicate drops. " +
            "Timing and UI settings are per-client and do not need to match for sync safety the way StackSize does.");
        _dropDelay = config.Bind(
            Section, "DropDelay", 0.01f,
            "Seconds after a ragdoll appears before its loot is spawned. Default is 0.01 (near-instant). A negative value skips spawning loot and only destroys the body. Requires Features.InstantLoot. " +
            "Multiplayer: only the ragdoll ZNetView owner spawns loot. Local timing preference.");
        _destroyDelay = config.Bind(
            Section, "DestroyDelay", 0.05f,
            "Seconds a ragdoll remains in the world before it is destroyed after loot handling. Default is 0.05. Higher values leave corpses visible longer; lower values clear bodies faster. Requires Features.InstantLoot. " +
            "Multiplayer: only the ragdoll owner destroys it. Local timing preference.");
        _autoPickupDelay = config.Bind(
            Section, "AutoPickupDelay", 0.01f,
            "Seconds before monster loot ItemDrops become eligible for auto-pickup after they spawn. Default is 0.01. Set to 0 to keep vanilla auto-pickup timing so piles stay longer before vacuuming. Manual use-key pickup always works. Local client setting.");
        _autoPickupRange = config.Bind(
            Section, "AutoPickupRange", 10f,
            "How far (in meters) your local player auto-picks up eligible ground loot. Default is 10. Larger values scoop farther piles; smaller values feel closer to vanilla. Does not change other players' pickup range. Local client setting.");
        _notificationEnabled = config.Bind(
            Section, "NotificationEnabled", true,
            "When true (default), pickups show in a stacked loot feed window instead of vanilla one-at-a-time floating messages. When false, vanilla pickup messages return. Local UI only — other players do not see your feed and do not need this setting.");
        _notificationAnchor = config.Bind(
            Section, "NotificationAnchor", NotificationAnchor.BottomRight,
            "Screen corner the stacked loot window is measured from. Default is BottomRight. Combined with NotificationWindowX/Y to place the feed. Local UI preference.");
        _notificationX = config.Bind(
            Section, "NotificationWindowX", 20,
            "Horizontal pixel offset of the loot feed from the chosen NotificationAnchor corner. Default is 20. Local UI preference.");
        _notificationY = config.Bind(
            Section, "NotificationWindowY", 20,
            "Vertical pixel offset of the loot feed from the chosen NotificationAnchor corner. Default is 20. Local UI preference.");
        _notificationWidth = config.Bind(
            Section, "NotificationWindowWidth", 250,
            "Width in pixels of the stacked loot pickup window. Default is 250. Local UI preference.");
        _notificationHeight = config.Bind(
            Section, "NotificationWindowHeight", 120,
            "Height in pixels of the stacked loot pickup window. Default is 120. Local UI preference.");
        _notificationOpacity = config.Bind(
            Section, "NotificationOpacity", 0.72f,
            "Background opacity of the loot feed window from 0 (invisible) to 1 (fully solid). Default is 0.72. Local UI preference.");
        _notificationLinger = config.Bind(
            Section, "NotificationLinger", 8f,
            "Seconds each pickup line remains visible in the loot feed before fading out. Default is 8. Local UI preference.");
        _notificationFontSize = config.Bind(
            Section, "NotificationFontSize", 15,
            "Font size for item names and amounts in the loot feed. Default is 15. Local UI preference.");

        // The same object carries PickupFeed, whose Awake publishes PickupFeed.Instance.
        GameObject host = new GameObject("TorviRex_InstantLoot");
        Object.DontDestroyOnLoad(host);
        _host = host.AddComponent<InstantLootHost>();
        host.AddComponent<PickupFeed>();

        harmony.PatchAll(typeof(Ragdoll_Awake_Patch));
        harmony.PatchAll(typeof(Ragdoll_DestroyNow_Patch));
        harmony.PatchAll(typeof(ItemDrop_Awake_Patch));
        harmony.PatchAll(typeof(Player_AutoPickup_Patch));
        harmony.PatchAll(typeof(Character_ShowPickupMessage_Patch));
    }

    /// <summary>
    /// The null check covers patches that run before Init has bound the config.
    /// </summary>
    private static bool IsEnabled => _featureEnabled != null && _featureEnabled.Value;

    /// <summary>
    /// A negative DropDelay skips loot entirely and goes straight to DestroyNow; zero proceeds in
    /// the same frame. After the wait, the ragdoll, view validity, ownership and the toggle are
    /// checked again, and only the owner spawns loot so peers do not duplicate drops.
    /// </summary>
    private static IEnumerator DropNow(Ragdoll ragdoll, ZNetView nview, EffectList removeEffect)
    {
        float delay = _dropDelay.Value;
        if (delay < 0f)
        {
            if (_host != null) _host.StartCoroutine(DestroyNow(ragdoll, nview, removeEffect));
            yield break;
        }
        if (delay > 0f) yield return new WaitForSeconds(delay);
        if (!IsEnabled || ragdoll == null || nview == null || !nview.IsValid() || !nview.IsOwner())
            yield break;

        // Loot spawns at the average body position unless the ragdoll has a loot spawn joint,
        // which takes precedence.
        Vector3 point = ragdoll.GetAverageBodyPosition();
        if (ragdoll.m_lootSpawnJoint != null)
            point = ragdoll.m_lootSpawnJoint.transform.position;

        // try/finally clears the flag even if Invoke throws, so later unrelated drops are not
        // mistaken for loot.
        _spawningLoot = true;
        try
        {
            if (SpawnLootMethod != null)
                SpawnLootMethod.Invoke(ragdoll, new object[] { point });
        }
        finally
        {
            _spawningLoot = false;
        }

        if (_host != null) _host.StartCoroutine(DestroyNow(ragdoll, nview, removeEffect));
    }

    private static IEnumerator DestroyNow(Ragdoll ragdoll, ZNetView nview, EffectList removeEffect)
    {
        // The wait is measured from loot spawn, so DropDelay is subtracted to make the total since
        // Awake roughly DestroyDelay. Defaults: 0.05 - 0.01 = 0.04s. DropDelay -1 counts as 0,
        // giving 0.05s; DropDelay 0.1 with DestroyDelay 0.05 gives 0, so the body goes right after
        // loot.
        float wait = Mathf.Max(_destroyDelay.Value - Mathf.Max(_dropDelay.Value, 0f), 0f);
        if (wait > 0f) yield return new WaitForSeconds(wait);
        if (!IsEnabled || ragdoll == null || nview == null || !nview.IsValid() || !nview.IsOwner())
            yield break;

        Vector3 point = ragdoll.GetAverageBodyPosition();
        // The removal effect is played at the body position before the networked destroy.
        if (removeEffect != null)
            removeEffect.Create(point, Quaternion.identity, null, 1f, -1, ZDOID.None);
        if (ZNetScene.instance != null)
            ZNetScene.instance.Destroy(ragdoll.gameObject);
    }

    /// <summary>
    /// Re-enables auto-pickup after the delay; the null check covers a drop that was picked up or
    /// destroyed in the meantime.
    /// </summary>
    private static IEnumerator EnableAutoPickupLater(ItemDrop drop, float delay)
    {
        if (delay > 0f) yield return new WaitForSeconds(delay);
        if (drop != null) drop.m_autoPickup = true;
    }

    /// <summary>
    /// Empty component that exists only so static code has something to call StartCoroutine on.
    /// </summary>
    private sealed class InstantLootHost : MonoBehaviour { }

    [HarmonyPatch(typeof(Ragdoll), "Awake")]
    private static class Ragdoll_Awake_Patch
    {
        /// <summary>
        /// The triple-underscore parameters are Harmony injections of Ragdoll's private m_nview and
        /// m_removeEffect fields.
        /// </summary>
        private static void Postfix(Ragdoll __instance, ZNetView ___m_nview, EffectList ___m_removeEffect)
        {
            if (!IsEnabled || ZNetScene.instance == null || _host == null) return;
            _host.StartCoroutine(DropNow(__instance, ___m_nview, ___m_removeEffect));
        }
    }

    [HarmonyPatch(typeof(Ragdoll), "DestroyNow")]
    private static class Ragdoll_DestroyNow_Patch
    {
        /// <summary>
        /// Returning false skips the vanilla destroy whenever the feature is on, leaving body
        /// removal to the DestroyNow coroutine; when off, vanilla runs.
        /// </summary>
        private static bool Prefix() { return !IsEnabled; }
    }

    [HarmonyPatch(typeof(ItemDrop), "Awake")]
    private static class ItemDrop_Awake_Patch
    {
        private static void Postfix(ItemDrop __instance)
        {
            // Only drops created during SpawnLoot that would auto-pickup are held back, and only
            // when AutoPickupDelay is positive; 0 leaves vanilla timing.
            if (!IsEnabled || !_spawningLoot || _autoPickupDelay.Value <= 0f || !__instance.m_autoPickup) return;
            __instance.m_autoPickup = false;
            if (_host != null) _host.StartCoroutine(EnableAutoPickupLater(__instance, _autoPickupDelay.Value));
        }
    }

    [HarmonyPatch(typeof(Player), "AutoPickup")]
    private static class Player_AutoPickup_Patch
    {
        /// <summary>
        /// Minimum gap between allowed AutoPickup runs, measured in unscaled time so a changed time
        /// scale does not affect it.
        /// </summary>
        private const float MinIntervalSeconds = 0.25f;
        private static float _nextAllowedUnscaled;

        private static bool Prefix(Player __instance)
        {
            if (!IsEnabled || __instance != Player.m_localPlayer) return true;
            float now = Time.unscaledTime;
            // Calls within 0.25s of the last allowed one return false and skip vanilla AutoPickup
            // entirely; each allowed call also writes the configured range onto the player.
            if (now < _nextAllowedUnscaled) return false;
            _nextAllowedUnscaled = now + MinIntervalSeconds;
            __instance.m_autoPickupRange = _autoPickupRange.Value;
            return true;
        }
    }

    [HarmonyPatch(typeof(Character), "ShowPickupMessage")]
    private static class Character_ShowPickupMessage_Patch
    {
        private static bool Prefix(Character __instance, ItemDrop.ItemData item, int amount)
        {
            // Returning false suppresses the vanilla floating message for the local player and
            // sends the pickup to the feed instead.
            if (!IsEnabled || !_notificationEnabled.Value || __instance != Player.m_localPlayer) return true;
            if (PickupFeed.Instance != null) PickupFeed.Instance.Add(item, amount);
            return false;
        }
    }

    private sealed class PickupFeed : MonoBehaviour
    {
        private const float FadeOutSeconds = 0.8f;
        /// <summary>
        /// Oldest first; new and updated lines go to the end, which is drawn at the bottom of the
        /// panel.
        /// </summary>
        private readonly List<Line> _lines = new List<Line>();
        private Texture2D _pixel;
        private GUIStyle _nameStyle;
        private GUIStyle _amountStyle;
        /// <summary>
        /// Panel fade from 0 to 1, pulled toward 1 while any line exists and toward 0 otherwise.
        /// </summary>
        private float _panelAlpha;
        /// <summary>
        /// -1 forces EnsureStyles to build the styles on the first OnGUI.
        /// </summary>
        private int _cachedFontSize = -1;

        public static PickupFeed Instance { get; private set; }

        /// <summary>
        /// Row height is the font size (at least 8) plus 9; the default 15 gives 24.
        /// </summary>
        private static float LineHeight => Mathf.Max(8, _notificationFontSize.Value) + 9f;

        private void Awake()
        {
            Instance = this;
            // A 1x1 white texture tinted through GUI.color is used to draw every solid rectangle.
            _pixel = new Texture2D(1, 1, TextureFormat.RGBA32, false);
            _pixel.SetPixel(0, 0, Color.white);
            _pixel.Apply();
            _pixel.hideFlags = HideFlags.HideAndDontSave;
        }

        private void OnDestroy()
        {
            if (Instance == this) Instance = null;
            if (_pixel != null) Destroy(_pixel);
        }

        /// <summary>
        /// Ignores invalid items and non-positive amounts. The name is localized when Localization
        /// exists, and falls back to the drop prefab name or "Item" when empty.
        /// </summary>
        public void Add(ItemDrop.ItemData item, int amount)
        {
            if (!_notificationEnabled.Value || item?.m_shared == null || amount <= 0) return;

            string name = item.m_shared.m_name;
            if (Localization.instance != null) name = Localization.instance.Localize(name);
            if (string.IsNullOrEmpty(name)) name = item.m_dropPrefab != null ? item.m_dropPrefab.name : "Item";

            Texture icon = null;
            Rect uv = new Rect(0f, 0f, 1f, 1f);
            // The icon comes from the item's variant, clamped into the icon array. Its UV converts
            // the sprite's pixel rect in the atlas to normalized coordinates, e.g. x 64, width 64
            // in a 256-wide atlas gives x 0.25, width 0.25.
            if (item.m_shared.m_icons is { Length: > 0 })
            {
                Sprite sprite = item.m_shared.m_icons[Mathf.Clamp(item.m_variant, 0, item.m_shared.m_icons.Length - 1)];
                if (sprite != null && sprite.texture != null)
                {
                    icon = sprite.texture;
                    Rect rect = sprite.textureRect;
                    int atlasWidth = sprite.texture.width;
                    int atlasHeight = sprite.texture.height;
                    if (atlasWidth > 0f && atlasHeight > 0f && rect.width > 0f && rect.height > 0f)
                        uv = new Rect(rect.x / atlasWidth, rect.y / atlasHeight, rect.width / atlasWidth, rect.height / atlasHeight);
                }
            }

            // Lines merge by display name: the amount adds up, age and punch reset, and the line
            // moves to the end so it shows as newest. The icon of the first pickup is kept.
            for (int i = 0; i < _lines.Count; i++)
            {
                if (_lines[i].Name != name) continue;
                _lines[i].Amount += amount;
                _lines[i].Age = 0f;
                _lines[i].Punch = 1f;
                Line updated = _lines[i];
                _lines.RemoveAt(i);
                _lines.Add(updated);
                return;
            }

            _lines.Add(new Line
            {
                Name = name,
                Amount = amount,
                Icon = icon,
                Uv = uv,
                Age = 0f,
                Punch = 1f,
                Slide = 0f,
            });

            // Capacity is max(1, floor((max(40, height) - 16) / LineHeight)); defaults give
            // floor(104 / 24) = 4. The oldest lines are dropped from the front.
            int maxLines = Mathf.Max(1, Mathf.FloorToInt((Mathf.Max(40, _notificationHeight.Value) - 16f) / LineHeight));
            while (_lines.Count > maxLines) _lines.RemoveAt(0);
        }

        /// <summary>
        /// Uses unscaled delta time so fades and removal continue while game time is scaled.
        /// Turning notifications off empties the feed at once.
        /// </summary>
        private void Update()
        {
            if (!_notificationEnabled.Value)
            {
                _lines.Clear();
                _panelAlpha = 0f;
                return;
            }

            float dt = Time.unscaledDeltaTime;
            float linger = Mathf.Max(0.5f, _notificationLinger.Value);
            // Iterates backwards so RemoveAt does not skip elements. Punch decays from 1 to 0 over
            // 0.25s and Slide rises to 1 over 0.125s; linger has a 0.5s floor.
            for (int i = _lines.Count - 1; i >= 0; i--)
            {
                Line line = _lines[i];
                line.Age += dt;
                line.Punch = Mathf.MoveTowards(line.Punch, 0f, dt * 4f);
                line.Slide = Mathf.MoveTowards(line.Slide, 1f, dt * 8f);
                if (line.Age >= linger) _lines.RemoveAt(i);
            }

            // The panel fades in or out over 0.2s.
            _panelAlpha = Mathf.MoveTowards(_panelAlpha, _lines.Count > 0 ? 1f : 0f, dt * 5f);
        }

        private void OnGUI()
        {
            // Nothing is drawn when the panel is nearly invisible, there is no local player, or
            // the user has hidden the HUD.
            if (!IsEnabled || !_notificationEnabled.Value || _panelAlpha <= 0.01f) return;
            if (Player.m_localPlayer == null || (Hud.instance != null && Hud.IsUserHidden())) return;

            EnsureStyles();
            // Size floors of 80x40 keep the layout math positive.
            int width = Mathf.Max(80, _notificationWidth.Value);
            int height = Mathf.Max(40, _notificationHeight.Value);
            GetWindowRect(width, height, out float x, out float y);
            Rect panel = new Rect(x, y, width, height);

            float opacity = Mathf.Clamp01(_notificationOpacity.Value) * _panelAlpha;
            // Right-side anchors put the accent strip on the right edge and slide new lines in
            // from the right.
            bool alignRight = _notificationAnchor.Value == NotificationAnchor.BottomRight ||
                              _notificationAnchor.Value == NotificationAnchor.TopRight;

            Color savedColor = GUI.color;
            // Three layers follow: a dark background, a 3px gold strip on the anchor side, and a
            // faint 1px top highlight.
            GUI.color = new Color(0.04f, 0.05f, 0.06f, opacity);
            GUI.DrawTexture(panel, _pixel);
            GUI.color = new Color(0.82f, 0.68f, 0.32f, Mathf.Min(1f, opacity + 0.12f));
            float strip = alignRight ? panel.xMax - 3f : panel.x;
            GUI.DrawTexture(new Rect(strip, panel.y, 3f, panel.height), _pixel);
            GUI.color = new Color(1f, 1f, 1f, 0.1f * _panelAlpha);
            GUI.DrawTexture(new Rect(panel.x, panel.y, panel.width, 1f), _pixel);

            float lineHeight = LineHeight;
            float linger = Mathf.Max(0.5f, _notificationLinger.Value);
            GUI.BeginGroup(panel);
            // Rows stack upward from 8px above the bottom, newest first; the loop stops once a row
            // would start above y 6.
            float cursorY = panel.height - 8f;
            for (int i = _lines.Count - 1; i >= 0; i--)
            {
                Line line = _lines[i];
                cursorY -= lineHeight;
                if (cursorY < 6f) break;

                float fade = 1f;
                // A line fades over its last 0.8s: with linger 8 and age 7.6, fade is (8 - 7.6) /
                // 0.8 = 0.5, then it is scaled by the panel alpha.
                if (line.Age > linger - FadeOutSeconds)
                    fade = Mathf.Clamp01((linger - line.Age) / FadeOutSeconds);
                fade *= _panelAlpha;

                // A new line starts 36px off toward the anchor side and slides into place as Slide
                // reaches 1.
                float slide = (1f - line.Slide) * 36f;
                if (!alignRight) slide = -slide;
                // The punch briefly enlarges the icon by up to 8% after each add.
                float punch = 1f + line.Punch * 0.08f;

                Rect row = new Rect(10f + slide, cursorY, panel.width - 18f, lineHeight);
                GUI.color = new Color(1f, 1f, 1f, fade);

                if (line.Icon != null)
                {
                    float iconSize = (lineHeight - 6f) * punch;
                    Rect iconRect = new Rect(row.x, row.y + (lineHeight - iconSize) * 0.5f, iconSize, iconSize);
                    GUI.DrawTextureWithTexCoords(iconRect, line.Icon, line.Uv);
                }

                // Text starts one row height in when there is an icon; the amount takes a 48px
                // column on the right, and the name reserves 52px for it.
                float textLeft = line.Icon != null ? lineHeight : 4f;
                Rect nameRect = new Rect(row.x + textLeft, row.y, row.width - textLeft - 52f, lineHeight);
                Rect amountRect = new Rect(row.x + row.width - 52f, row.y, 48f, lineHeight);

                _nameStyle.normal.textColor = new Color(0.95f, 0.92f, 0.82f, fade);
                _amountStyle.normal.textColor = new Color(0.92f, 0.78f, 0.38f, fade);
                GUI.Label(nameRect, line.Name, _nameStyle);
                GUI.Label(amountRect, "x" + line.Amount, _amountStyle);
            }

            GUI.EndGroup();
            GUI.color = savedColor;
        }

        /// <summary>
        /// Offsets are measured inward from the chosen corner, with the default branch handling
        /// BottomRight, and the result is clamped on screen. On a 1920-wide screen, width 250 and X
        /// offset 20 give x = 1650.
        /// </summary>
        private static void GetWindowRect(float width, float height, out float x, out float y)
        {
            int offsetX = _notificationX.Value;
            int offsetY = _notificationY.Value;
            switch (_notificationAnchor.Value)
            {
                case NotificationAnchor.BottomLeft:
                    x = offsetX;
                    y = Screen.height - height - offsetY;
                    break;
                case NotificationAnchor.TopRight:
                    x = Screen.width - width - offsetX;
                    y = offsetY;
                    break;
                case NotificationAnchor.TopLeft:
                    x = offsetX;
                    y = offsetY;
                    break;
                default:
                    x = Screen.width - width - offsetX;
                    y = Screen.height - height - offsetY;
                    break;
            }
            x = Mathf.Clamp(x, 0f, Mathf.Max(0f, Screen.width - width));
            y = Mathf.Clamp(y, 0f, Mathf.Max(0f, Screen.height - height));
        }

        private void EnsureStyles()
        {
            // The font size is clamped to 8..48, and the styles are rebuilt only when that clamped
            // size changes.
            int fontSize = Mathf.Clamp(_notificationFontSize.Value, 8, 48);
            if (_nameStyle != null && _cachedFontSize == fontSize) return;
            _cachedFontSize = fontSize;
            _nameStyle = new GUIStyle(GUI.skin.label) { fontSize = fontSize, fontStyle = FontStyle.Bold, alignment = TextAnchor.MiddleLeft, clipping = TextClipping.Clip, wordWrap = false };
            _amountStyle = new GUIStyle(GUI.skin.label) { fontSize = fontSize, fontStyle = FontStyle.Bold, alignment = TextAnchor.MiddleRight, clipping = TextClipping.Clip, wordWrap = false };
        }

        /// <summary>
        /// A reference type, so Add and Update modify lines in place through the list.
        /// </summary>
        private sealed class Line
        {
            public string Name;
            public int Amount;
            public Texture Icon;
            public Rect Uv;
            public float Age;
            public float Punch;
            public float Slide;
        }
    }
}
