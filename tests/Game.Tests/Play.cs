/*
 * Runs the example's scenes inside the test process and gives tests short helpers. Fresh and
 * Reload reset static state, Start loads a scene and runs one frame, and Do hands each command to
 * Host.Run in turn. The finders and reflection helpers reach objects and private members. The
 * Options instance, random seed, quit flag and console are static and shared, and parallel test
 * runs are turned off for the whole assembly.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using BombermanRift;
using BombermanRift.Player;
using BombermanRift.Util;
using Example;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Game.Tests
{
    /// <summary>Runs the example's scenes in this process, with a fresh home folder and Options.</summary>
    public static class Play
    {
        public static StringWriter Output;

        static Play() => Scenes.Register();

        public static void Fresh(int seed = 1)
        {
            // Each call makes a new temporary HOME. PlayerPrefs compares the home path at every
            // access and reads the new folder's file, so earlier saves are left behind.
            Environment.SetEnvironmentVariable("HOME", Directory.CreateTempSubdirectory("game-test").FullName);
            Reload(seed);
        }

        /// <summary>Options read again from the saved preferences, as at a new start of the program.</summary>
        public static void Reload(int seed = 1)
        {
            typeof(Options).GetField("instance", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, null);
            UnityEngine.Random.seed = seed;
            Engine.QuitRequested = false;
            Output = new StringWriter();
            // Debug.Log writes to the console, so everything logged after this call lands in
            // Output.
            Console.SetOut(Output);
        }

        public static void Start(string scene)
        {
            Engine.LoadLevel(scene);
            Host.Frame();
        }

        /// <summary>A single-player match past its countdown, with the given number of players.</summary>
        public static PlayerController Match(int players, int lives = 3, int seed = 1)
        {
            Fresh(seed);
            Options.Match.PlayerSlots = players;
            Options.Match.Lives = lives;
            Start("game");
            // The 3.2 s wait passes the countdown. Human then throws unless exactly one
            // PlayerController is active.
            Do("wait 3.2");
            return Human;
        }

        public static void Do(params string[] commands)
        {
            foreach (var command in commands)
                Host.Run(command);
        }

        public static T[] All<T>() where T : class =>
            Engine.Objects.Where(o => o.activeInHierarchy).SelectMany(o => o.GetComponents<T>()).ToArray();

        public static GameObject Named(string name) => GameObject.Find(name);

        /// <summary>
        /// Searches every object by name, active or not, and throws InvalidOperationException when
        /// none matches.
        /// </summary>
        public static GameObject Inactive(string name) => Engine.Objects.First(o => o.name == name);

        public static GameSetup Setup => Named("GameMaster").GetComponent<GameSetup>();

        public static PlayerController Human => All<PlayerController>().Single();

        /// <summary>Takes the crates and the walls inside the border away.</summary>
        public static void ClearField()
        {
            foreach (var o in Engine.Objects.Where(o => o.tag == "Crate" || o.name == "Wall(Clone)").ToList())
                UnityEngine.Object.Destroy(o);
            Do("wait 0.02");
        }

        public static GameObject Put(GameObject prefab, float x, float y, float z) =>
            (GameObject)UnityEngine.Object.Instantiate(prefab, new Vector3(x, y, z), Quaternion.identity);

        /// <summary>
        /// A missing field gives null. That null is returned as is for reference types but throws
        /// when unboxed to a value type such as int.
        /// </summary>
        public static T Private<T>(object o, string field) => (T)Member(o, field, (t, n) => t.GetField(n, Flags))?.GetValue(o);

        public static object Call(object o, string method, params object[] args) => Member(o, method, (t, n) => t.GetMethod(n, Flags)).Invoke(o, args);

        const BindingFlags Flags = BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.DeclaredOnly;

        /// <summary>
        /// Walks from the object's runtime type through its base types, because Flags includes
        /// DeclaredOnly and each lookup sees only members declared on that one type. Gives null
        /// when no type has the name.
        /// </summary>
        static M Member<M>(object o, string name, Func<Type, string, M> find) where M : MemberInfo
        {
            for (var t = o.GetType(); t != null; t = t.BaseType)
                if (find(t, name) is M m)
                    return m;
            return null;
        }
    }
}
