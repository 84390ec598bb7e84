// The example host doing the game's part: boots the stand-in world as a listen server, loads the plug-in, runs frames and plays the input lines.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using Jotunn.Managers;
using UnityEngine;
using UnityEngine.UI;
using Object = UnityEngine.Object;

namespace ArenaCombat.Example;

/// <summary>
/// Drives the world from text lines. Boot resets shared state, builds the world, adds the plug-in
/// and places the player. Run parses one line and dispatches it, then plays 0.1 s of frames, prints
/// queued messages and exceptions, and revives a dead player. Shutdown saves the world and tears
/// everything down. Boot must come first, since most commands read Player, ZNetScene.instance and
/// the GUI front it sets up.
/// </summary>
public sealed class ArenaHost
{
    // The player's id stays the same across restarts, so the pieces it built stay its own.
    private const long PlayerId = 4242;
    /// <summary>
    /// Printed for an unknown command, a missing or unparseable number, "key" or "hit" without
    /// their arguments, and an unknown hit target.
    /// </summary>
    private const string Usage = "Input lines: build, use, click TEXT, type TEXT, biome N, escape, key NAME, walk X Z, wait S, show, " +
        "hit creature|coordinator|tree|rock|wall N, attacked N, smash, tame, ability";
    private readonly TextWriter output;
    private readonly string configFolder;
    /// <summary>
    /// Index of the first entry of EngineHost.Exceptions not yet printed. Report advances it, and
    /// Boot sets it back to zero right after EngineHost.Reset.
    /// </summary>
    private int seenExceptions;

    /// <summary>
    /// Only derives paths and touches no disk: folder "/game" gives the world
    /// "/game/worlds/arena.world" and the config "/game/BepInEx/config/&lt;plug-in Guid&gt;.cfg".
    /// </summary>
    public ArenaHost(string folder, TextWriter output)
    {
        this.output = output;
        configFolder = Path.Combine(folder, "BepInEx", "config");
        WorldFile = Path.Combine(folder, "worlds", "arena.world");
        ConfigFile = Path.Combine(configFolder, global::ArenaCombat.Plugin.Guid + ".cfg");
    }

    public string WorldFile { get; }
    public string ConfigFile { get; }
    public Player Player { get; private set; }
    public global::ArenaCombat.Plugin Plugin { get; private set; }

    public void Boot()
    {
        // Shared state is cleared first, so a second Boot in the same process starts with no old
        // messages, ground changes or blocked input.
        EngineHost.Reset();
        seenExceptions = 0;
        MessageHud.instance = new MessageHud();
        Heightmap.s_groundChanges.Clear();
        GUIManager.BlockInput(false);
        // A listen server: this process is the server and the local player's client.
        new ZDOMan(System.Random.Shared.NextInt64(1, long.MaxValue));
        new ZRoutedRpc();
        var world = new GameObject("World");
        world.AddComponent<ZNet>();
        world.AddComponent<ZNetScene>();
        world.AddComponent<ZoneSystem>();
        var container = new GameObject("Prefabs");
        // Deactivated before Content.Build, so every prefab made under it stays inactive. Live
        // skips them for that reason, while Place copies them to the scene root as active objects.
        container.SetActive(false);
        var prefabs = Content.Build(container.transform);
        // Registered before any Place, because the Prefab lookup goes through ZNetScene.GetPrefab.
        ZNetScene.instance.m_prefabs.AddRange(prefabs);
        Content.AddSpawners(world, prefabs);
        // Menu looks for the plug-in's menu among the direct children of this object.
        GUIManager.CustomGUIFront = new GameObject("GUI", typeof(RectTransform), typeof(Canvas));

        // Without a saved world, five objects are seeded a few metres from the origin, where the
        // player will stand; the boar at (-6, 6), for example, is about 8.5 m away.
        if (ZNet.instance.LoadWorld(WorldFile)) Print("Loaded the world from " + WorldFile);
        else
        {
            Place("Boar", -6, 6);
            Place("Greydwarf", 8, -6);
            Place("Beech", -3, 4);
            Place("rock4", 3, 4);
            Place("wood_wall", 0, 6);
            Print("A new world: a boar, a greydwarf, a tree, a rock and a wall near the start.");
        }

        // What the mod loader does, then the game telling mods that its prefabs exist.
        BepInEx.Paths.ConfigPath = configFolder;
        // Paths.ConfigPath must already be set by the line above, because the plug-in's base
        // constructor builds its ConfigFile from it when AddComponent creates the component.
        Plugin = new GameObject("BepInEx_Manager").AddComponent<global::ArenaCombat.Plugin>();
        PrefabManager.RaiseVanillaPrefabsAvailable();

        // The Player prefab is made non-persistent, so a fresh player is placed at the origin on
        // every boot, whether or not a world was loaded.
        Player = Place("Player", 0, 0).GetComponent<Player>();
        Player.m_playerID = PlayerId;
        Player.m_localPlayer = Player;
        ZNet.instance.LocalPlayerCharacterID = Player.GetZDOID();
        // One short frame runs, then Report prints any messages and exceptions that booting
        // produced.
        EngineHost.Step(0.02f);
        Report();
    }

