/*
 * Builds a client-side panel, opened at an arena piece, where the player picks an enemy, star
 * level, strength and fight mode, and requests a summon through a routed RPC. Update must run
 * every frame. It asks for settings every 5 seconds and, while the panel is open, asks for the
 * piece's snapshot every second. It also closes the panel when the player leaves range, dies,
 * teleports or presses Escape. Receive keeps every reply as server settings but applies it to the
 * panel only when it matches the targeted piece and is not older than the last applied request.
 * RebuildList filters the rows, and RefreshDetails redraws everything from the shared fields
 * stars, loot, strengthTenths and selected.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using ArenaCombat.Core;
using BepInEx;
using HarmonyLib;
using Jotunn.Managers;
using Jotunn.Utils;
using UnityEngine;
using UnityEngine.UI;

namespace ArenaCombat;

/// <summary>
/// Holds at most one panel at a time, because Open always calls Close first, so the widget fields
/// always refer to a single live panel or to nothing.
/// </summary>
internal sealed class ArenaMenu
{
    private readonly Plugin plugin;
    /// <summary>
    /// Caches trophy sprites by prefab name, including null results, so prefabs without a trophy
    /// are not searched again; Close clears it.
    /// </summary>
    private readonly Dictionary<string, Sprite> icons = new(StringComparer.Ordinal);
    private GameObject panel;
    private GameObject content;
    private UnityEngine.UI.Text balanceText;
    private UnityEngine.UI.Text selectedText;
    private UnityEngine.UI.Text quoteText;
    private UnityEngine.UI.Text detailText;
    private UnityEngine.UI.Text strengthText;
    private UnityEngine.UI.ScrollRect enemyScroll;
    private Image reserveFill;
    private Button weakerButton;
    private Button strongerButton;
    private Button summonButton;
    private Button practiceButton;
    private Button rewardsButton;
    private UnityEngine.UI.InputField search;
    private UnityEngine.UI.Dropdown biome;
    /// <summary>
    /// The last reply applied to the open panel; it stays null until the first matching reply
    /// arrives.
    /// </summary>
    private MenuSnapshot snapshot;
    /// <summary>
    /// The routed-RPC instance seen in the last Update; a different instance triggers a full reset.
    /// </summary>
    private ZRoutedRpc world;
    /// <summary>
    /// Incremented by every Send, so each request carries a new number; Receive compares reply
    /// Request values against values derived from it.
    /// </summary>
    private int serial;
    /// <summary>
    /// The highest Request applied so far, so replies that arrive late are ignored; Open resets it
    /// to 0 while serial keeps counting.
    /// </summary>
    private int lastApplied;
    private int stars;
    /// <summary>
    /// Strength in tenths, kept between 10 and 30 by ChangeStrength; it is sent with every request.
    /// </summary>
    private int strengthTenths = 10;
    /// <summary>
    /// The serial the pending summon went out with; a reply whose Request is at least this value
    /// ends the wait.
    /// </summary>
    private int commandSerial;
    private bool loot;
    private bool commandPending;
    private float nextPoll;
    private float nextSettings;
    /// <summary>
    /// The most recent reply of any kind, read by the permission and limit properties on clients;
    /// it is null before the first reply and after a session change.
    /// </summary>
    private MenuSnapshot settings;
    private float commandStarted;
    private Image selectedIcon;
    private GameObject selectedFallback;
    private Text selectedBiome;
    private Text enemyCount;
    private ZDOID target = ZDOID.None;
    private string selected = "";
    /// <summary>
    /// Encodes the unlocked tier and each row's prefab and costs; the list and dropdown are rebuilt
    /// only when it changes, and an empty value forces a rebuild.
    /// </summary>
    private string listSignature = "";
    private readonly List<Button> starButtons = [];
    private readonly List<GameObject> rows = [];
    /// <summary>
    /// Maps row buttons to their prefab; the "no match" label is kept out so RefreshDetails skips
    /// it.
    /// </summary>
    private readonly Dictionary<GameObject, string> rowPrefabs = [];
    private static readonly Color Gold = new(0.92f, 0.69f, 0.32f);
    /// <summary>
    /// Suffixes matching the child names that Frame creates, which RefreshDetails looks up as "Row
    /// border " + edge.
    /// </summary>
    private static readonly string[] FrameEdges = ["Top", "Bottom", "Left", "Right"];
    private static readonly Color RowNormal = new(0.21f, 0.245f, 0.28f);
    private static readonly Color RowSelected = new(0.38f, 0.29f, 0.14f);
    private static readonly Color Muted = new(0.80f, 0.82f, 0.82f);
    private static readonly Color RowBorder = new(0.46f, 0.52f, 0.55f, 0.38f);
    /// <summary>
    /// The enemy list card and the encounter card share this vertical centre and height, so they
    /// line up side by side.
    /// </summary>
    private const float CardCenterY = -51.5f;
    private const float CardHeight = 527f;
    /// <summary>
    /// Serves both as the list viewport height and as the minimum content height in RebuildList.
    /// </summary>
    private const float ListViewportHeight = 426f;
    private const float ListX = -220f;
    private const float EncounterX = 220f;

    internal ArenaMenu(Plugin plugin)
    {
        this.plugin = plugin;
    }

    internal bool HasServerSettings => settings is not null;
    /// <summary>
    /// The server or host always counts as admin; a client uses the last reply and returns false
    /// before any reply arrives.
    /// </summary>
    internal bool BuilderIsAdmin => ZNet.instance && ZNet.instance.IsServer()
        ? true
        : settings?.BuilderIsAdmin ?? false;
    /// <summary>
    /// Setting the deadline to zero makes the next Update send a Settings request at once.
    /// </summary>
    internal void RefreshBuildPermissions() => nextSettings = 0f;
    /// <summary>
    /// On the server these read local config; on a client they use the last reply and fall back to
    /// local config, except PreventEnvironmentalDamage, which falls back to true.
    /// </summary>
    internal bool AdminBuildOnly => ZNet.instance && ZNet.instance.IsServer() ? plugin.Settings.AdminBuildOnly.Value : settings?.AdminBuildOnly ?? plugin.Settings.AdminBuildOnly.Value;
    internal bool PreventEnvironmentalDamage => ZNet.instance && ZNet.instance.IsServer() ? plugin.Settings.PreventEnvironmentalDamage.Value : settings?.PreventEnvironmentalDamage ?? true;
    internal bool Invulnerable => ZNet.instance && ZNet.instance.IsServer() ? plugin.Settings.Invulnerable.Value : settings?.Invulnerable ?? plugin.Settings.Invulnerable.Value;
    internal int Maximum => ZNet.instance && ZNet.instance.IsServer() ? plugin.Settings.MaximumActivators.Value : settings?.Maximum ?? plugin.Settings.MaximumActivators.Value;
    internal int ActivatorCount => settings?.Count ?? 0;

    /// <summary>
    /// Drives polling, the range checks and the request timeout.
    /// </summary>
    internal void Update()
    {
        if (GUIManager.IsHeadless()) return;
        // A new routed-RPC instance drops the cached settings and the open panel, so nothing from
        // the previous instance is kept; the zeroed deadline makes settings be re-requested at
        // once.
        if (world != ZRoutedRpc.instance)
        {
            world = ZRoutedRpc.instance;
            settings = null;
            nextSettings = 0f;
            Close();
        }
        if (!ZNet.instance || world is null) return;
        // Settings are polled with ZDOID.None every 5 seconds even when no panel is open, which
        // keeps the permission properties current.
        if (Time.unscaledTime >= nextSettings)
        {
            nextSettings = Time.unscaledTime + 5f;
            Send(MenuAction.Settings, ZDOID.None);
        }
        if (!panel) return;
        Player player = Player.m_localPlayer;
        // If the piece's ZDO is no longer known, zdo is null and the panel closes.
        ZDO zdo = ZDOMan.instance?.GetZDO(target);
        float limit = settings?.InteractionDistance ?? plugin.Settings.InteractDistance.Value;
        // Allows one unit beyond the interaction distance before closing; for example, with a
        // limit of 5 the panel stays open up to a distance of 6.
        if (!player || player.IsDead() || player.IsTeleporting() || zdo is null || Vector3.Distance(player.transform.position, zdo.GetPosition()) > limit + 1f)
        {
            Close();
            return;
        }
        if (Input.GetKeyDown(KeyCode.Escape))
        {
            Close();
            return;
        }
        // Re-requests the piece's snapshot once per second so the reserve, phase and costs stay
        // current.
        if (Time.unscaledTime >= nextPoll)
        {
            nextPoll = Time.unscaledTime + 1f;
            Send(MenuAction.Open, target);
        }
        // If no reply with Request at least commandSerial arrives within 5 seconds, the wait is
        // cleared and the Summon button can be used again.
        if (commandPending && Time.unscaledTime - commandStarted > 5f)
        {
            commandPending = false;
            Feedback("Request timed out. Refreshing the encounter status.");
            RefreshDetails();
        }
    }

    /// <summary>
    /// Builds the whole panel from scratch after destroying any previous one. It does nothing when
    /// headless or when there is no front GUI canvas. The stars, loot, strength and selection
    /// choices are not reset, so they carry over between openings.
    /// </summary>
    internal void Open(ZDOID piece)
    {
        Close();
        if (GUIManager.IsHeadless() || !GUIManager.CustomGUIFront) return;
        target = piece;
        // Clearing the snapshot and the signature makes the first reply rebuild the list and the
        // dropdown.
        snapshot = null;
        listSignature = "";
        lastApplied = 0;
        commandPending = false;
        GUIManager ui = GUIManager.Instance;
        panel = ui.CreateWoodpanel(GUIManager.CustomGUIFront.transform, new Vector2(0.5f, 0.5f), new Vector2(0.5f, 0.5f), Vector2.zero, 900, 680, false);
        panel.name = "ArenaCombatMenu";
        Label("ARENA COORDINATOR", 0, 296, 610, 44, 32);
        Divider(panel.transform, "Header divider", 0, 270, 820, true);
        MakeButton("Close", 370, 296, 95, 38, Close);
        balanceText = Label("Connecting to the arena…", 0, 246, 820, 26, 18);
        // The fill is pivoted and anchored at the track's left edge, so Receive only sets its
        // width and the bar grows rightwards from the left.
        Image reserveTrack = Surface(panel.transform, "Reserve track", 0, 224, 810, 5, new Color(0.06f, 0.06f, 0.06f, 0.9f));
        reserveFill = Surface(reserveTrack.transform, "Reserve fill", 0, 0, 0, 5, Gold);
        reserveFill.rectTransform.pivot = new Vector2(0, 0.5f);
        reserveFill.rectTransform.anchorMin = reserveFill.rectTransform.anchorMax = new Vector2(0, 0.5f);
        CreateScrollArea();
        search = ui.CreateInputField(panel.transform, Center, Center, new Vector2(-322.5f, 150), InputField.ContentType.Standard, "Search enemies…", 16, 205, 36).GetComponent<InputField>();
        // Every keystroke rebuilds the filtered list.
        search.onValueChanged.AddListener(_ => RebuildList());
        biome = ui.CreateDropDown(panel.transform, Center, Center, new Vector2(-112.5f, 150), 15, 195, 36).GetComponent<Dropdown>();
        // The dropdown starts with only the "All" option; Receive adds one entry per unlocked
        // biome.
        biome.AddOptions(["All unlocked biomes"]);
        biome.onValueChanged.AddListener(_ => RebuildList());
        biome.captionText.font = ui.AveriaSerif;
        Surface(panel.transform, "Encounter border", EncounterX, CardCenterY, 410, CardHeight, new Color(0.64f, 0.48f, 0.26f, 0.75f));
        Surface(panel.transform, "Encounter inset", EncounterX, CardCenterY, 406, 523, new Color(0.075f, 0.08f, 0.09f));
        Surface(panel.transform, "Encounter heading", EncounterX, 155, 406, 110, new Color(0.13f, 0.15f, 0.17f));
        Divider(panel.transform, "Portrait divider", EncounterX, 100, 370, false);
        Surface(panel.transform, "Portrait backing", 87, 155, 64, 64, new Color(0.05f, 0.055f, 0.06f));
        selectedIcon = Surface(panel.transform, "Enemy portrait", 87, 155, 60, 60, Color.white);
        selectedIcon.preserveAspect = true;
        selectedFallback = Silhouette(panel.transform, 87, 155, 50);
        selectedText = Label("Select an enemy", 268, 168, 255, 52, 24);
        selectedText.alignment = TextAnchor.MiddleLeft;
        selectedText.resizeTextForBestFit = true;
        selectedText.resizeTextMinSize = 18;
        selectedText.resizeTextMaxSize = 24;
        selectedBiome = Label("", 268, 130, 255, 24, 16);
        selectedBiome.font = ui.AveriaSerif;
        selectedBiome.alignment = TextAnchor.MiddleLeft;
        selectedBiome.color = Muted;
        Text starTitle = Label("ENEMY LEVEL", EncounterX, 77, 370, 20, 14);
        starTitle.color = Gold;
        starButtons.Clear();
        // Creates three buttons for levels 0 to 2 at x = 96, 220 and 344. The loop variable is
        // copied into level so that each click handler keeps its own value.
        for (int s = 0; s <= 2; s++)
        {
            int level = s;
            Button starButton = MakeButton($"{s}{(s == 1 ? " star" : " stars")}", 96 + s * 124, 46, 116, 38, () =>
            {
                stars = level;
                RefreshDetails();
            });
            AddButtonHighlight(starButton, "Choice highlight");
            starButtons.Add(starButton);
        }
        Divider(panel.transform, "Level divider", EncounterX, 14f, 370, false);
        Text strength = Label("STRENGTH - HEALTH & DAMAGE", EncounterX, -7f, 370, 20, 13);
        strength.color = Gold;
        // Each click moves strength by one tenth; RefreshDetails disables these buttons at the 10
        // and 30 bounds.
        weakerButton = MakeButton("-", 70, -36, 50, 32, () => ChangeStrength(-1));
        strongerButton = MakeButton("+", 370, -36, 50, 32, () => ChangeStrength(1));
        strengthText = Label("1.0x", EncounterX, -36, 220, 32, 22);
        strengthText.color = Gold;
        Divider(panel.transform, "Strength divider", EncounterX, -63f, 370, false);
        Text fightMode = Label("FIGHT MODE", EncounterX, -84f, 370, 20, 13);
        fightMode.color = Gold;
        // The mode buttons only change local state; the flag goes out with every later Send.
        practiceButton = MakeButton("Practice", 124, -113, 178, 34, () =>
        {
            loot = false;
            RefreshDetails();
        });
        rewardsButton = MakeButton("Loot rewards", 316, -113, 178, 34, () =>
        {
            loot = true;
            RefreshDetails();
        });
        AddButtonHighlight(practiceButton, "Choice highlight");
        AddButtonHighlight(rewardsButton, "Choice highlight");
        Divider(panel.transform, "Loot divider", EncounterX, -141, 370, false);
        Text costTitle = Label("RESERVE COST", EncounterX, -160, 370, 20, 13);
        costTitle.color = Muted;
        quoteText = Label("", EncounterX, -188, 370, 32, 25);
        quoteText.color = Gold;
        detailText = Label("", EncounterX, -228f, 370, 52, 14);
        detailText.font = ui.AveriaSerif;
        detailText.resizeTextForBestFit = true;
        detailText.resizeTextMinSize = 13;
        detailText.resizeTextMaxSize = 14;
        detailText.color = GUIManager.Instance.ValheimBeige;
        Divider(panel.transform, "Summon divider", EncounterX, -259f, 370, false);
        // Summon is the only button that sends an action other than a poll; its "Action highlight"
        // child is switched on by RefreshDetails while the button is interactable.
        summonButton = MakeButton("Summon enemy", EncounterX, -287, 370, 44, Summon);
        AddButtonHighlight(summonButton, "Action highlight");
        ColorBlock colors = summonButton.colors;
        colors.normalColor = new Color(1.25f, 1.05f, 0.72f);
        colors.selectedColor = colors.normalColor;
        colors.highlightedColor = new Color(1.45f, 1.22f, 0.82f);
        colors.pressedColor = new Color(0.95f, 0.76f, 0.48f);
        colors.disabledColor = new Color(0.5f, 0.5f, 0.5f, 0.65f);
        summonButton.colors = colors;
        summonButton.GetComponentInChildren<UnityEngine.UI.Text>().fontSize = 18;
        // Paired with BlockInput(false) in Close, which is only called when a panel actually
        // exists.
        GUIManager.BlockInput(true);
        // Draws the placeholders first, then requests a snapshot at once and schedules the next
        // poll one second later.
        RefreshDetails();
        Send(MenuAction.Open, target);
        nextPoll = Time.unscaledTime + 1f;
    }

    /// <summary>
    /// Closes the panel only when it targets the suppressed piece.
    /// </summary>
    internal void ActivatorSuppressed(ZDOID piece)
    {
        if (target == piece) Close();
    }

    /// <summary>
    /// Can be called with no panel open; it then only resets state. Clearing the widget references
    /// makes the Unity null checks in the other methods skip their work.
    /// </summary>
    internal void Close()
    {
        if (panel)
        {
            UnityEngine.Object.Destroy(panel);
            GUIManager.BlockInput(false);
        }
        panel = null;
        content = null;
        enemyScroll = null;
        snapshot = null;
        reserveFill = null;
        selectedIcon = null;
        target = ZDOID.None;
        rows.Clear();
        rowPrefabs.Clear();
        icons.Clear();
        starButtons.Clear();
        commandPending = false;
    }

    /// <summary>
    /// Every reply replaces settings first, even replies for other pieces or with no panel open;
    /// this is how the Settings poll feeds the permission properties. A reply is then applied only
    /// if it names the targeted piece and its Request is not below lastApplied. For example, if a
    /// summon goes out as 7 and a poll as 8, a late reply 6 is ignored, while 7 or 8 clears the
    /// pending state.
    /// </summary>
    internal void Receive(MenuSnapshot incoming)
    {
        settings = incoming;
        if (incoming.Piece.IsNone() || !panel || incoming.Piece != target || incoming.Request < lastApplied) return;
        lastApplied = incoming.Request;
        snapshot = incoming;
        if (incoming.Request >= commandSerial) commandPending = false;
        if (!string.IsNullOrEmpty(incoming.Message)) Feedback(incoming.Message);
        if (balanceText)
        {
            // Units are millionths of a token, so 2_500_000 units shows as "2.5"; capacity is in
            // whole tokens.
            balanceText.text = $"Reserve: {(incoming.Units / 1_000_000m).ToString("0.#", CultureInfo.InvariantCulture)} / {incoming.Capacity}  •  +{incoming.Regeneration.ToString("0.##", CultureInfo.InvariantCulture)} tokens/minute";
        }
        if (reserveFill)
        {
            // Math.Max avoids dividing by zero when capacity is 0. For example, 2_500_000 units
            // with a capacity of 10 gives a ratio of 0.25, so the fill is 202.5 pixels wide.
            float ratio = Mathf.Clamp01(incoming.Units / (1_000_000f * Math.Max(1, incoming.Capacity)));
            reserveFill.rectTransform.sizeDelta = new Vector2(810 * ratio, 5);
        }
        // For example, a LatestTier of 1 and one row Boar with costs 0, 2 and 4 give
        // "1|Boar:0,2,4".
        string signature = $"{incoming.LatestTier}|{string.Join("|", incoming.Rows.Select(row => $"{row.Prefab}:{string.Join(",", row.Costs)}"))}";
        if (signature != listSignature)
        {
            listSignature = signature;
            // The dropdown gets "All" plus the first LatestTier + 1 biomes. The old index is
            // clamped without notifying listeners, which would rebuild the list a second time; for
            // example, with LatestTier 2 there are 4 options, so an old index of 5 becomes 3.
            int selectedBiome = biome.value;
            biome.ClearOptions();
            List<string> options = ["All unlocked biomes"];
            options.AddRange(ArenaRules.Biomes.Take(incoming.LatestTier + 1));
            biome.AddOptions(options);
            biome.SetValueWithoutNotify(Math.Min(selectedBiome, options.Count - 1));
            // Falls back to the first row, or to an empty selection when there are no rows, if the
            // selected prefab is no longer offered.
            if (!incoming.Rows.Any(row => row.Prefab == selected)) selected = incoming.Rows.FirstOrDefault()?.Prefab ?? "";
            RebuildList();
        }
        // Runs even when the list is unchanged, because the cost, reserve and phase shown can
        // differ between replies.
        RefreshDetails();
    }

    /// <summary>
    /// Replaces all row objects from the current snapshot. SetActive(false) hides each row at once,
    /// because Destroy only takes effect at the end of the frame. Biome index 0 shows all rows; any
    /// other index shows only rows whose Tier is one less. The search text matches the localized
    /// name or the prefab without regard to case, and an empty query matches every row.
    /// </summary>
    private void RebuildList()
    {
        if (!content || snapshot is null) return;
        foreach (GameObject row in rows)
        {
            row.SetActive(false);
            UnityEngine.Object.Destroy(row);
        }
        rows.Clear();
        rowPrefabs.Clear();
        string query = search?.text.Trim() ?? "";
        List<MenuRow> visible = [.. snapshot.Rows.Where(row =>
            (biome.value == 0 || row.Tier == biome.value - 1) &&
            (Localized(row.Name).IndexOf(query, StringComparison.OrdinalIgnoreCase) >= 0 ||
             row.Prefab.IndexOf(query, StringComparison.OrdinalIgnoreCase) >= 0))];
        int i = 0;
        foreach (MenuRow row in visible)
        {
            MenuRow captured = row;
            // Rows are 58 pixels tall and 64 apart, starting at -36 from the top; for example, the
            // third row (i = 2) is centred at -164.
            GameObject item = GUIManager.Instance.CreateButton("", content.transform, new Vector2(0.5f, 1), new Vector2(0.5f, 1), new Vector2(0, -36 - i * 64), 386, 58);
            // Removing the default button sprite leaves a flat colour, which RefreshDetails sets
            // to show selection.
            item.GetComponent<UnityEngine.UI.Image>().sprite = null;
            Button itemButton = item.GetComponent<Button>();
            ColorBlock itemColors = itemButton.colors;
            itemColors.normalColor = Color.white;
            itemColors.highlightedColor = new Color(1.18f, 1.18f, 1.18f);
            itemColors.selectedColor = Color.white;
            itemColors.pressedColor = new Color(0.82f, 0.82f, 0.82f);
            itemColors.fadeDuration = 0.12f;
            itemButton.colors = itemColors;
            Frame(item.transform, "Row border", 386, 58, RowBorder);
            // Hides the button's built-in text, because the custom labels below replace it.
            item.GetComponentInChildren<UnityEngine.UI.Text>().gameObject.SetActive(false);
            Image iconFrame = Surface(item.transform, "Icon backing", -156, 0, 48, 48, new Color(0.025f, 0.03f, 0.04f));
            Sprite icon = EnemyIcon(row.Prefab);
            if (icon)
            {
                Image trophy = Surface(iconFrame.transform, "Trophy icon", 0, 0, 44, 44, Color.white);
                trophy.sprite = icon;
                trophy.preserveAspect = true;
            }
            else Silhouette(iconFrame.transform, 0, 0, 36);
            Text title = ChildLabel(item.transform, SelectedHeading(row), 22, 9, 252, 35, 18, new Color(0.98f, 0.94f, 0.84f));
            title.resizeTextForBestFit = true;
            title.resizeTextMinSize = 15;
            title.resizeTextMaxSize = 18;
            ChildLabel(item.transform, ArenaRules.Biomes[row.Tier] + (row.Aquatic ? "  •  Water" : ""), 22, -19, 252, 18, 13, Muted).font = GUIManager.Instance.AveriaSerif;
            // The marker is shown only on the selected row, by RefreshDetails.
            Surface(item.transform, "Selection marker", -191, 0, 4, 56, Gold);
            item.GetComponent<Button>().onClick.AddListener(() =>
            {
                selected = captured.Prefab;
                RefreshDetails();
            });
            rows.Add(item);
            rowPrefabs[item] = row.Prefab;
            i++;
        }
        // The empty-state label goes into rows so the next rebuild destroys it, but not into
        // rowPrefabs, so it is never styled as a row.
        if (i == 0)
        {
            Text empty = ChildLabel(content.transform, "No enemies match your filters.", 0, -55, 345, 60, 18, Muted);
            empty.rectTransform.anchorMax = empty.rectTransform.anchorMin = new Vector2(0.5f, 1);
            empty.alignment = TextAnchor.MiddleCenter;
            rows.Add(empty.gameObject);
        }
        // The content is at least as tall as the viewport, so scrolling starts only when rows
        // overflow; for example, 8 rows need 8 × 64 + 14 = 526.
        content.GetComponent<RectTransform>().sizeDelta = new Vector2(0, Math.Max(ListViewportHeight, i * 64 + 14));
        // Shows "opponents" when no filter hides anything, and "shown" otherwise.
        if (enemyCount) enemyCount.text = $"{visible.Count}{(visible.Count == snapshot.Rows.Count ? " opponents" : " shown")}";
        if (enemyScroll)
        {
            enemyScroll.StopMovement();
            enemyScroll.verticalNormalizedPosition = 1f;
        }
        RefreshDetails();
    }

    /// <summary>
    /// Returns the icon of the first drop whose item type is Trophy and that has an icon, or null.
    /// The result is cached per prefab until Close.
    /// </summary>
    private Sprite EnemyIcon(string prefab)
    {
        if (icons.TryGetValue(prefab, out Sprite icon)) return icon;
        GameObject enemy = PrefabManager.Instance.GetPrefab(prefab);
        CharacterDrop drop = enemy ? enemy.GetComponent<CharacterDrop>() : null;
        Sprite trophy = null;
        if (drop)
        {
            foreach (CharacterDrop.Drop candidate in drop.m_drops)
            {
                ItemDrop item = candidate.m_prefab ? candidate.m_prefab.GetComponent<ItemDrop>() : null;
                if (item && item.m_itemData.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Trophy)
                {
                    trophy = item.m_itemData.GetIcon();
                    if (trophy) break;
                }
            }
        }
        icons[prefab] = trophy;
        return trophy;
    }

    /// <summary>
    /// Checks the networked prefab's drop list for the coin prefab by comparing stable name hashes.
    /// It is not cached, so it runs on every refresh while loot mode is on.
    /// </summary>
    private static bool EnemyDropsCoins(string prefabName)
    {
        GameObject enemy = ZNetScene.instance ? ZNetScene.instance.GetPrefab(prefabName) : null;
        CharacterDrop drop = enemy ? enemy.GetComponent<CharacterDrop>() : null;
        return drop && drop.m_drops.Any(drop => drop.m_prefab && drop.m_prefab.name.GetStableHashCode() == Data.CoinPrefabHash);
    }

    /// <summary>
    /// Redraws the selection, choices, cost and Summon state from local fields and the snapshot,
    /// without sending anything.
    /// </summary>
    private void RefreshDetails()
    {
        if (!panel) return;
        MenuRow row = snapshot?.Rows.FirstOrDefault(r => r.Prefab == selected);
        if (selectedText) selectedText.text = row is null ? "Select an enemy" : SelectedHeading(row);
        if (selectedBiome) selectedBiome.text = row is null ? "Choose from the list" : ArenaRules.Biomes[row.Tier] + (row.Aquatic ? "  •  Water arena" : "");
        if (selectedIcon)
        {
            selectedIcon.sprite = row is null ? null : EnemyIcon(row.Prefab);
            selectedIcon.enabled = selectedIcon.sprite is not null;
        }
        // Shows the drawn silhouette whenever no trophy sprite is available.
        if (selectedFallback) selectedFallback.SetActive(!selectedIcon || !selectedIcon.sprite);
        foreach (GameObject item in rows)
        {
            if (!rowPrefabs.TryGetValue(item, out string prefab)) continue;
            bool picked = prefab == selected;
            item.GetComponent<UnityEngine.UI.Image>().color = picked ? RowSelected : RowNormal;
            foreach (string edge in FrameEdges)
            {
                // These names come from the Frame call in RebuildList, so the names here must
                // match it.
                item.transform.Find("Row border " + edge).GetComponent<UnityEngine.UI.Image>().color = picked ? Gold : RowBorder;
            }
            item.transform.Find("Selection marker").gameObject.SetActive(picked);
        }
        for (int index = 0; index < starButtons.Count; index++) StyleChoice(starButtons[index], stars == index, $"{index}{(index == 1 ? " star" : " stars")}");
        if (strengthText) strengthText.text = DifficultyRules.Strength(strengthTenths).ToString("0.0", CultureInfo.InvariantCulture) + "x";
        if (weakerButton) weakerButton.interactable = strengthTenths > 10;
        if (strongerButton) strongerButton.interactable = strengthTenths < 30;
        if (practiceButton) StyleChoice(practiceButton, !loot, "Practice");
        if (rewardsButton) StyleChoice(rewardsButton, loot, "Loot rewards");
        // Cost is in whole tokens and is 0 when nothing is selected, in which case the quote is
        // blank.
        int cost = row?.Cost(stars, loot) ?? 0;
        if (quoteText) quoteText.text = row is null ? "" : cost == 0 ? "FREE" : $"{cost} tokens";
        // The discount is the number of tiers below the latest tier, times DiscountPerTier × 100,
        // capped at 100. For example, LatestTier 3, a row at tier 1 and a DiscountPerTier of 0.25
        // give 50%. The coin line appears only when the coin limit is on and the enemy drops
        // coins.
        if (detailText) detailText.text = row is null ? "" : (loot
            ? $"{DifficultyRules.LootPercent(strengthTenths)}% native loot • {(snapshot.LatestTier == row.Tier ? "Full price" : $"{Math.Min(100m, Math.Max(0, snapshot.LatestTier - row.Tier) * (decimal)snapshot.DiscountPerTier * 100m).ToString("0.##", CultureInfo.InvariantCulture)}% discount")}\n{(snapshot.CoinLimitEnabled && EnemyDropsCoins(row.Prefab) ? $"Coins: {snapshot.CoinAvailable}/{snapshot.CoinCapacity} shared • +{snapshot.CoinsPerHour:0.#}/hour" : "Item drops and trophies enabled.")}"
            : "No item drops or trophies.") + (row.Aquatic ? "\nRequires suitable water." : "");
        if (summonButton)
        {
            // Units are compared in millionths, so a cost of 3 needs at least 3_000_000 units; the
            // enemy must also be selected, the phase must be Ready and no request may be pending.
            summonButton.interactable = row is not null && snapshot is not null && snapshot.Phase == (int)EncounterPhase.Ready && !commandPending && !(snapshot.Units < cost * 1_000_000L);
            summonButton.transform.Find("Action highlight").gameObject.SetActive(summonButton.interactable);
            summonButton.GetComponentInChildren<UnityEngine.UI.Text>().color = summonButton.interactable ? new Color(1f, 0.94f, 0.78f) : Muted;
            // The label priority is pending request, then countdown, then active encounter, then
            // the default text.
            summonButton.GetComponentInChildren<UnityEngine.UI.Text>().text = commandPending ? "Requesting…" : snapshot?.Phase == (int)EncounterPhase.Countdown ? "Counting down…" : snapshot?.Phase == (int)EncounterPhase.Active ? "Encounter active" : "Summon enemy";
        }
    }

    /// <summary>
    /// Clamps to 10..30 tenths; for example, 29 + 1 gives 30 and 30 + 1 stays at 30.
    /// </summary>
    private void ChangeStrength(int direction)
    {
        strengthTenths = Math.Max(10, Math.Min(30, strengthTenths + direction));
        RefreshDetails();
    }

    /// <summary>
    /// Send increments serial before writing it, so serial + 1 is exactly the number this summon is
    /// sent with. That is the value Receive waits for before clearing commandPending.
    /// </summary>
    private void Summon()
    {
        if (snapshot is null || commandPending || !snapshot.Rows.Any(row => row.Prefab == selected)) return;
        commandPending = true;
        commandStarted = Time.unscaledTime;
        commandSerial = serial + 1;
        Send(MenuAction.Summon, target);
        RefreshDetails();
    }

    private void Send(MenuAction operation, ZDOID piece)
    {
        if (ZRoutedRpc.instance is null) return;
        // The layout is: format 2, piece, request serial, action, prefab (only for Summon,
        // otherwise empty), stars, loot and strength tenths. Every poll carries the current
        // choices too. Without a routed-RPC instance nothing is sent and serial does not advance.
        ZPackage package = new();
        package.Write(2);
        package.Write(piece);
        package.Write(++serial);
        package.Write((int)operation);
        package.Write(operation == MenuAction.Summon ? selected : "");
        package.Write(stars);
        package.Write(loot);
        package.Write(strengthTenths);
        ZRoutedRpc.instance.InvokeRoutedRPC("ArenaCombat.Request.v1", package);
    }

    private void Feedback(string text)
    {
        // Shows the message in the top-left HUD area only while a local player exists.
        if (Player.m_localPlayer) Player.m_localPlayer.Message(MessageHud.MessageType.TopLeft, text);
    }

    private static string Localized(string text)
    {
        return Localization.instance is null ? text : Localization.instance.Localize(text);
    }

    /// <summary>
    /// Removes a trailing " — " plus the row's biome name from the localized name, so the biome
    /// shown on the separate line is not repeated; names without that suffix are returned
    /// unchanged.
    /// </summary>
    private static string SelectedHeading(MenuRow row)
    {
        string name = Localized(row.Name);
        string suffix = " — " + ArenaRules.Biomes[row.Tier];
        return name.EndsWith(suffix, StringComparison.Ordinal)
            ? name.Substring(0, name.Length - suffix.Length)
            : name;
    }

    private static Vector2 Center => new(0.5f, 0.5f);

    /// <summary>
    /// Places a centred, wrapped, truncated label on the panel; turning off raycasts lets clicks
    /// pass through to the controls underneath.
    /// </summary>
    private Text Label(string text, float x, float y, float width, float height, int size)
    {
        UnityEngine.UI.Text label = GUIManager.Instance.CreateText(text, panel.transform, Center, Center, new Vector2(x, y), GUIManager.Instance.AveriaSerifBold, size, GUIManager.Instance.ValheimBeige, true, Color.black, width, height, false).GetComponent<UnityEngine.UI.Text>();
        label.alignment = TextAnchor.MiddleCenter;
        label.horizontalOverflow = HorizontalWrapMode.Wrap;
        label.verticalOverflow = VerticalWrapMode.Truncate;
        label.raycastTarget = false;
        return label;
    }

    private Button MakeButton(string text, float x, float y, float width, float height, Action click)
    {
        Button button = GUIManager.Instance.CreateButton(text, panel.transform, Center, Center, new Vector2(x, y), width, height).GetComponent<Button>();
        button.onClick.AddListener(() => click());
        return button;
    }

    /// <summary>
    /// Adds a hidden sliced frame as the first child, so it draws behind the button label.
    /// StyleChoice and RefreshDetails find it by name, so it must be added before they run.
    /// </summary>
    private static void AddButtonHighlight(Button button, string name)
    {
        RectTransform rect = button.GetComponent<RectTransform>();
        Image frame = Surface(button.transform, name, 0, 0, rect.rect.width, rect.rect.height, new Color(1f, 0.82f, 0.44f, 0.85f));
        frame.sprite = GUIManager.Instance.GetSprite("button_highlight");
        frame.type = Image.Type.Sliced;
        frame.transform.SetAsFirstSibling();
        frame.gameObject.SetActive(false);
    }

    /// <summary>
    /// Marks the chosen option with a warmer tint, a visible highlight and a check mark; unchosen
    /// options are greyed.
    /// </summary>
    private static void StyleChoice(Button button, bool selected, string text)
    {
        ColorBlock colors = button.colors;
        colors.normalColor = selected ? new Color(1.15f, 1.02f, 0.75f) : new Color(0.7f, 0.73f, 0.76f);
        colors.selectedColor = colors.normalColor;
        colors.highlightedColor = selected ? new Color(1.35f, 1.18f, 0.85f) : Color.white;
        colors.pressedColor = new Color(0.65f, 0.65f, 0.65f);
        button.colors = colors;
        button.transform.Find("Choice highlight").gameObject.SetActive(selected);
        UnityEngine.UI.Text label = button.GetComponentInChildren<UnityEngine.UI.Text>();
        label.text = (selected ? "✓ " : "") + text;
        label.color = selected ? new Color(1f, 0.9f, 0.65f) : Muted;
    }
    private static GameObject Silhouette(Transform parent, float x, float y, float size)
    {
        // Layer 5 is Unity's built-in UI layer.
        GameObject icon = new("Creature silhouette", typeof(RectTransform), typeof(CreatureSilhouette)) { layer = 5 };
        icon.transform.SetParent(parent, false);
        RectTransform rect = icon.GetComponent<RectTransform>();
        rect.anchorMin = rect.anchorMax = Center;
        rect.anchoredPosition = new Vector2(x, y);
        rect.sizeDelta = new Vector2(size, size);
        Graphic line = icon.GetComponent<CreatureSilhouette>();
        line.color = new Color(0.62f, 0.66f, 0.69f);
        line.raycastTarget = false;
        return icon;
    }

    /// <summary>
    /// Works like Label, but for any parent, with left alignment and a caller-chosen colour.
    /// </summary>
    private Text ChildLabel(Transform parent, string text, float x, float y, float width, float height, int size, Color color)
    {
        UnityEngine.UI.Text label = GUIManager.Instance.CreateText(text, parent, Center, Center, new Vector2(x, y), GUIManager.Instance.AveriaSerifBold, size, color, true, Color.black, width, height, false).GetComponent<UnityEngine.UI.Text>();
        label.alignment = TextAnchor.MiddleLeft;
        label.horizontalOverflow = HorizontalWrapMode.Wrap;
        label.verticalOverflow = VerticalWrapMode.Truncate;
        label.raycastTarget = false;
        return label;
    }

    /// <summary>
    /// Every plain rectangle in the panel comes from here: centre-anchored, positioned by its
    /// offset, and not blocking clicks.
    /// </summary>
    private static Image Surface(Transform parent, string name, float x, float y, float width, float height, Color color)
    {
        GameObject child = new(name, typeof(RectTransform), typeof(Image)) { layer = 5 };
        child.transform.SetParent(parent, false);
        Image image = child.GetComponent<Image>();
        image.color = color;
        image.raycastTarget = false;
        RectTransform rect = image.rectTransform;
        rect.anchorMin = rect.anchorMax = Center;
        rect.sizeDelta = new Vector2(width, height);
        rect.anchoredPosition = new Vector2(x, y);
        return image;
    }

    /// <summary>
    /// Draws four 1-pixel lines inside the edges; for a height of 58 the top and bottom lines sit
    /// at ±28.5.
    /// </summary>
    private static void Frame(Transform parent, string name, float width, float height, Color color)
    {
        Surface(parent, name + " Top", 0, (height - 1) / 2, width, 1, color);
        Surface(parent, name + " Bottom", 0, -(height - 1) / 2, width, 1, color);
        Surface(parent, name + " Left", -(width - 1) / 2, 0, 1, height, color);
        Surface(parent, name + " Right", (width - 1) / 2, 0, 1, height, color);
    }

    private static void Divider(Transform parent, string name, float x, float y, float width, bool ornament)
    {
        // Draws a translucent gold line; with ornament set, a 6-pixel square rotated 45° adds a
        // diamond at its centre.
        Surface(parent, name, x, y, width, 1, new Color(Gold.r, Gold.g, Gold.b, 0.65f));
        if (ornament)
        {
            Image diamond = Surface(parent, name + " Diamond", x, y, 6, 6, Gold);
            diamond.rectTransform.localRotation = Quaternion.Euler(0, 0, 45);
        }
    }

    /// <summary>
    /// Builds the list card as a bordered inset with a heading, a masked viewport holding the
    /// top-anchored content, and a bottom-to-top scrollbar. The content height is set later by
    /// RebuildList. The fields content, enemyScroll and enemyCount set here are what RebuildList
    /// relies on.
    /// </summary>
    private void CreateScrollArea()
    {
        Image card = Surface(Surface(panel.transform, "Enemy list border", ListX, CardCenterY, 430, CardHeight, new Color(0.64f, 0.48f, 0.26f, 0.75f)).transform, "Enemy list inset", 0, 0, ListViewportHeight, 523, new Color(0.025f, 0.03f, 0.04f));
        Surface(card.transform, "List heading", 0, 243.5f, 422, 36, new Color(0.11f, 0.13f, 0.15f));
        Text heading = ChildLabel(card.transform, "CHOOSE OPPONENT", -91, 243.5f, 220, 24, 14, Gold);
        enemyCount = ChildLabel(card.transform, "", 141, 243.5f, 116, 24, 13, Muted);
        enemyCount.alignment = TextAnchor.MiddleRight;
        Divider(card.transform, "List heading divider", 0, 225.5f, 410, false);
        enemyScroll = card.gameObject.AddComponent<ScrollRect>();
        Image viewport = Surface(card.transform, "Viewport", -10, -36.5f, 398, ListViewportHeight, Color.white);
        viewport.raycastTarget = true;
        // The Mask clips rows to the viewport, and hiding its graphic keeps the white fill
        // invisible.
        viewport.gameObject.AddComponent<Mask>().showMaskGraphic = false;
        content = new GameObject("Enemies", typeof(RectTransform)) { layer = 5 };
        content.transform.SetParent(viewport.transform, false);
        RectTransform rect = content.GetComponent<RectTransform>();
        rect.anchorMin = new Vector2(0, 1);
        rect.anchorMax = new Vector2(1, 1);
        rect.pivot = new Vector2(0.5f, 1);
        rect.anchoredPosition = Vector2.zero;
        Image track = Surface(card.transform, "Scrollbar track", 201, -36.5f, 12, 422, new Color(0, 0, 0, 0.65f));
        track.raycastTarget = true;
        Scrollbar scrollbar = track.gameObject.AddComponent<Scrollbar>();
        Image handle = Surface(track.transform, "Scrollbar handle", 0, 0, 0, 0, Gold);
        handle.raycastTarget = true;
        handle.rectTransform.anchorMin = Vector2.zero;
        handle.rectTransform.anchorMax = Vector2.one;
        handle.rectTransform.offsetMin = new Vector2(2, 2);
        handle.rectTransform.offsetMax = new Vector2(-2, -2);
        scrollbar.handleRect = handle.rectTransform;
        scrollbar.targetGraphic = handle;
        scrollbar.direction = Scrollbar.Direction.BottomToTop;
        ColorBlock scrollColors = scrollbar.colors;
        scrollColors.normalColor = Color.white;
        scrollColors.highlightedColor = new Color(1.15f, 1.15f, 1.15f);
        scrollColors.pressedColor = new Color(0.8f, 0.8f, 0.8f);
        scrollbar.colors = scrollColors;
        enemyScroll.viewport = viewport.rectTransform;
        enemyScroll.content = rect;
        enemyScroll.horizontal = false;
        enemyScroll.vertical = true;
        enemyScroll.movementType = ScrollRect.MovementType.Clamped;
        enemyScroll.scrollSensitivity = 320f;
        enemyScroll.verticalScrollbar = scrollbar;
        enemyScroll.verticalScrollbarVisibility = ScrollRect.ScrollbarVisibility.Permanent;
    }
}
