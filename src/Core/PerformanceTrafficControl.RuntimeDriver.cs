/*
 * Unity component that forwards its per-frame Update and its own destruction to the static Plugin,
 * and does nothing while Plugin is unset.
 */
using UnityEngine;

namespace PerformanceTrafficControl.Core;

public sealed class TrafficControlRuntimeDriver : MonoBehaviour
{
    /// <summary>
    /// Il2CppInterop needs this pointer constructor to wrap the native object behind an injected
    /// type.
    /// </summary>
    public TrafficControlRuntimeDriver(System.IntPtr pointer) : base(pointer) { }

    internal static PerformanceTrafficControlPlugin Plugin { get; set; }

    public void Update()
    {
        Plugin?.OnRuntimeUpdate();
    }

    public void OnDestroy()
    {
        Plugin?.OnRuntimeDriverDestroyed(this);
    }
}