    /// <summary>
    /// For "Hit Creature 25", the command is "hit", rest is "Creature 25" and args is ["Creature",
    /// "25"], so Hit("creature", 25) runs. Only the command word is lowercased. Errors inside a
    /// command are printed, not rethrown, and the frames, report and revival below run after every
    /// nonblank line.
    /// </summary>
    public void Run(string line)
    {
        line = (line ?? "").Trim();
        if (line.Length == 0) return;
        Print("> " + line);
        int space = line.IndexOf(' ');
        string command = (space < 0 ? line : line[..space]).ToLowerInvariant();
        string rest = space < 0 ? "" : line[(space + 1)..].Trim();
        string[] args = rest.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        try
        {
            switch (command)
            {
                case "build": Build(); break;
                case "use": Use(); break;
                case "click": Click(rest); break;
                case "type": Type(rest); break;
                case "biome": Biome((int)Number(args, 0)); break;
                case "escape": EngineHost.PressKey(KeyCode.Escape); break;
                // The guard sends a bare "key" to the usage text. Rest keeps inner spaces, so "key
                // a b" sets the single key "a b".
                case "key" when rest != "": ZoneSystem.instance.SetGlobalKey(rest); Print("World key set: " + rest); break;
                case "walk":
                    // This is a teleport at ground height zero. For "walk 3", reading the z value
                    // throws FormatException before the position changes.
                    Player.transform.position = new Vector3(Number(args, 0), 0f, Number(args, 1));
                    Print($"You are now {Where(Player)}.");
                    break;
                case "wait": Wait(Number(args, 0)); break;
                case "show": output.Write(Screen()); break;
                // Exactly two arguments are needed; "hit tree" or "hit tree 5 6" falls to the
                // default branch.
                case "hit" when args.Length == 2: Hit(args[0].ToLowerInvariant(), Number(args, 1)); break;
                case "attacked": Attacked(Number(args, 0)); break;
                case "smash": Smash(); break;
                case "tame": Tame(); break;
                case "ability": Ability(); break;
                default: Print(Usage); break;
            }
        }
        catch (FormatException) { Print(Usage); }
        catch (Exception error) { Print($"Exception: {error.GetType().Name}: {error.Message}"); }
        // Every line, even a failed one, advances at least 0.1 s of real time before the report.
        Wait(0.1f);
        Report();
        // The Unity bool test also covers a destroyed player object.
        if (Player && Player.IsDead())
        {
            Player.Revive();
            Print("You get up again.");
        }
    }

    // Frames in real time: the plug-in's countdown, tokens, grace and encounter end use the wall clock.
    public void Wait(float seconds)
    {
        // The do-while runs at least one frame, even for zero or negative seconds. Wait(0.1)
        // typically plays two frames of about 0.05 s each.
        var clock = Stopwatch.StartNew();
        double last = 0;
        do
        {
            Thread.Sleep(50);
            double now = clock.Elapsed.TotalSeconds;
            // Each step gets the real time since the previous frame, sleep overshoot included, so
            // the frame deltas add up to the wall time that passed.
            EngineHost.Step((float)(now - last));
            last = now;
        } while (last < seconds);
    }

