// Stand-in for the game itself: ZSyncAnimation, which shares a character's animator parameters over the network;
// here it keeps the last value of each parameter (there is no animator to drive).
using System.Collections.Generic;
using UnityEngine;

public class ZSyncAnimation : MonoBehaviour
{
    private readonly Dictionary<string, object> m_values = new Dictionary<string, object>();

    public void SetTrigger(string name) => m_values[name] = true;
    public void SetBool(string name, bool value) => m_values[name] = value;
    public void SetBool(int hash, bool value) => m_values[hash.ToString()] = value;
    public void SetFloat(string name, float value) => m_values[name] = value;
}
