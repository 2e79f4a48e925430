// Stand-in for the game Valheim (assembly_valheim): characters and the player. Not the real game.
using System;
using System.Runtime.CompilerServices;
using UnityEngine;

public class Character : MonoBehaviour
{
    private float m_health = 100f;

    public void SetHealth(float health) => m_health = health;
    public bool IsDead() => m_health <= 0f;
}

public class Humanoid : Character
{
}

public class Player : Humanoid
{
    public static Player m_localPlayer;

    private long m_playerID;
    private string m_playerName = "";
    private GameObject m_hovering;
    private Character m_hoveringCreature;

    public long GetPlayerID() => m_playerID;
    public string GetPlayerName() => m_playerName;

    // Host API: the player's profile id and name.
    public void SetPlayerID(long id, string name)
    {
        m_playerID = id;
        m_playerName = name;
    }

    // What the game would show on screen goes to the console.
    public void Message(MessageHud.MessageType type, string msg) => Console.Out.WriteLine("Message (" + type + "): " + msg);

    private void Update()
    {
        if (this == m_localPlayer) UpdateHover();
    }

    private void OnDestroy()
    {
        if (m_localPlayer == this) m_localPlayer = null;
    }

    // The nearest chest within 5 m is what the crosshair is on.
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void UpdateHover()
    {
        GameObject best = null;
        float bestDist = 5f;
        foreach (Container c in FindObjectsOfType<Container>())
        {
            float d = Vector3.Distance(c.transform.position, transform.position);
            if (d <= bestDist)
            {
                best = c.gameObject;
                bestDist = d;
            }
        }
        m_hovering = best;
        m_hoveringCreature = null;
    }
}
