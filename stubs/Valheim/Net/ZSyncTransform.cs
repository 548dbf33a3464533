// Stand-in for the game itself: ZSyncTransform, which keeps a moving object's ZDO at the object's position and
// rotation while this machine owns it (ZNetScene does the writing for every owned object here).
using UnityEngine;

public class ZSyncTransform : MonoBehaviour
{
}
