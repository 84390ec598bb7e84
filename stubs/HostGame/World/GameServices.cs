// Stand-in for the host game: ZoneSystem (world keys), Localization, Game (world level) and MessageHud (on-screen messages).
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

public class ZoneSystem : MonoBehaviour
{
    public static ZoneSystem instance;
    // Kept in lower case, in order.
    private readonly SortedSet<string> m_globalKeys = new(StringComparer.Ordinal);

    private void Awake() => instance = this;
    private void OnDestroy() { if (instance == this) instance = null; }

    public bool GetGlobalKey(string name) => m_globalKeys.Contains(name.ToLowerInvariant());
    public void SetGlobalKey(string name) => m_globalKeys.Add(name.ToLowerInvariant());
    public List<string> GetGlobalKeys() => m_globalKeys.ToList();
}

// Replaces the one token shown here, $KEY_Use (the use key).
public class Localization
{
    public static Localization instance { get; } = new();

    public string Localize(string text) => (text ?? "").Replace("$KEY_Use", "E");
}

public class Game
{
    public static int m_worldLevel;
}

// Keeps the shown messages in m_log for the host to print and clear.
public class MessageHud
{
    public enum MessageType { TopLeft, Center }

    public static MessageHud instance = new();
    public readonly List<string> m_log = new();

    public void ShowMessage(MessageType type, string text) =>
        m_log.Add("[" + type + "] " + Localization.instance.Localize(text));
}