    public void Shutdown()
    {
        // Nothing is saved when ZNet.instance is gone.
        if (ZNet.instance)
        {
            // The worlds folder is created first because a fresh folder has none yet.
            Directory.CreateDirectory(Path.GetDirectoryName(WorldFile));
            ZNet.instance.SaveWorld(WorldFile);
            Print("Saved the world to " + WorldFile);
        }
        // The plug-in is destroyed before EngineHost.Reset.
        if (Plugin) Object.DestroyImmediate(Plugin.gameObject);
        EngineHost.Reset();
    }

    /// <summary>
    /// Builds a text snapshot in a fixed order: menu contents, input block, world keys,
    /// coordinators, record counts, the player, then creatures, items and props, each sorted by
    /// distance from the player, and finally the ground change count. It can run with no ZoneSystem
    /// or player; the keys line then reads "none" and the player line is left out.
    /// </summary>
    public string Screen()
    {
        var s = new StringBuilder();
        GameObject panel = Menu();
        s.AppendLine(panel ? "Menu:" : "Menu: closed");
        if (panel) DescribeUI(panel.transform, s);
        s.AppendLine("Input blocked: " + (GUIManager.InputBlocked ? "yes" : "no"));
        var keys = ZoneSystem.instance ? ZoneSystem.instance.GetGlobalKeys() : new List<string>();
        s.AppendLine("World keys: " + (keys.Count == 0 ? "none" : string.Join(", ", keys)));
        // A coordinator whose hover text is empty after stripping tags shows as "(hidden)". The
        // label is empty when it has no TextMesh child, inactive children included.
        foreach (var station in Live<ArenaCombat.Activator>())
        {
            string hover = Plain(station.GetHoverText());
            var label = station.GetComponentInChildren<TextMesh>(true);
            s.AppendLine($"Coordinator {Where(station)}: {(hover == "" ? "(hidden)" : hover)}; countdown label '{(label ? label.text : "")}'");
        }
        // These are counted from the ZDO table by prefab hash, not from live objects.
        s.AppendLine($"Records: {Records(global::ArenaCombat.Plugin.ControllerPrefab)} reserve, {Records(global::ArenaCombat.Plugin.CoinBankPrefab)} coin allowance");
        if (Player) s.AppendLine($"You: health {Player.GetHealth():0}/{Player.GetMaxHealth():0}{(Player.IsDead() ? " dead" : "")} {Where(Player)}");
        // The player has its own line above, so it is excluded here.
        foreach (var c in Live<Character>().Where(c => c != Player).OrderBy(Distance))
        {
            var zdo = c.GetZDO();
            bool arena = zdo != null && zdo.GetString("arena.home") != "";
            var ai = c.GetComponent<BaseAI>();
            var mine = c.GetComponentsInChildren<Collider>();
            // True when collisions are turned off between any collider of this creature and any
            // collider of any live coordinator, inactive colliders included.
            bool apart = Live<ArenaCombat.Activator>().SelectMany(a => a.GetComponentsInChildren<Collider>(true))
                .Any(theirs => mine.Any(m => Physics.GetIgnoreCollision(m, theirs)));
            s.AppendLine($"Creature {Name(c)}: level {c.GetLevel()}, health {c.GetHealth():0}/{c.GetMaxHealth():0}, {(c.IsTamed() ? "tamed" : "wild")}, " +
                $"{(ai && ai.IsHostile() ? "hostile" : "not hostile")}{(arena ? ", arena" : "")}{(apart ? ", passes through the coordinator" : "")} {Where(c)}");
        }
        foreach (var item in Live<ItemDrop>().OrderBy(Distance))
            s.AppendLine($"Item {Name(item)} x{item.m_itemData.m_stack} {Where(item)}");
        foreach (var prop in Live<DamageableProp>().OrderBy(Distance))
            s.AppendLine($"Prop {Name(prop)} ({Kind(prop)}): health {prop.GetHealth():0} {Where(prop)}");
        s.AppendLine("Ground changes: " + Heightmap.s_groundChanges.Count);
        return s.ToString();
    }

