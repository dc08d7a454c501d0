using UnityEngine;

namespace HandsOverSkins.Core;

/// <summary>
/// Component placed on a follow rig's root object; FollowRigs keys the rig's state by
/// this component's pointer.
/// </summary>
public partial class FollowRigDriver : MonoBehaviour
{
    /// <summary>
    /// Il2CppInterop creates the managed wrapper for an injected type through this pointer
    /// constructor.
    /// </summary>
    public FollowRigDriver(System.IntPtr h) : base(h)
    {
    }
}
