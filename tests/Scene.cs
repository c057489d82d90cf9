using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx.Configuration;
using Example;
using RoR2;
using RoR2.ContentManagement;
using Shadow.RayRisk;
using UnityEngine;
using Xunit;

// The plug-in and the game stand-in are one per process, so the tests take turns.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace RayRisk.Tests
{
    /// <summary>
    /// Each test starts from an empty scene with the example's host (which loads the plug-in once
    /// per process), drives it with the example's commands and reads what a player would see.
    /// Config values a test changes are put back when it ends.
    /// </summary>
    public abstract class Scene : IDisposable
    {
        protected readonly StringWriter Out = new StringWriter();
        protected readonly Host Host;
        readonly List<Action> undo = new List<Action>();
        // The damage numbers the player sees, and how many, by the body that took them.
        readonly Dictionary<CharacterBody, (float damage, int hits)> dealt = new Dictionary<CharacterBody, (float, int)>();

        protected Scene()
        {
            HostLoop.ClearScene();
            GUI.Drawn.Clear(); Util.PlayedSounds.Clear(); EffectManager.Spawned.Clear();
            Host = new Host(Out);
            GlobalEventManager.onServerDamageDealt += Count;
        }

        public virtual void Dispose()
        {
            GlobalEventManager.onServerDamageDealt -= Count;
            for (int i = undo.Count - 1; i >= 0; i--) undo[i]();
            HostLoop.ClearScene();
        }

        void Count(DamageReport report)
        {
            dealt.TryGetValue(report.victimBody, out var sum);
            dealt[report.victimBody] = (sum.damage + report.damageDealt, sum.hits + 1);
        }

        protected float Dealt(CharacterBody body) => dealt.TryGetValue(body, out var sum) ? sum.damage : 0f;
        protected int Hits(CharacterBody body) => dealt.TryGetValue(body, out var sum) ? sum.hits : 0;

        protected CharacterBody Rey => Host.Rey;
        protected CharacterBody Enemy(string name = "Lemurian") => Host.Enemies[name];

        /// <summary>The example's commands, one per line.</summary>
        protected void Run(params string[] lines)
        {
            foreach (string line in lines) Host.Run(line);
        }

        /// <summary>What the host's status command prints on the line that starts with prefix.</summary>
        protected string Status(string prefix)
        {
            Out.GetStringBuilder().Clear();
            Host.Run("status");
            return Out.ToString().Split('\n').Select(l => l.Trim()).FirstOrDefault(l => l.StartsWith(prefix)) ?? "";
        }

        protected static string State(CharacterBody body, string machine) =>
            EntityStateMachine.FindByCustomName(body.gameObject, machine).state?.GetType().Name;

        protected static int Buff(CharacterBody body, string name) =>
            body.GetBuffCount(ContentManager.buffDefs.First(b => b.name == name));

        /// <summary>n Force hits of damage each: every hit after the first lands on the stun mark.</summary>
        protected static float Marked(int n, float damage) => damage + (n - 1) * damage * (1f + Plugin.StunnedDamageBonus.Value);

        protected static float Health(CharacterBody body) => body.healthComponent.health;

        protected void Set<T>(ConfigEntry<T> entry, T value)
        {
            T old = entry.Value;
            undo.Add(() => entry.Value = old);
            entry.Value = value;
        }

        /// <summary>
        /// Writes a clip file into local/ beside the plug-in, where ReyClips reads it, and makes
        /// ReyClips read its files again; when the test ends the file is put back as it was (the
        /// example ships some clips there too).
        /// </summary>
        protected void ClipFile(string file, params string[] clips)
        {
            string folder = Path.Combine(Path.GetDirectoryName(typeof(Plugin).Assembly.Location), "local");
            string path = Path.Combine(folder, file);
            string old = File.Exists(path) ? File.ReadAllText(path) : null;
            Directory.CreateDirectory(folder);
            File.WriteAllText(path, "# written by the tests\n" + string.Join("\n", clips));
            ForgetClips();
            undo.Add(() =>
            {
                if (old == null) File.Delete(path);
                else File.WriteAllText(path, old);
                ForgetClips();
            });
        }

        /// <summary>
        /// One clip at 10 fps: frames rows of twelve upward segments; the first rooted rows carry a
        /// root that moves by step each frame. extra is added as one more line.
        /// </summary>
        protected static string Clip(string name, int frames, int rooted = 0, Vector3 step = default, string extra = null)
        {
            string row = string.Join(" ", Enumerable.Repeat("0 1 0", 12));
            var lines = new List<string> { $"clip {name} {frames} 10 0 0" };
            for (int i = 0; i < frames; i++)
                lines.Add(i < rooted ? row + FormattableString.Invariant($" {step.x * i} {step.y * i} {step.z * i}") : row);
            if (extra != null) lines.Add(extra);
            return string.Join("\n", lines);
        }

        // ReyClips reads each file once per run; clearing its flags and sets makes it read again.
        static void ForgetClips()
        {
            foreach (FieldInfo field in typeof(ReyClips).GetFields(BindingFlags.NonPublic | BindingFlags.Static))
                if (!field.IsLiteral && !field.IsInitOnly) field.SetValue(null, field.FieldType == typeof(bool) ? (object)false : null);
        }
    }
}