    private void Build()
    {
        // LastOrDefault makes the most recently registered piece named "Arena Coordinator" win;
        // pieces without a prefab are skipped.
        var piece = PieceManager.Instance.Pieces.LastOrDefault(p => p.PiecePrefab && p.PieceConfig?.Name == "Arena Coordinator");
        if (piece == null) { Print("The hammer has no Arena Coordinator."); return; }
        var config = piece.PieceConfig;
        // Prints the hammer entry as configured: category, each requirement as "item x amount",
        // and the crafting station.
        Print($"Hammer: {config.Name} (category {config.Category}, needs {string.Join(", ", config.Requirements.Select(r => $"{r.Item} x{r.Amount}"))}, at {config.CraftingStation})");
        Print(Player.TryPlacePiece(piece.Piece) ? "You place the Arena Coordinator 3 m ahead." : "The Arena Coordinator was not placed.");
    }

    private void Use()
    {
        var station = Nearest<ArenaCombat.Activator>();
        if (!station) { Print("There is no Arena Coordinator here."); return; }
        string hover = Plain(station.GetHoverText());
        Print($"Coordinator {Where(station)}: {(hover == "" ? "(nothing shown)" : hover)}");
        // After a successful Interact, the loop below waits in 0.05 s steps while the menu is open
        // and some text starts with "Connecting". It gives up after 1.5 s of wall time.
        if (!station.Interact(Player, false, false)) { Print("Nothing happens."); return; }
        // Like a player, look at the menu until its first answer arrives.
        var clock = Stopwatch.StartNew();
        while (Menu() && Texts(Menu()).Any(t => t.StartsWith("Connecting")) && clock.Elapsed.TotalSeconds < 1.5) Wait(0.05f);
    }

    private void Click(string text)
    {
        GameObject panel = Menu();
        if (!panel) { Print("No menu is open."); return; }
        // A case-insensitive substring test over every Text under a button. An empty text matches
        // every button, so a bare "click" presses the first interactable one.
        bool Shows(Button b) => b.GetComponentsInChildren<Text>().Any(t => t.text.IndexOf(text, StringComparison.OrdinalIgnoreCase) >= 0);
        var buttons = panel.GetComponentsInChildren<Button>().Where(Shows).ToList();
        // Among matching buttons, the first interactable one in hierarchy order is pressed. When
        // every match is disabled, only the first is reported.
        var button = buttons.FirstOrDefault(b => b.IsInteractable());
        if (button) { Print($"You click [{Label(button)}]."); button.Press(); }
        else if (buttons.Count > 0) Print($"({Label(buttons[0])}) cannot be pressed now.");
        else Print($"No button shows '{text}'.");
    }

    private void Type(string text)
    {
        var field = Menu() ? Menu().GetComponentInChildren<InputField>() : null;
        if (!field) { Print("No search field is open."); return; }
        // The whole text is set at once, not typed key by key.
        field.text = text;
        Print($"You type '{text}'.");
    }

    private void Biome(int index)
    {
        var drop = Menu() ? Menu().GetComponentInChildren<Dropdown>() : null;
        if (!drop) { Print("No biome filter is open."); return; }
        // Run's int cast truncates, so "biome 2.7" asks for index 2. The printed value is read
        // back from the dropdown, not the index asked for.
        drop.value = index;
        Print($"Biome filter: {drop.value} {drop.captionText?.text}");
    }

