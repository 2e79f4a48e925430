// Stand-in for the game Valheim (assembly_valheim): HUD, localisation, menus, input, effects.
// Not the real game.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Text.RegularExpressions;
using TMPro;
using UnityEngine;

/// <summary>
/// Game screens are modelled as visibility flags: StoreGui, Menu and InventoryGui each set a static
/// instance in Awake, and IsVisible checks both that instance and its flag. InventoryGui keeps one
/// open container. It marks that container in use and releases the previous one, and on Hide or
/// Escape it releases the current one. Menu toggles its flag on Escape.
/// </summary>
public class MessageHud
{
    public enum MessageType
    {
        TopLeft = 1, Center = 2
    }
}

public class Localization
{
    public static Localization instance;

    // Token (without the '$') -> text.
    public Dictionary<string, string> m_translations = new Dictionary<string, string>();

    public string Localize(string text) =>
        Regex.Replace(text, @"\$(\w+)", m => m_translations.TryGetValue(m.Groups[1].Value, out string t) ? t : m.Value);
}

public class StoreGui : MonoBehaviour
{
    public static StoreGui instance;
    public bool m_visible;

    private void Awake() => instance = this;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public static bool IsVisible() => instance != null && instance.m_visible;
}

public class Menu : MonoBehaviour
{
    public static Menu instance;
    private bool m_visible;

    private void Awake() => instance = this;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Update()
    {
        if (ZInput.GetKeyDown(KeyCode.Escape)) m_visible = !m_visible;
    }

    public static bool IsVisible() => instance != null && instance.m_visible;
}

public class InventoryGui : MonoBehaviour
{
    public static InventoryGui instance;
    public TMP_Text m_containerName;
    private Container m_currentContainer;
    private bool m_visible;

    private void Awake() => instance = this;

    public static bool IsVisible() => instance != null && instance.m_visible;

    // Escape closes an open inventory.
    private void Update()
    {
        if (m_visible && ZInput.GetKeyDown(KeyCode.Escape)) Hide();
    }

    public void Show(Container container)
    {
        if (m_currentContainer != null && m_currentContainer != container) m_currentContainer.SetInUse(false);
        container.SetInUse(true);
        m_currentContainer = container;
        if (m_containerName != null) m_containerName.text = container.m_name;
        m_visible = true;
    }

    public void Hide()
    {
        if (m_currentContainer != null) m_currentContainer.SetInUse(false);
        m_currentContainer = null;
        m_visible = false;
    }
}

public static class ZInput
{
    public static bool GetKeyDown(KeyCode key) => Input.GetKeyDown(key);
    public static bool GetButtonDown(string name) => false; // no controller here
}

public class Game
{
    public static int m_worldLevel;
}

[Serializable]
public class EffectList
{
    public EffectData[] m_effectPrefabs = new EffectData[0];

    public GameObject[] Create(Vector3 basePos, Quaternion baseRot, Transform baseParent = null, float scale = 1f, int variant = -1)
    {
        var made = new List<GameObject>();
        foreach (EffectData e in m_effectPrefabs)
        {
            if (!e.m_enabled || e.m_prefab == null) continue;
            if (variant >= 0 && e.m_variant >= 0 && e.m_variant != variant) continue;
            Quaternion rot = e.m_randomRotation ? UnityEngine.Random.rotation : baseRot;
            GameObject go = UnityEngine.Object.Instantiate(e.m_prefab, basePos, rot);
            if (e.m_scale) go.transform.localScale = go.transform.localScale * scale;
            if (baseParent != null) go.transform.SetParent(baseParent);
            made.Add(go);
        }
        return made.ToArray();
    }

    [Serializable]
    public class EffectData
    {
        public GameObject m_prefab;
        public bool m_enabled = true;
        public int m_variant = -1;
        public bool m_randomRotation;
        public bool m_scale;
    }
}
