// Stand-in for the host game: ZoneSystem (world keys), Localization, Game (world level) and MessageHud (on-screen messages).
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using UnityEngine;

public class ZoneSystem : MonoBehaviour
{
    public static ZoneSystem instance;
    private readonly HashSet<string> m_globalKeys = new(StringComparer.OrdinalIgnoreCase);

    private void Awake() => instance = this;
    private void OnDestroy() { if (instance == this) instance = null; }

    public bool GetGlobalKey(string name) => m_globalKeys.Contains(name);
    public void SetGlobalKey(string name) => m_globalKeys.Add(name.ToLowerInvariant());
    public void RemoveGlobalKey(string name) => m_globalKeys.Remove(name);
    public List<string> GetGlobalKeys() => m_globalKeys.OrderBy(k => k, StringComparer.Ordinal).ToList();
}

// Replaces $tokens found in m_words; unknown tokens stay as they are.
public class Localization
{
    public static Localization instance { get; } = new();
    public Dictionary<string, string> m_words = new() { ["KEY_Use"] = "E" };

    public string Localize(string text) =>
        text == null ? "" : Regex.Replace(text, @"\$(\w+)", m => m_words.TryGetValue(m.Groups[1].Value, out var word) ? word : m.Value);
}

public class Game : MonoBehaviour
{
    public static Game instance;
    public static int m_worldLevel;

    private void Awake() => instance = this;
    private void OnDestroy() { if (instance == this) instance = null; }
}

// Keeps the shown messages in m_log for the host to print and clear.
public class MessageHud
{
    public enum MessageType { TopLeft = 1, Center = 2 }

    public static MessageHud instance = new();
    public readonly List<string> m_log = new();

    public void ShowMessage(MessageType type, string text) =>
        m_log.Add("[" + type + "] " + Localization.instance.Localize(text));
}
