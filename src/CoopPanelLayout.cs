/*
 * Two plain holders feed a co-op menu: CoopMenuState carries the values it shows and
 * CoopMenuActions the callbacks it invokes for each control.
 */
using System;
using UnityEngine;

namespace FateDiagnostics;

sealed class CoopMenuState
{
    internal string status, code, note, error, footer;
    internal string[] names, roles, locations; internal int[] classes;
    internal int selectedClass, addressCount, addressIndex;
    internal bool busy, canConnect, canJoin, hosting, steam, inVillage, multiplayer;
}

sealed class CoopMenuActions
{
    internal Action close, host, join, paste, copy, toggleTransport, nextAddress;
    internal Action<string> codeChanged; internal Action<int> classChanged;
}
