/*
 * Registers four effect prefabs by name from the rd_producers asset bundle, so pieces can find
 * their placement, build, sawdust and destruction effects; ProducersPlugin.Awake calls it once.
 */
using ItemManager;

namespace Producers
{
    public static class Effect_Registry
    {
        public static void RegisterEffects()
        {
            PrefabManager.RegisterPrefab("rd_producers", "vfx_Place_beehive_rd_producers", "assets");
            PrefabManager.RegisterPrefab("rd_producers", "sfx_build_hammer_wood_rd_producers", "assets");
            PrefabManager.RegisterPrefab("rd_producers", "vfx_SawDust_rd_producers", "assets");
            PrefabManager.RegisterPrefab("rd_producers", "sfx_wood_destroyed_rd_producers", "assets");
          
        }
    }
}
