/*
 * Mod entry point: sets up the kit, installs the draft under Kit.Try, and on unload removes the
 * draft before shutting the kit down.
 */
using AGD.ModAPI;
using AGDKit;

namespace GentlemensDraft
{
    public class Plugin : IModPlugin
    {
        public void OnLoad(IModContext context)
        {
            Kit.Init(context);
            Kit.Try("flow", DraftFlow.Install);
            Kit.Log("loaded");
        }

        public void OnUnload()
        {
            DraftFlow.Uninstall();
            Kit.Shutdown();
        }
    }
}
