/*
 * Extension that stops a handle only when both it and MManager.Instance are non-null.
 */
using Caldavo;
using UnityEngine;

public static class UtilCaldavo 
{
    public static void SafeStop(this MHandle handle, float fadeTime = -1f )
    {
        if (MManager.Instance != null && handle != null)
            handle.Stop(fadeTime);
    }
}