    private void Hit(string target, float damage)
    {
        // Every hit is credited to the player's ZDOID.
        var hit = new HitData(damage) { m_attacker = Player.GetZDOID() };
        if (target == "creature")
        {
            var creature = NearestCreature();
            if (!creature) { Print("There is no creature near."); return; }
            float before = creature.GetHealth();
            creature.Damage(hit);
            // Health after the hit is read only when the creature is not dead.
            Print($"You hit {Name(creature)}: health {before:0} -> {(creature.IsDead() ? "dead" : creature.GetHealth().ToString("0"))}");
            return;
        }
        // A coordinator is also a WearNTear, so coordinator and wall are told apart only by the
        // Activator component. An unknown target gives null.
        DamageableProp prop = target switch
        {
            "coordinator" => Nearest<WearNTear>(w => w.GetComponent<ArenaCombat.Activator>()),
            "wall" => Nearest<WearNTear>(w => !w.GetComponent<ArenaCombat.Activator>()),
            "tree" => Nearest<TreeBase>(),
            "rock" => Nearest<MineRock5>(),
            _ => null
        };
        // A known target with nothing near gets its own message; any other word gets the usage
        // text.
        if (!prop) { Print(target is "coordinator" or "wall" or "tree" or "rock" ? $"There is no {target} near." : Usage); return; }
        float was = prop.GetHealth();
        prop.Damage(hit);
        var view = prop.GetComponent<ZNetView>();
        // A prop whose view is missing or no longer valid after the hit is reported as destroyed,
        // without reading its health.
        Print($"You hit {Name(prop)}: health {was:0} -> {(view && view.IsValid() ? prop.GetHealth().ToString("0") : "destroyed")}");
    }

    private void Attacked(float damage)
    {
        // The nearest living non-player creature is credited as the attacker. A death here is
        // undone by Run's revival after the report.
        var creature = NearestCreature();
        if (!creature) { Print("Nothing is near enough to attack you."); return; }
        float before = Player.GetHealth();
        Player.Damage(new HitData(damage) { m_attacker = creature.GetZDOID() });
        Print($"{Name(creature)} hits you: health {before:0} -> {Player.GetHealth():0}{(Player.IsDead() ? " - you died" : "")}");
    }

    // The nearest creature's attack lands: an area hit, a shot at a prop, a ground strike and a ground effect.
    private void Smash()
    {
        var creature = NearestCreature();
        if (!creature) { Print("There is no creature near."); return; }
        Vector3 at = creature.transform.position;
        Object.Instantiate(Prefab(Content.Area), at, Quaternion.identity).GetComponent<Aoe>().Setup(creature);
        // The target prop is the one nearest the creature, not the player, and coordinators are
        // skipped.
        var prop = Live<DamageableProp>().Where(p => !p.GetComponent<ArenaCombat.Activator>())
            .OrderBy(p => Vector3.Distance(p.transform.position, at)).FirstOrDefault();
        if (prop)
        {
            var shot = Object.Instantiate(Prefab(Content.Shot), at + Vector3.up, Quaternion.identity).GetComponent<Projectile>();
            // The shot gets a velocity of 20 towards the prop, but OnHit is called at once, so it
            // lands without travelling.
            shot.Setup(creature, (prop.transform.position - at).normalized * 20f);
            shot.OnHit(prop, prop.transform.position);
        }
        Attack.SpawnOnHitTerrain(at, Prefab(Content.GroundStrike), creature);
        var effects = new EffectList();
        // m_attach, together with the creature's transform passed below, ties the ground effect to
        // the creature.
        effects.m_effectPrefabs.Add(new EffectList.EffectData { m_prefab = Prefab(Content.GroundEffect), m_attach = true });
        effects.Create(at, Quaternion.identity, creature.transform);
        Print($"{Name(creature)} smashes: an area hit, a shot at {(prop ? Name(prop) : "nothing")}, a ground strike and a ground effect.");
    }

    private void Tame()
    {
        var creature = NearestCreature();
        if (!creature) { Print("There is no creature near."); return; }
        // Creatures without MonsterAI just print "refused" for the meat and still go on to the
        // taming steps.
        var ai = creature.GetComponent<MonsterAI>();
        bool fed = false;
        if (ai)
        {
            ai.m_offeredItem = Prefab("RawMeat").GetComponent<ItemDrop>().m_itemData.Clone();
            // The offer lasts for one consume update of 0.1 s and is cleared right after, so it is
            // not left on the creature for later frames.
            fed = ai.UpdateConsumeItem(Player, 0.1f);
            ai.m_offeredItem = null;
        }
        Print($"You offer RawMeat to {Name(creature)}: {(fed ? "eaten" : "refused")}");
        var tameable = creature.GetComponent<Tameable>();
        if (!tameable) { Print($"{Name(creature)} cannot be tamed."); return; }
        var saddle = Prefab("Saddle").GetComponent<ItemDrop>().m_itemData.Clone();
        // Three attempts run in order, each printed whether or not the one before worked: pet
        // (plain interact), saddle (UseItem) and command (interact with the alternate flag).
        Print("Pet: " + (tameable.Interact(Player, false, false) ? "done" : "refused"));
        Print("Saddle: " + (tameable.UseItem(Player, saddle) ? "done" : "refused"));
        Print("Command: " + (tameable.Interact(Player, false, true) ? "done" : "refused"));
        Print("Hover: " + Plain(tameable.GetHoverText()));
    }

