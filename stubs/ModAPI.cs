/*
 * Stand-in for the game's mod loader API (AGD.ModAPI): the loader creates the plugin, hands it a
 * context naming the mod's id and folder (ModContext), and calls OnLoad and later OnUnload.
 */
namespace AGD.ModAPI
{
    public interface IModContext
    {
        string ModId { get; }
        string ModFolder { get; }
    }

    public interface IModPlugin
    {
        void OnLoad(IModContext context);
        void OnUnload();
    }

    // The context the loader hands a plugin.
    public class ModContext : IModContext
    {
        public string ModId { get; }
        public string ModFolder { get; }
        public ModContext(string modId, string modFolder) { ModId = modId; ModFolder = modFolder; }
    }
}
