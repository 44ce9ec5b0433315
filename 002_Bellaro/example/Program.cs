// The launcher's start: does the engine's part and no more. It registers the ErrorTextDataHolder asset,
// builds GameManager and MainScene as the scene would, and runs the player.
using System;
using System.IO;
using Bellaro.Launcher;
using UnityEngine;

namespace Bellaro.Example
{
    public static class Program
    {
        public static Player BuildScene()
        {
            var errorTextDataHolder = ScriptableObject.CreateInstance<ErrorTextDataHolder>();
            JsonUtility.FromJsonOverwrite(
                File.ReadAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "ErrorTextDataHolder.json")),
                errorTextDataHolder);

            var player = new Player();
            player.RegisterAsset(errorTextDataHolder);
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
