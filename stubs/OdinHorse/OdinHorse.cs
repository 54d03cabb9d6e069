// Stand-in for the OdinHorse mod, written from what the compatibility plugin calls: its plugin entry and the
// cache of open saddlebag containers by the horse's ZDOID.
using System.Collections.Generic;
using BepInEx;

namespace OdinHorse
{
    [BepInPlugin("Raelaziel.OdinHorse", "OdinHorse", "1.0.0")]
    public sealed class OdinHorsePlugin : BaseUnityPlugin { }

    public static class HorseSaddlebags
    {
        public static readonly Dictionary<ZDOID, Container> s_containerCache = new Dictionary<ZDOID, Container>();
    }
}
