/*
 * Routes MelonLoader lifecycle events to Runtime, suspending it whenever the Gym scene is
 * unloaded.
 */
using MelonLoader;

namespace GymMaps;

public sealed class Mod : MelonMod
{
    public override void OnInitializeMelon() => Runtime.Boot(this);
    public override void OnDeinitializeMelon() => Runtime.Shutdown();

    public override void OnSceneWasUnloaded(int buildIndex, string sceneName)
    {
        if (sceneName == "Gym")
            Runtime.SuspendForScene();
    }
}
