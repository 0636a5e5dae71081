using MelonLoader;
using BiggerLobbies.Integrations;

// The game's developer and name are left out of MelonGame here.
[assembly: MelonInfo(typeof(BiggerLobbies.BiggerLobbiesMod), "BiggerLobbies", "2.0.0", "BiggerLobbies")]
[assembly: MelonGame]

namespace BiggerLobbies
{
    /// <summary>The mod's entry point. MelonLoader applies the Harmony patches itself; this starts the
    /// modules and hands them scene loads and frames.</summary>
    public class BiggerLobbiesMod : MelonMod
    {
        /// <summary>AutoSave.Init creates the settings category and runs every module's Init.</summary>
        public override void OnInitializeMelon() => AutoSave.Init();

        public override void OnSceneWasLoaded(int buildIndex, string sceneName)
        {
            DebugDummies.OnSceneLoaded(sceneName);
            HostSettingsMenu.OnSceneLoaded(sceneName);
        }

        public override void OnUpdate()
        {
            AutoSave.Update();
            DebugDummies.Update();
            DepartedPlayers.Update();
            HostSettingsMenu.Update();
            DiscordPresence.Update();
        }

        public override void OnApplicationQuit() => DiscordPresence.Shutdown();
    }
}