    private void Ability()
    {
        // Only creatures with a SpawnAbility count; among the content prefabs that is the
        // greydwarf shaman.
        var creature = NearestCreature(c => c.GetComponent<SpawnAbility>());
        if (!creature) { Print("No creature near has a summon ability."); return; }
        creature.GetComponent<SpawnAbility>().Setup(creature);
        Print($"{Name(creature)} uses its summon ability.");
    }

    /// <summary>
    /// Instantiated at ground height zero with no rotation and no parent, so copies land at the
    /// scene root.
    /// </summary>
    private GameObject Place(string prefab, float x, float z) =>
        Object.Instantiate(Prefab(prefab), new Vector3(x, 0f, z), Quaternion.identity);

    private static GameObject Prefab(string name) => ZNetScene.instance.GetPrefab(name);

    /// <summary>
    /// Excludes every Player, not only the local one; dead creatures are dropped by Nearest.
    /// </summary>
    private Character NearestCreature(Func<Character, bool> filter = null) =>
        Nearest<Character>(c => !(c is Player) && (filter == null || filter(c)));

    // The nearest live one to the player (not the player itself, not a dead creature).
    public T Nearest<T>(Func<T, bool> filter = null) where T : Component
    {
        // Without a player, distances are measured from the origin and no object is excluded.
        Vector3 from = Player ? Player.transform.position : Vector3.zero;
        return Live<T>().Where(c => (!Player || c.gameObject != Player.gameObject) && !(c is Character ch && ch.IsDead()) && (filter == null || filter(c)))
            .OrderBy(c => Vector3.Distance(c.transform.position, from)).FirstOrDefault();
    }

    /// <summary>
    /// FindObjectsOfTypeAll also returns inactive objects and assets. The activeInHierarchy test
    /// drops them, including every prefab under the inactive Prefabs container, and the Unity bool
    /// test drops destroyed ones.
    /// </summary>
    private static IEnumerable<T> Live<T>() where T : Component =>
        Resources.FindObjectsOfTypeAll<T>().Where(c => c && c.gameObject.activeInHierarchy);

    /// <summary>
    /// Returns 0 with no player, so the stable OrderBy sorts then keep their input order.
    /// </summary>
    private float Distance(Component c) => Player ? Vector3.Distance(c.transform.position, Player.transform.position) : 0f;

    private string Where(Component c)
    {
        var p = c.transform.position;
        // The invariant culture keeps the decimal point fixed: a prop at x 3.14, z -6, with the
        // player at the origin, prints "at (3.1, -6), 6.8 m away".
        string at = string.Format(CultureInfo.InvariantCulture, "at ({0:0.#}, {1:0.#})", p.x, p.z);
        return c == Player ? at : at + string.Format(CultureInfo.InvariantCulture, ", {0:0.0} m away", Distance(c));
    }

    private static int Records(string prefab)
    {
        int hash = prefab.GetStableHashCode();
        // Counts valid ZDOs whose prefab hash equals the name's stable hash; gives 0 when there is
        // no ZDOMan.
        return ZDOMan.instance?.m_objectsByID.Values.Count(z => z.IsValid() && z.GetPrefab() == hash) ?? 0;
    }

    private static GameObject Menu()
    {
        var front = GUIManager.CustomGUIFront;
        if (!front) return null;
        // Only active direct children named ArenaCombatMenu count; a menu nested deeper is not
        // found.
        foreach (Transform child in front.transform)
            if (child && child.gameObject.activeInHierarchy && child.name == "ArenaCombatMenu") return child.gameObject;
        return null;
    }

