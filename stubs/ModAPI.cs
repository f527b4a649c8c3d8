/*
 * Stand-in for the game's mod loader API (AGD.ModAPI): the loader creates the plugin, hands it a
 * context naming the mod's id and folder, and calls OnLoad and later OnUnload.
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
}
