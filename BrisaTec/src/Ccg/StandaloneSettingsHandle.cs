/*
 * Singleton handle that creates a StandaloneServerSettings once at construction and exposes it as
 * read-only ServerSettings; Init just returns the instance.
 */
using BrisaTec.Util;

namespace BrisaTec.Ccg
{
    public class StandaloneSettingsHandle : MTSingleton<StandaloneSettingsHandle>, IServerSettingsHandle, ISingleton
    {
        public StandaloneSettingsHandle()
        {
            ServerSettings = new StandaloneServerSettings();
        }

        public IServerSettings ServerSettings { get; private set; }

        public ISingleton Init()
        {
            return this;
        }
    }
}
