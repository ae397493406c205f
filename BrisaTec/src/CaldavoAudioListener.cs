using UnityEngine;

public class CaldavoAudioListener : MonoBehaviour
{
    public void Awake()
    {
        UpdateMoonListener();
    }

    public void UpdateMoonListener()
    {
        if(Caldavo.MManager.Listener != null)
        {
            // Both attenuation and listener position follow this object's transform; nothing
            // happens if Caldavo has no listener yet.
            Caldavo.MManager.Listener.SetAttenuation(transform);
            Caldavo.MManager.Listener.SetListener(transform);
        }
    }
}
