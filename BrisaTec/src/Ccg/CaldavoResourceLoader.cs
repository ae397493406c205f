/*
 * Static helpers that load a Caldavo MObject by name through the global AssetBundleLoader and can
 * play it, either in 2D or attached to a parent transform. A failed load logs a warning and yields
 * null, which the play helpers return without playing anything.
 */
using Caldavo;
using UnityEngine;
using BrisaTec.Util;

namespace BrisaTec.Ccg
{
    public class CaldavoResourceLoader
    {
        public static MObject LoadFromResource(string name)
        {
            string path =  name;
            MObject mo = BrisaTec.Util.GlobalSingleton<AssetBundleLoader>.Instance.Load<MObject>(path);
            if(mo == null)
            {
                XDebug.LogWarning("Could not load caldavo resource {0}", path);
                return null;
            }

            return mo;
        }

        public static MObject PlayFromResource(string name)
        {
            var mo = LoadFromResource(name);
            if (mo != null)
            {
                mo?.Play2D();
            }

            return mo;
        }

        public static MObject PlayFromResource(string name, Transform parent)
        {
            var mo = LoadFromResource(name);
            mo?.Play(parent);
            return mo;
        }
    }
}
