/*
 * Builds an in-game settings panel for one shredder piece, entirely in code as a screen-space
 * overlay canvas, and defines the settings payload it edits and sends. Open reads the piece's
 * settings and Build clones them into a working copy. Each row's arrow buttons change that copy
 * and call Refresh to redraw the labels. Nothing reaches the piece until Save calls SendSettings.
 * Static _instance and Target track the single open panel, and Close, OnDestroy and Update's
 * checks clear them. ShredSettings serializes a length-prefixed Cut array followed by radius,
 * rarity and pause flag.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace PritaNex;

internal class SettingsUI : MonoBehaviour
{
    /// <summary>
    /// Only one panel exists at a time; Open closes any earlier one before storing the new instance
    /// here.
    /// </summary>
    private static SettingsUI _instance;
    /// <summary>
    /// Cached across panels; while it stays null, every Build tries FindFont again.
    /// </summary>
    private static TMP_FontAsset _font;

    internal static ShredderPiece Target { get; private set; }
    internal static bool IsOpen => _instance != null;

    private ShredSettings _edit;
    private RadiusRing _ring;
    private TMP_Text[] _cutValues;
    private TMP_Text _radiusValue;
    private TMP_Text _rarityValue;
    private TMP_Text _pauseValue;
    private TMP_Text _status;
    private TMP_Text _info;

    private static readonly Color Panel = new(0.10f, 0.08f, 0.06f, 0.96f);
    private static readonly Color Edge = new(0.55f, 0.42f, 0.22f, 1f);
    private static readonly Color Btn = new(0.30f, 0.23f, 0.14f, 1f);
    private static readonly Color BtnHi = new(0.45f, 0.34f, 0.18f, 1f);
    private static readonly Color Gold = new(1f, 0.82f, 0.45f, 1f);
    private static readonly string[] Rarities = { "Common only", "Up to Magic", "Up to Rare" };

    // ---------------- lifecycle ----------------

    internal static void Open(ShredderPiece target)
    {
        // A null or invalid target returns before Close, so an already open panel stays open.
        if (target == null || !target.Valid) return;
        Close();
        var go = new GameObject("PritaNex_Settings");
        _instance = go.AddComponent<SettingsUI>();
        // Set before Build because ShowRing and RefreshInfo read Target while the panel is being
        // built.
        Target = target;
        _instance.Build(target.ReadSettings());
    }

    internal static void Close()
    {
        // Destroy happens later in the frame, so the static fields are cleared right away here
        // instead of waiting for OnDestroy.
        if (_instance != null) Destroy(_instance.gameObject);
        _instance = null;
        Target = null;
    }

    private void OnDestroy()
    {
        // The ring goes with the panel however it closes: Close, Save, Cancel or Update's checks.
        if (_ring != null) Destroy(_ring.gameObject);
        // Open calls Close and then creates a new instance, so the old panel's delayed OnDestroy
        // may run after _instance already points to the new one; this check keeps it from clearing
        // that newer state.
        if (_instance == this)
        {
            _instance = null;
            Target = null;
        }
    }

    private void Update()
    {
        // Close when far away, dead, or when the inventory steals focus.
        var player = Player.m_localPlayer;
        // Distance is straight-line, in world units, from the player to the piece; beyond 8 the
        // panel closes without saving.
        if (Target == null || !Target.Valid || player == null || player.IsDead()
            || Vector3.Distance(player.transform.position, Target.transform.position) > 8f
            || InventoryGui.IsVisible())
        {
            Close();
            return;
        }
        // Keeps the ring matching the edited, unsaved radius.
        if (_ring != null) _ring.Radius = _edit.Radius;
        // Status refreshes every 15th frame, about four times a second at 60 fps.
        if (Time.frameCount % 15 == 0) RefreshInfo();
    }

    // ---------------- construction ----------------

    private void Build(ShredSettings current)
    {
        // The arrows edit a copy, so Cancel can drop changes without touching what ReadSettings
        // returned.
        _edit = current.Clone();
        _font = _font ?? FindFont();

        var canvas = gameObject.AddComponent<Canvas>();
        canvas.renderMode = RenderMode.ScreenSpaceOverlay;
        canvas.sortingOrder = 200;
        var scaler = gameObject.AddComponent<CanvasScaler>();
        scaler.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize;
        scaler.referenceResolution = new Vector2(1920, 1080);
        scaler.matchWidthOrHeight = 0.5f;
        gameObject.AddComponent<GraphicRaycaster>();

        bool pov = Compat.Pov;
        // 650 units tall, or 730 when the PoV rarity row and its extra info lines are shown.
        float height = 650f + (pov ? 80f : 0f);
        var panelRt = Rect("Panel", transform, new Vector2(620, height), Vector2.zero);
        var img = panelRt.gameObject.AddComponent<Image>();
        img.color = Panel;
        var outline = panelRt.gameObject.AddComponent<Outline>();
        outline.effectColor = Edge;
        outline.effectDistance = new Vector2(2f, -2f);

        // Layout walks downward from the top. With height 650 the title sits at 285, the subtitle
        // at 241 and the first category row at 195, and each row below it is 46 lower.
        float y = height / 2f - 40f;
        Label(panelRt, "Shredder", 34, Gold, new Vector2(0, y), new Vector2(560, 46));
        y -= 44f;
        Label(panelRt, "Shreds gear of the chosen biome tier and below from chests in range.", 17, Color.white * 0.85f,
            new Vector2(0, y), new Vector2(560, 26));
        y -= 46f;

        _cutValues = new TMP_Text[Salvage.CatCount];
        for (int i = 0; i < Salvage.CatCount; i++)
        {
            // A for-loop variable is shared by all iterations, so each lambda captures its own
            // copy; without it every button would use CatCount.
            int idx = i;
            // Tier steps are clamped to 0..Tiers.Max, and 0 shows as Off.
            _cutValues[i] = Row(panelRt, Salvage.CatNames[i], y, () => { _edit.Cut[idx] = Mathf.Max(0, _edit.Cut[idx] - 1); Refresh(); },
                () => { _edit.Cut[idx] = Mathf.Min(Tiers.Max, _edit.Cut[idx] + 1); Refresh(); });
            y -= 46f;
        }

        y -= 8f;
        // Rounding before the step snaps a fractional saved radius to whole meters: 5.6 becomes 6,
        // then 5 after "<". The range is 2 to Cfg.MaxRadius.
        _radiusValue = Row(panelRt, "Work radius", y, () => { _edit.Radius = Mathf.Max(2f, Mathf.Round(_edit.Radius) - 1f); Refresh(); },
            () => { _edit.Radius = Mathf.Min(Cfg.MaxRadius, Mathf.Round(_edit.Radius) + 1f); Refresh(); });
        y -= 46f;

        if (pov)
        {
            // Clamped to 0..2, the indexes of Rarities.
            _rarityValue = Row(panelRt, "PoV rarity", y, () => { _edit.MaxRarity = Mathf.Max(0, _edit.MaxRarity - 1); Refresh(); },
                () => { _edit.MaxRarity = Mathf.Min(2, _edit.MaxRarity + 1); Refresh(); });
            y -= 46f;
        }

        // Both arrows toggle the same flag.
        _pauseValue = Row(panelRt, "State", y, () => { _edit.Paused = !_edit.Paused; Refresh(); }, () => { _edit.Paused = !_edit.Paused; Refresh(); });
        y -= 52f;

        _status = Label(panelRt, "", 18, Color.white, new Vector2(0, y), new Vector2(560, 26));
        y -= 28f;
        // Placed 34 below y in a 92-tall, top-aligned box so the extra lines grow downward.
        _info = Label(panelRt, "", 15, Color.white * 0.75f, new Vector2(0, y - 34f), new Vector2(560, 92), TextAlignmentOptions.Top);

        Button(panelRt, "Save", new Vector2(-110f, -height / 2f + 38f), new Vector2(180, 44), () =>
        {
            // Sends the working copy; Target may already be null if the panel is closing.
            Target?.SendSettings(_edit);
            Close();
        });
        Button(panelRt, "Cancel", new Vector2(110f, -height / 2f + 38f), new Vector2(180, 44), Close);

        ShowRing();
        Refresh();
    }

    private void Refresh()
    {
        for (int i = 0; i < _cutValues.Length; i++)
            _cutValues[i].text = _edit.Cut[i] == 0
                ? "<color=#999999>Off</color>"
                : Tiers.Name(_edit.Cut[i]) + " and below";
        _radiusValue.text = $"{_edit.Radius:0} m";
        // The clamp guards against a received MaxRarity outside 0..2.
        if (_rarityValue != null) _rarityValue.text = Rarities[Mathf.Clamp(_edit.MaxRarity, 0, 2)];
        _pauseValue.text = _edit.Paused ? "<color=orange>Paused</color>" : "<color=#7CFC00>Running</color>";
        RefreshInfo();
    }

    private void RefreshInfo()
    {
        // Returns when there is no target or the labels have not been built yet.
        if (Target == null || _status == null) return;
        _status.text = Target.StatusLine();
        var lines = new List<string>();
        int shredded = Target.ShreddedCount;
        if (shredded > 0) lines.Add($"Shredded so far: {shredded}  (last: {Target.LastShredded})");
        if (Compat.Pov)
        {
            string owner = Target.BonusBy;
            lines.Add("Salvage bonus: " + (string.IsNullOrEmpty(owner) ? "none yet" : owner + "'s") + "  ·  Save to use yours");
            lines.Add("Uniques, legendaries, socketed and unidentified gear are always kept.");
        }
        else
            lines.Add($"Returns {Cfg.StandaloneShare * 100f:0}% of the materials.");
        lines.Add("Needs the item's crafting station within range.");
        _info.text = string.Join("\n", lines);
    }

    private void ShowRing()
    {
        // A failed ring is only logged. _ring stays null, and Update and OnDestroy skip it.
        try
        {
            _ring = RadiusRing.Create(Target.transform.position, _edit.Radius);
        }
        catch (Exception e)
        {
            Plugin.Log.LogWarning($"Radius ring unavailable: {e.Message}");
        }
    }

    // ---------------- widgets ----------------

    /// Name <   value   >  row. Returns the value label.
    private TMP_Text Row(RectTransform parent, string name, float y, Action less, Action more)
    {
        // Row layout: name on the left, "<" at x 10, value centered at 150, ">" at 290.
        Label(parent, name, 22, Gold, new Vector2(-170f, y), new Vector2(200, 36), TextAlignmentOptions.Left);
        Button(parent, "<", new Vector2(10f, y), new Vector2(40, 36), less);
        var value = Label(parent, "", 21, Color.white, new Vector2(150f, y), new Vector2(220, 36));
        Button(parent, ">", new Vector2(290f, y), new Vector2(40, 36), more);
        return value;
    }

    /// <summary>
    /// Anchors and pivot are centered, so pos is an offset from the parent's center.
    /// </summary>
    private static RectTransform Rect(string name, Transform parent, Vector2 size, Vector2 pos)
    {
        var go = new GameObject(name, typeof(RectTransform));
        var rt = (RectTransform)go.transform;
        rt.SetParent(parent, false);
        rt.pivot = new Vector2(0.5f, 0.5f);
        rt.anchorMin = rt.anchorMax = new Vector2(0.5f, 0.5f);
        rt.sizeDelta = size;
        rt.anchoredPosition = pos;
        return rt;
    }

    private static TMP_Text Label(RectTransform parent, string text, float size, Color color, Vector2 pos, Vector2 box,
        TextAlignmentOptions align = TextAlignmentOptions.Center)
    {
        GameObject go = Rect("Label", parent, box, pos).gameObject;
        go.SetActive(false);  // font must be assigned before the first mesh generation
        var tmp = go.AddComponent<TextMeshProUGUI>();
        // With no font found, the TextMeshPro default is kept.
        if (_font != null) tmp.font = _font;
        go.SetActive(true);
        tmp.text = text;
        tmp.fontSize = size;
        tmp.color = color;
        tmp.alignment = align;
        tmp.textWrappingMode = TextWrappingModes.Normal;
        tmp.richText = true;
        // Labels ignore raycasts so button captions do not take clicks from their buttons.
        tmp.raycastTarget = false;
        return tmp;
    }

    private static void Button(RectTransform parent, string text, Vector2 pos, Vector2 size, Action onClick)
    {
        var rt = Rect("Button", parent, size, pos);
        var img = rt.gameObject.AddComponent<Image>();
        // White base so the ColorBlock tints show their own colors.
        img.color = Color.white;
        var btn = rt.gameObject.AddComponent<Button>();
        var colors = btn.colors;
        colors.normalColor = Btn;
        colors.highlightedColor = BtnHi;
        colors.pressedColor = Edge;
        colors.selectedColor = Btn;
        btn.colors = colors;
        btn.targetGraphic = img;
        btn.onClick.AddListener(() => onClick());
        var outline = rt.gameObject.AddComponent<Outline>();
        outline.effectColor = Edge * 0.8f;
        Label(rt, text, 22, Color.white, Vector2.zero, size);
    }

    private static TMP_FontAsset FindFont()
    {
        try
        {
            var gui = InventoryGui.instance;
            // Prefers the inventory container title's font, then any loaded font whose name
            // contains "Averia", then any font at all; any exception yields null.
            if (gui != null && gui.m_containerName != null && gui.m_containerName.font != null) return gui.m_containerName.font;
            var all = Resources.FindObjectsOfTypeAll<TMP_FontAsset>();
            return all.FirstOrDefault(f => f.name.IndexOf("Averia", StringComparison.OrdinalIgnoreCase) >= 0)
                   ?? all.FirstOrDefault();
        }
        catch { return null; }
    }
}

/// Shared settings payload.
internal class ShredSettings
{
    /// <summary>
    /// Sized to the local category count; Read keeps that size whatever count arrives.
    /// </summary>
    public int[] Cut = new int[Salvage.CatCount];
    public float Radius;
    public int MaxRarity;
    public bool Paused;

    public void Write(ZPackage p)
    {
        // The length prefix lets Read cope with a sender whose category count differs.
        p.Write(Cut.Length);
        foreach (var c in Cut) p.Write(c);
        p.Write(Radius);
        p.Write(MaxRarity);
        p.Write(Paused);
    }

    public static ShredSettings Read(ZPackage p)
    {
        var s = new ShredSettings();
        int n = p.ReadInt();
        // Extra values are still read to keep the stream aligned but are dropped: with n=5 and 4
        // local slots, the fifth is discarded. Missing ones stay 0.
        for (int i = 0; i < n; i++)
        {
            int v = p.ReadInt();
            if (i < s.Cut.Length) s.Cut[i] = v;
        }
        s.Radius = p.ReadSingle();
        s.MaxRarity = p.ReadInt();
        s.Paused = p.ReadBool();
        return s;
    }

    public ShredSettings Clone()
    {
        // MemberwiseClone would share the Cut array, so it is replaced with its own copy.
        var c = (ShredSettings)MemberwiseClone();
        c.Cut = (int[])Cut.Clone();
        return c;
    }
}
