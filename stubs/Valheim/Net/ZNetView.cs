// Stand-in for the game itself: ZNetView, the component that ties a GameObject to its ZDO and carries its RPCs.
// Awake makes the ZDO (or takes the one ZNetScene is bringing up) and registers the instance with ZNetScene.
using System;
using System.Collections.Generic;
using UnityEngine;

public class ZNetView : MonoBehaviour
{
    public const long Everybody = 0L;

    /// <summary>While true, Awake makes no ZDO (for building templates and ghosts).</summary>
    public static bool m_forceDisableInit;

    /// <summary>The ZDO that ZNetScene is bringing up an instance for; Awake binds it instead of making a new one.</summary>
    internal static ZDO s_useZDO;

    public bool m_persistent = true;

    private ZDO m_zdo;
    private Dictionary<int, Delegate> m_functions = new Dictionary<int, Delegate>();

    private void Awake()
    {
        m_zdo = null;
        m_functions = new Dictionary<int, Delegate>();
        // Here, with init disabled or no ZDOMan, the view just stays without a ZDO. The game's
        // Awake also destroys the ZNetView component in that case.
        if (m_forceDisableInit || ZDOMan.instance == null)
            return;
        ZDO zdo = s_useZDO;
        s_useZDO = null;
        if (zdo == null)
        {
            zdo = ZDOMan.instance.CreateNewZDO(transform.position, Utils.GetPrefabName(gameObject.name).GetStableHashCode());
            zdo.SetRotation(transform.rotation);
            zdo.Persistent = m_persistent;
        }
        m_zdo = zdo;
        if (ZNetScene.instance != null)
            ZNetScene.instance.AddInstance(zdo, this);
    }

    private void OnDestroy()
    {
        if (m_zdo != null && ZNetScene.instance != null)
            ZNetScene.instance.RemoveInstance(m_zdo, this);
    }

    public ZDO GetZDO() => m_zdo;
    public bool IsValid() => m_zdo != null && m_zdo.IsValid();
    public bool IsOwner() => m_zdo != null && m_zdo.IsOwner();

    public void ClaimOwnership()
    {
        if (m_zdo != null)
            m_zdo.SetOwner(ZDOMan.GetSessionID());
    }

    public void ResetZDO() => m_zdo = null;

    /// <summary>Destroys the network object (its ZDO and its GameObject).</summary>
    public void Destroy() => ZNetScene.instance.Destroy(gameObject);

    public void Register(string name, Action<long> f) => m_functions[name.GetStableHashCode()] = f;
    public void Register<T>(string name, Action<long, T> f) => m_functions[name.GetStableHashCode()] = f;
    public void Register<T, U>(string name, Action<long, T, U> f) => m_functions[name.GetStableHashCode()] = f;
    public void Register<T, U, V>(string name, Action<long, T, U, V> f) => m_functions[name.GetStableHashCode()] = f;
    public void Register<T, U, V, B>(string name, RoutedMethod<T, U, V, B>.Method f) => m_functions[name.GetStableHashCode()] = f;
    public void Register<T, U, V, B, K>(string name, Action<long, T, U, V, B, K> f) => m_functions[name.GetStableHashCode()] = f;

    /// <summary>Calls the RPC on the object's owner, which is this machine.</summary>
    public void InvokeRPC(string method, params object[] parameters)
    {
        if (m_zdo == null) return;
        ZRoutedRpc.instance.InvokeRoutedRPC(m_zdo.GetOwner(), m_zdo.m_uid, method, parameters);
    }

    public void InvokeRPC(long targetID, string method, params object[] parameters)
    {
        if (m_zdo == null) return;
        ZRoutedRpc.instance.InvokeRoutedRPC(targetID, m_zdo.m_uid, method, parameters);
    }

    internal void HandleRPC(long sender, int hash, object[] parameters, string name)
    {
        if (m_functions.TryGetValue(hash, out Delegate f))
            RpcCall.Invoke(f, sender, parameters, name);
    }
}