    // Every active text in hierarchy order; buttons as [label] (pressable) or (label), the field and filter by value.
    private static void DescribeUI(Transform parent, StringBuilder s)
    {
        foreach (Transform child in parent)
        {
            GameObject go = child.gameObject;
            if (!go.activeInHierarchy) continue;
            var button = go.GetComponent<Button>();
            var field = go.GetComponent<InputField>();
            var drop = go.GetComponent<Dropdown>();
            if (button)
            {
                // An active "Selection marker" child adds " *" to the label.
                var marker = child.Find("Selection marker");
                string label = Label(button) + (marker && marker.gameObject.activeSelf ? " *" : "");
                // Uses the same notation as Click's messages: [label] can be pressed, (label)
                // cannot.
                s.AppendLine(button.IsInteractable() ? $"  [{label}]" : $"  ({label})");
            }
            else if (field) s.AppendLine($"  Search field: '{field.text}'");
            else if (drop)
                s.AppendLine($"  Biome filter: {drop.value} (options: {string.Join(" | ", drop.options.Select((o, i) => $"{i} {o.text}"))})");
            else
            {
                // Recursion happens only in this branch, so texts under a button, field or
                // dropdown show only through that control's own line.
                var text = go.GetComponent<Text>();
                if (text && text.isActiveAndEnabled && text.text != "") s.AppendLine("  " + Plain(text.text));
                var picture = go.GetComponent<MaskableGraphic>();
                if (picture && picture.isActiveAndEnabled && !(picture is Image) && !(picture is Text))
                    s.AppendLine($"  (silhouette: {picture.Rebuild().currentIndexCount / 3} triangles)");
                DescribeUI(child, s);
            }
        }
    }

    private static IEnumerable<string> Texts(GameObject go) =>
        go.GetComponentsInChildren<Text>().Where(t => t.isActiveAndEnabled && t.text != "").Select(t => Plain(t.text));

    /// <summary>
    /// The texts "Start" and "Level 2" on one button give "Start / Level 2".
    /// </summary>
    private static string Label(Button button) => string.Join(" / ", Texts(button.gameObject));

    /// <summary>
    /// The coordinator test comes first, because a coordinator is also a WearNTear and would
    /// otherwise read as a building.
    /// </summary>
    private static string Kind(DamageableProp prop) => prop.GetComponent<ArenaCombat.Activator>() ? "coordinator" :
        prop is TreeBase ? "tree" : prop is MineRock5 ? "rock" : "building";

    private static string Name(Component c)
    {
        string name = c.gameObject.name;
        // "Boar(Clone)" gives "Boar"; a name without the suffix is returned whole.
        int clone = name.IndexOf("(Clone)", StringComparison.Ordinal);
        return clone < 0 ? name : name[..clone];
    }

    // Rich-text tags dropped, lines joined.
    private static string Plain(string text) => Regex.Replace(text ?? "", "<[^>]*>", "").Replace("\n", " | ");

    /// <summary>
    /// A missing argument throws FormatException just like an unparseable one, and Run answers both
    /// with the usage text.
    /// </summary>
    private static float Number(string[] args, int index) =>
        index < args.Length ? float.Parse(args[index], NumberStyles.Float, CultureInfo.InvariantCulture) : throw new FormatException();

    private void Print(string text) => output.WriteLine(text);

    private void Report()
    {
        var log = MessageHud.instance.m_log;
        // A leading bracketed word tag is stripped, so "[Center] Fight!" prints "Message: Fight!".
        // The log is then cleared so each message prints once.
        foreach (string message in log) Print("Message: " + Regex.Replace(message, @"^\[\w+\] ", ""));
        log.Clear();
        // Prints only the exceptions added since the last report.
        while (seenExceptions < EngineHost.Exceptions.Count)
        {
            var error = EngineHost.Exceptions[seenExceptions++];
            Print($"Exception: {error.GetType().Name}: {error.Message}");
        }
    }
}
