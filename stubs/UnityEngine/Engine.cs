// Stand-in for the Unity engine's Debug, Application, Time, SystemInfo and JsonUtility:
// only the members that the launcher's scripts and its start call.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;

namespace UnityEngine
{
    public class Logger
    {
        public bool logEnabled { get; set; } = true;
    }

    public static class Debug
    {
        public static Logger unityLogger { get; } = new Logger();

        public static void Log(object message) => Write("Log", message);

        public static void LogWarning(object message) => Write("Warning", message);

        public static void LogError(object message) => Write("Error", message);

        private static void Write(string level, object message)
        {
            if (unityLogger.logEnabled)
            {
                // Writes to standard error with a level prefix, where Unity sends these to its
                // console and player log.
                Console.Error.WriteLine($"[{level}] {message}");
            }
        }
    }

    public static class Application
    {
        internal static bool quitRequested;

        /// The player's folder for this user's data, made when missing.
        public static string persistentDataPath
        {
            get
            {
                // Unity uses LocalLow with the company and product names; this stub uses a fixed
                // folder under local application data.
                var path = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "unity3d", "player");
                Directory.CreateDirectory(path);
                return path;
            }
        }

        /// The shell's part: says what it was asked to open.
        public static void OpenURL(string url)
        {
            // Only prints the URL; Unity opens it with the system's handler.
            Console.WriteLine("OpenURL: " + url);
        }

        public static void Quit()
        {
            // Only sets a flag; Unity closes the player.
            quitRequested = true;
        }
    }

    public static class Time
    {
        private static readonly Stopwatch Clock = Stopwatch.StartNew();

        /// <summary>
        /// Counts from the first use of Time, not from the player's start as Unity does.
        /// </summary>
        public static float realtimeSinceStartup => (float)Clock.Elapsed.TotalSeconds;
    }

    public static class SystemInfo
    {
        public static int processorCount => Environment.ProcessorCount;
    }

    public static class JsonUtility
    {
        /// Fills the object's serialized fields (public, or marked [SerializeField]) from JSON, as Unity does.
        public static void FromJsonOverwrite(string json, object objectToOverwrite)
        {
            JsonConvert.PopulateObject(json, objectToOverwrite,
                new JsonSerializerSettings { ContractResolver = new SerializedFieldResolver() });
        }

        private class SerializedFieldResolver : DefaultContractResolver
        {
            protected override List<MemberInfo> GetSerializableMembers(Type objectType)
            {
                return objectType.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)
                    .Where(field => field.IsPublic || field.IsDefined(typeof(SerializeField), false))
                    .Cast<MemberInfo>().ToList();
            }

            protected override JsonProperty CreateProperty(MemberInfo member, MemberSerialization memberSerialization)
            {
                var property = base.CreateProperty(member, memberSerialization);
                property.Writable = true;
                return property;
            }
        }
    }
}
