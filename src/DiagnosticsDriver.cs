/*
 * Forwards Unity's per-frame, late-frame, GUI and quit callbacks from one component to Plugin and
 * DownedState.
 */
using UnityEngine;

namespace FateDiagnostics
{
    public sealed class DiagnosticsDriver : MonoBehaviour
    {
        private void Update() { Plugin.DriverUpdate(); }
        private void LateUpdate() { DownedState.LateTick(); }
        private void OnGUI() { Plugin.DriverGUI(); }
        private void OnApplicationQuit() { Plugin.DriverQuit(); }
    }
}
