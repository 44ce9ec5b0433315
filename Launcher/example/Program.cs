// The launcher's start: does the engine's part and no more. It registers the ErrorTextDataHolder asset,
// builds GameManager and MainScene as the scene would, and runs the player.
using System.IO;
using Bellaro.Launcher;
using UnityEngine;

namespace Bellaro.Example
{
    public static class LauncherExample
    {
        public static ErrorTextDataHolder LoadErrorTextDataHolder()
        {
            var errorTextDataHolder = ScriptableObject.CreateInstance<ErrorTextDataHolder>();
            JsonUtility.FromJsonOverwrite(
                File.ReadAllText(Path.Combine(Path.GetDirectoryName(typeof(LauncherExample).Assembly.Location), "ErrorTextDataHolder.json")),
                errorTextDataHolder);
            return errorTextDataHolder;
        }

        public static Player BuildScene()
        {
            var player = new Player();
            player.RegisterAsset(LoadErrorTextDataHolder());
            player.Build<GameManager>();
            player.Build<MainScene>();
            return player;
        }

        public static void Main()
        {
            BuildScene().Run();
        }
    }
}
