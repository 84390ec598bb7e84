// Stand-in for the host game: ZNetScene, the registered prefabs and the scene objects made from ZDOs.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

public class ZNetScene : MonoBehaviour
{
    public static ZNetScene instance;

    // Registering a prefab means adding it here.
    public List<GameObject> m_prefabs = new();
    private readonly Dictionary<ZDO, ZNetView> m_instances = new();
    private readonly HashSet<ZDO> m_failed = new();

    private void Awake() => instance = this;
    private void OnDestroy() { if (instance == this) instance = null; }

    // The first registered prefab of that name.
    public GameObject GetPrefab(int hash) => m_prefabs.FirstOrDefault(p => p && GetPrefabHash(p) == hash);

    public GameObject GetPrefab(string name) => GetPrefab(name.GetStableHashCode());
    public int GetPrefabHash(GameObject prefab) => ZNetView.PrefabName(prefab.name).GetStableHashCode();

    public GameObject FindInstance(ZDOID id)
    {
        var zdo = ZDOMan.instance?.GetZDO(id);
        return zdo != null && m_instances.TryGetValue(zdo, out var view) && view ? view.gameObject : null;
    }

    // Removes the object and its ZDO for good.
    public void Destroy(GameObject go)
    {
        if (!go) return;
        var view = go.GetComponent<ZNetView>();
        var zdo = view ? view.GetZDO() : null;
        if (zdo != null)
        {
            m_instances.Remove(zdo);
            ZDOMan.instance?.DestroyZDO(zdo);
        }
        UnityEngine.Object.Destroy(go);
    }

    internal void AddInstance(ZDO zdo, ZNetView view) => m_instances[zdo] = view;

    internal void RemoveInstance(ZNetView view)
    {
        var zdo = view.GetZDO();
        if (zdo != null && m_instances.TryGetValue(zdo, out var known) && ReferenceEquals(known, view)) m_instances.Remove(zdo);
    }

    private void Update()
    {
        var man = ZDOMan.instance;
        foreach (var pair in m_instances.ToArray())
        {
            ZDO zdo = pair.Key;
            ZNetView view = pair.Value;
            if (!view) { m_instances.Remove(zdo); continue; }
            if (!zdo.IsValid() || man == null || man.GetZDO(zdo.m_uid) != zdo)
            {
                m_instances.Remove(zdo);
                UnityEngine.Object.Destroy(view.gameObject);
                continue;
            }
            // The owner's object moves its record; anyone else's follows it.
            if (zdo.IsOwner())
            {
                zdo.SetPosition(view.transform.position);
                zdo.SetRotation(view.transform.rotation);
            }
            else
            {
                view.transform.position = zdo.GetPosition();
                view.transform.rotation = zdo.GetRotation();
            }
        }
        if (man == null) return;
        // Objects are made for every valid record whose prefab has a ZNetView, however far away;
        // the host game makes and removes them by distance from the players' active areas.
        foreach (var zdo in man.m_objectsByID.Values.ToArray())
            if (zdo.IsValid() && !m_instances.ContainsKey(zdo) && !m_failed.Contains(zdo) &&
                GetPrefab(zdo.GetPrefab()) is { } prefab && prefab.GetComponent<ZNetView>())
                CreateObject(zdo, prefab);
    }

    private void CreateObject(ZDO zdo, GameObject prefab)
    {
        GameObject go;
        ZNetView.s_nextZDO = zdo;
        try { go = UnityEngine.Object.Instantiate(prefab, zdo.GetPosition(), zdo.GetRotation()); }
        catch (Exception ex)
        {
            m_failed.Add(zdo);
            Debug.LogException(ex);
            return;
        }
        finally { ZNetView.s_nextZDO = null; }
        // A copy that did not wake (inactive prefab root) is still bound, so it is not made twice.
        var view = go.GetComponent<ZNetView>();
        if (!m_instances.ContainsKey(zdo) && view) view.Bind(zdo);
    }
}
