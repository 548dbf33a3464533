// Stand-in for the game itself: ZRoutedRpc, the RPCs routed between peers. With no other peer, a call for everybody
// or for this machine runs the registered handler at once, with this machine's session as the sender.
using System;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;

public class ZRoutedRpc
{
    public static long Everybody = 0L;
    public static ZRoutedRpc instance { get; private set; }

    private readonly Dictionary<int, Delegate> m_functions = new Dictionary<int, Delegate>();

    public ZRoutedRpc(bool server)
    {
        instance = this;
    }

    public void Register<T>(string name, Action<long, T> f) => m_functions[name.GetStableHashCode()] = f;
    public void Register<T, U>(string name, Action<long, T, U> f) => m_functions[name.GetStableHashCode()] = f;
    public void Register<T, U, V>(string name, Action<long, T, U, V> f) => m_functions[name.GetStableHashCode()] = f;

    public void InvokeRoutedRPC(string methodName, params object[] parameters)
        => InvokeRoutedRPC(Everybody, ZDOID.None, methodName, parameters);

    public void InvokeRoutedRPC(long targetPeerID, string methodName, params object[] parameters)
        => InvokeRoutedRPC(targetPeerID, ZDOID.None, methodName, parameters);

    public void InvokeRoutedRPC(long targetPeerID, ZDOID targetZDO, string methodName, params object[] parameters)
    {
        if (targetPeerID != Everybody && targetPeerID != ZDOMan.GetSessionID())
            return; // no such peer here
        long sender = ZDOMan.GetSessionID();
        int hash = methodName.GetStableHashCode();
        if (targetZDO.IsNone())
        {
            if (m_functions.TryGetValue(hash, out Delegate f))
                RpcCall.Invoke(f, sender, parameters, methodName);
            return;
        }
        ZNetView view = ZNetScene.instance != null ? ZNetScene.instance.FindInstance(ZDOMan.instance.GetZDO(targetZDO)) : null;
        if (view != null)
            view.HandleRPC(sender, hash, parameters, methodName);
    }
}

/// <summary>The handler type of an RPC with four arguments.</summary>
public class RoutedMethod<T, U, V, B>
{
    public delegate void Method(long sender, T p0, U p1, V p2, B p3);
}

/// <summary>Runs a registered RPC handler with the arguments the caller passed, as the receiving end would read them.</summary>
internal static class RpcCall
{
    internal static void Invoke(Delegate f, long sender, object[] parameters, string name)
    {
        ParameterInfo[] formal = f.GetType().GetMethod("Invoke").GetParameters();
        object[] args = new object[formal.Length];
        args[0] = sender;
        parameters ??= Array.Empty<object>();
        for (int i = 1; i < formal.Length; i++)
            args[i] = Convert(i - 1 < parameters.Length ? parameters[i - 1] : null, formal[i].ParameterType);
        try
        {
            f.DynamicInvoke(args);
        }
        catch (TargetInvocationException e)
        {
            ZLog.LogError("RPC " + name + ": " + e.InnerException);
        }
    }

    private static object Convert(object value, Type type)
    {
        if (value is ZPackage pkg)
            return new ZPackage(pkg.GetArray()); // the receiver reads its own copy from the start
        if (value == null)
            return type.IsValueType ? Activator.CreateInstance(type) : null;
        if (type.IsInstanceOfType(value))
            return value;
        if (value is IConvertible && typeof(IConvertible).IsAssignableFrom(type))
            return System.Convert.ChangeType(value, type);
        return value;
    }
}
