/*
 * Places a usable, hideable coordinator piece in the world and keeps spawned arena enemies wild,
 * hostile and clear of it. Each Activator registers itself in a static list that Conceal and
 * ArenaCreature.Update walk. Every frame, LateUpdate merges a world-time hide deadline from the
 * matching reserve record (found through ReserveView.Find) and hides or restores the piece's
 * renderers, colliders, animators, lights and LOD groups. While phase 1 is stored, it also shows a
 * floating count. ArenaCreature polls once per unscaled second. It strips taming and breeding
 * state from creatures whose ZDO carries a home value, forces Dverger aggression, and turns off
 * physics contact with activators within 10 m.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ArenaCombat.Core;
using UnityEngine;

namespace ArenaCombat;

public sealed class Activator : MonoBehaviour, Hoverable, Interactable
{
    /// <summary>
    /// Live registry of activators: Awake adds to it and OnDestroy removes from it, so Conceal and
    /// ArenaCreature.Update only see objects that still exist.
    /// </summary>
    internal static readonly List<Activator> Instances = new();
    /// <summary>
    /// These four maps save each component's enabled flag at the moment hiding begins, so restoring
    /// puts back exactly the earlier state. They are emptied again once the piece is shown.
    /// </summary>
    private readonly Dictionary<Renderer, bool> renderers = new();
    private readonly Dictionary<Collider, bool> colliders = new();
    private readonly Dictionary<Behaviour, bool> visuals = new();
    private readonly Dictionary<LODGroup, bool> lodGroups = new();
    private ZNetView view;
    private TextMesh label;
    private bool suppressed;
    /// <summary>
    /// Hide deadline in world-time milliseconds, compared with Data.WorldNow. It only ever grows
    /// through Math.Max and is never reset.
    /// </summary>
    private long hiddenUntil;

    internal static void Conceal(ZDOID piece, long deadline)
    {
        // Hides every registered activator whose own ZDO id equals the given piece. Activators
        // without a valid view have a null Record and never match.
        foreach (var activator in Instances)
            if (activator.Record?.m_uid == piece) activator.ConcealUntil(deadline);
    }

    private void ConcealUntil(long deadline)
    {
        // Keeps the later of the two deadlines, so a shorter request cannot cut an existing hide
        // short. For example, 12000 and 9000 give 12000.
        hiddenUntil = Math.Max(hiddenUntil, deadline);
        // Only starts hiding here. Showing the piece again is left to LateUpdate, which re-checks
        // the deadline every frame.
        if (hiddenUntil > Data.WorldNow) SetSuppressed(true);
    }

    private void SetSuppressed(bool value)
    {
        // Showing an already visible piece is a no-op, so no component is touched.
        if (!value && !suppressed) return;
        // The snapshot is taken only on the shown-to-hidden transition. Repeated true calls would
        // otherwise record the already disabled flags as the originals.
        if (value && !suppressed)
        {
            renderers.Clear();
            colliders.Clear();
            visuals.Clear();
            lodGroups.Clear();
            // Passing true includes inactive children, so their flags are saved and restored too.
            foreach (var renderer in GetComponentsInChildren<Renderer>(true))
                renderers[renderer] = renderer.enabled;
            foreach (var collider in GetComponentsInChildren<Collider>(true))
                colliders[collider] = collider.enabled;
            foreach (var behaviour in GetComponentsInChildren<Animator>(true).Cast<Behaviour>()
                         .Concat(GetComponentsInChildren<Light>(true)))
                visuals[behaviour] = behaviour.enabled;
            foreach (var group in GetComponentsInChildren<LODGroup>(true))
                lodGroups[group] = group.enabled;
            // Reports the hide to the menu with this piece's id, or ZDOID.None when the view is
            // not valid.
            Plugin.Instance.Menu.ActivatorSuppressed(Record?.m_uid ?? ZDOID.None);
        }

        // Hiding disables every saved component on each call, which also re-disables anything
        // turned back on meanwhile. Restoring writes back the saved flag: a renderer saved as
        // false gets !false && false, so it stays off.
        if (value || suppressed)
        {
            // The Unity null test skips components destroyed since the snapshot.
            foreach (var pair in lodGroups)
                if (pair.Key) pair.Key.enabled = !value && pair.Value;
            foreach (var pair in visuals)
                if (pair.Key) pair.Key.enabled = !value && pair.Value;
            foreach (var pair in renderers)
                if (pair.Key) pair.Key.enabled = !value && pair.Value;
            foreach (var pair in colliders)
                if (pair.Key) pair.Key.enabled = !value && pair.Value;
        }

        suppressed = value;
        // The maps are cleared after restoring so the next hide takes a fresh snapshot.
        if (!value)
        {
            renderers.Clear();
            colliders.Clear();
            visuals.Clear();
            lodGroups.Clear();
        }
    }

    private void Awake()
    {
        view = GetComponent<ZNetView>();
        Instances.Add(this);
    }
    private void Start()
    {
        // No label is built on a headless server or on an object without a valid network view;
        // LateUpdate then stops after the hide check.
        if (Jotunn.Managers.GUIManager.IsHeadless() || !view || !view.IsValid()) return;
        var child = new GameObject("Arena countdown");
        child.transform.SetParent(transform, false);
        child.transform.localPosition = new Vector3(0f, 3.2f, 0f);
        label = child.AddComponent<TextMesh>();
        label.anchor = TextAnchor.MiddleCenter;
        label.alignment = TextAlignment.Center;
        label.fontSize = 64;
        label.characterSize = 0.09f;
        label.color = new Color(1f, .78f, .25f);
        label.font = Jotunn.Managers.GUIManager.Instance.AveriaSerifBold;
        // Uses the font's own material on the MeshRenderer that comes with TextMesh, so the glyphs
        // come from the chosen font.
        if (label.font) child.GetComponent<MeshRenderer>().material = label.font.material;
    }

    private void LateUpdate()
    {
        if (!view || !view.IsValid()) return;
        // Looks up the reserve controller whose Spawned connection points at this piece.
        var record = ReserveView.Find(view.GetZDO().m_uid);
        // A missing value reads as 0, which Math.Max ignores. A stored deadline can only push the
        // local one later.
        if (record != null) hiddenUntil = Math.Max(hiddenUntil, record.GetLong("arena.hiddenUntil", 0));
        // Re-evaluated every frame, so the piece reappears on its own once world time passes the
        // deadline.
        SetSuppressed(hiddenUntil > Data.WorldNow);
        if (!label) return;
        var phase = record?.GetInt("arena.phase", 0) ?? 0;
        // Only phase 1 shows the stored remaining value. Any other phase, or a missing record,
        // clears the text.
        label.text = phase == 1 ? record.GetInt("arena.remaining", 0).ToString() : "";
        var camera = Camera.main;
        // Copies the main camera's rotation so the label always faces the viewer.
        if (camera) label.transform.rotation = camera.transform.rotation;
    }

    private void OnDestroy() => Instances.Remove(this);
    public string GetHoverName() => suppressed ? "" : "Arena Coordinator";
    public float GetHoverOffset() => 1.5f;
    public string GetHoverText()
    {
        if (suppressed) return "";
        var record = view && view.IsValid() ? ReserveView.Find(view.GetZDO().m_uid) : null;
        // With no controller the hover shows Ready; otherwise it shows the stored phase cast to
        // EncounterPhase. An int with no matching member prints as its number.
        var status = record == null ? "Ready" : ((EncounterPhase)record.GetInt("arena.phase", 0)).ToString();
        return Localization.instance.Localize(
            $"Arena Coordinator — {status}\n[<color=yellow><b>$KEY_Use</b></color>] Open arena");
    }

    public bool Interact(Humanoid user, bool hold, bool alt)
    {
        // Refuses held presses, other players, hidden pieces and invalid views. Both the flag and
        // the raw deadline are checked.
        if (suppressed || hiddenUntil > Data.WorldNow || hold || user != Player.m_localPlayer || !view ||
            !view.IsValid()) return false;
        Plugin.Instance.Menu.Open(view.GetZDO().m_uid);
        return true;
    }
    public bool UseItem(Humanoid user, ItemDrop.ItemData item) => false;
    /// <summary>
    /// Null unless the network view exists and is valid, which lets callers use ?. safely.
    /// </summary>
    internal ZDO Record => view && view.IsValid() ? view.GetZDO() : null;
}

public sealed class ArenaCreature : MonoBehaviour
{
    /// <summary>
    /// Unscaled time of the next poll, so the checks keep running even when the game's time scale
    /// changes.
    /// </summary>
    private float nextCheck;

    private void Start()
    {
        // Runs both checks once at spawn; Update repeats them every second.
        EnforceWildState();
        MakeDvergrHostile();
    }

    private void EnforceWildState()
    {
        var view = GetComponent<ZNetView>();
        if (view == null || !view.IsValid()) return;
        var zdo = view.GetZDO();
        // Only ZDOs with a non-empty home value are treated as arena enemies; other creatures are
        // left alone.
        if (!Data.IsEnemy(zdo)) return;
        var tameable = GetComponent<Tameable>();
        if (tameable)
        {
            // Stops the repeating taming invoke and disables the component on every peer. Only the
            // owner persists the reset below.
            tameable.CancelInvoke("TamingUpdate");
            tameable.m_startsTamed = false;
            tameable.m_commandable = false;
            tameable.enabled = false;
        }
        var procreation = GetComponent<Procreation>();
        if (procreation)
        {
            procreation.CancelInvoke("Procreate");
            procreation.enabled = false;
        }
        var ai = GetComponent<MonsterAI>();
        if (ai && ai.GetFollowTarget()) ai.SetFollowTarget(null);
        // ZDO writes are made only by the owner; the local component changes above run everywhere.
        if (!view.IsOwner()) return;
        var character = GetComponent<Character>();
        if (character) character.SetTamed(false);
        zdo.Set(ZDOVars.s_tamed, false);
        zdo.Set(ZDOVars.s_follow, "");
        zdo.Set(ZDOVars.s_pregnant, 0L);
        zdo.Set(ZDOVars.s_lovePoints, 0, false);
        if (tameable)
        {
            // Resets the taming timer to the full taming time and clears the last feeding time.
            zdo.Set(ZDOVars.s_tameTimeLeft, tameable.m_tamingTime);
            zdo.Set(ZDOVars.s_tameLastFeeding, 0L);
            // The saddle RPC is sent only when a saddle was recorded, so the one-second poll does
            // not broadcast repeatedly.
            if (zdo.GetBool(ZDOVars.s_haveSaddleHash))
            {
                zdo.Set(ZDOVars.s_haveSaddleHash, false);
                view.InvokeRPC(ZNetView.Everybody, "SetSaddle", false);
            }
        }
    }

    private void MakeDvergrHostile()
    {
        var view = GetComponent<ZNetView>();
        if (view == null || !view.IsValid()) return;
        var zdo = view.GetZDO();
        var character = GetComponent<Character>();
        var ai = GetComponent<MonsterAI>();
        // Applies only to arena enemies of the Dverger faction that have both Character and
        // MonsterAI.
        if (!Data.IsEnemy(zdo) || !character || !ai || character.m_faction != Character.Faction.Dverger) return;
        ai.m_aggravatable = true;
        ai.SetHuntPlayer(true);
        if (!view.IsOwner()) return;
        // Aggravating and alerting are guarded so the poll does not repeat them once they are
        // already set.
        if (!ai.IsAggravated()) ai.SetAggravated(true, BaseAI.AggravatedReason.Damage);
        zdo.Set(ZDOVars.s_aggravated, true);
        zdo.Set(ZDOVars.s_huntPlayer, true);
        if (!ai.IsAlerted()) ai.Alert();
    }

    private void Update()
    {
        // Throttles everything below to about once per real second.
        if (Time.unscaledTime < nextCheck) return;
        nextCheck = Time.unscaledTime + 1f;
        EnforceWildState();
        MakeDvergrHostile();
        var view = GetComponent<ZNetView>();
        if (!Data.IsEnemy(view && view.IsValid() ? view.GetZDO() : null)) return;
        foreach (var activator in Activator.Instances)
        {
            // Only activators within 10 m count. Every child collider pair gets IgnoreCollision,
            // so the cost is the product of both collider counts per activator each poll.
            if (Vector3.Distance(transform.position, activator.transform.position) > 10f) continue;
            foreach (var mine in GetComponentsInChildren<Collider>())
                foreach (var theirs in activator.GetComponentsInChildren<Collider>())
                    Physics.IgnoreCollision(mine, theirs);
        }
    }
}
