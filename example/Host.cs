/*
 * Runs the plug-in from a script read line by line. Load starts it once per process. Run then
 * splits each line on whitespace and hands it, by its first word, to the methods that build the
 * scene, set input or report. Button state lives in the held and pressed sets: Tick pushes both
 * into Rey's input bank before every HostLoop.Step and then empties pressed, so a press lasts one
 * step and a hold lasts until release. Rey is set only by spawn, so aim, move, at, shoot and
 * attack need a spawn first. Status empties the sound and effect lists it prints, so each report
 * shows only what came after the one before.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using EntityStates;
using RoR2;
using RoR2.ContentManagement;
using RoR2.Projectile;
using RoR2.UI;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Object = UnityEngine.Object;

namespace Example
{
    /// <summary>
    /// The host's part of a run, as BepInEx and the game would do it: it loads the plug-in, lets
    /// the game load content, then carries out one command line at a time and writes what
    /// happens. The start program and the tests both drive the plug-in through this class.
    /// </summary>
    public sealed class Host
    {
        /// <summary>
        /// The index in this array is the button slot used by held, pressed, Down and Slot, and
        /// also the skill slot for Skills and for spawn arguments: primary 0 through special 3.
        /// Jump, at 4, has no skill entry.
        /// </summary>
        static readonly string[] SlotNames = { "primary", "secondary", "utility", "special", "jump" };
        /// <summary>
        /// Static, so it outlives a single Host: a second Host reuses the plug-in and content the
        /// first one loaded.
        /// </summary>
        static bool loaded;

        public readonly TextWriter Out;
        public CharacterBody Rey;
        public HUD Hud;
        public CharacterSelectController Select;
        public readonly Dictionary<string, CharacterBody> Enemies = new Dictionary<string, CharacterBody>();
        // Buttons kept down by hold, and those down for the next tick only, by press.
        readonly HashSet<int> held = new HashSet<int>(), pressed = new HashSet<int>();

        public Host(TextWriter output)
        {
            Out = output;
            Load();
            string config = Shadow.RayRisk.Plugin.instance.Config.ConfigFilePath;
            // Counts the lines that are not comments and contain " = ", which in the written .cfg
            // layout are the setting lines. This relies on the plug-in having written its config
            // file during Load; File.ReadAllLines throws if the file is absent.
            Out.WriteLine("config " + config + ": " + File.ReadAllLines(config).Count(l => !l.StartsWith("#") && l.Contains(" = ")) + " settings");
        }

        /// <summary>
        /// Once per process, as the game starts once: the plug-in wakes on its BepInEx object, its
        /// coroutines run for some frames, and then the game loads content.
        /// </summary>
        public static void Load()
        {
            if (loaded) return;
            loaded = true;
            // Creates the same folder that Paths.ConfigPath names, under the working directory,
            // before the plug-in is constructed.
            Directory.CreateDirectory(Path.Combine(Environment.CurrentDirectory, "BepInEx", "config"));
            var bepinex = new GameObject("BepInEx");
            Object.DontDestroyOnLoad(bepinex);
            // Adding the component constructs the plug-in, and with it its ConfigFile and log
            // source (see BaseUnityPlugin).
            bepinex.AddComponent<Shadow.RayRisk.Plugin>();
            // The number of steps is fixed, so startup work that needs more than ten steps is
            // still pending when content loads.
            for (int i = 0; i < 10; i++) HostLoop.Step();
            ContentManager.LoadContent();
        }

        /// <summary>Carries out one command line; false after quit.</summary>
        public bool Run(string line)
        {
            // A null separator splits on any whitespace, and RemoveEmptyEntries folds runs of it,
            // so "  tick   3" gives ["tick", "3"]. Arguments are read by position with no count
            // check, so a line with too few words throws IndexOutOfRangeException from a[1] or V.
            string[] a = line.Split((char[])null, StringSplitOptions.RemoveEmptyEntries);
            // Blank lines, and lines whose first word starts with "#", count as comments and keep
            // the run going.
            if (a.Length == 0 || a[0].StartsWith("#")) return true;
            switch (a[0])
            {
                case "survivors": Survivors(); break;
                case "select": SelectSurvivor(string.Join(" ", a.Skip(1))); break;
                case "spawn": Spawn(a); break;
                // The position takes a[2] to a[4], so the optional boss flag is the sixth word,
                // a[5]; for example "enemy X 5 0 0 boss".
                case "enemy": Enemy(a[1], V(a, 2), a.Length > 5 && a[5] == "boss"); break;
                // Takes six numbers, the centre and then the size: V(a, 1) reads a[1..3] and V(a,
                // 4) reads a[4..6].
                case "wall": Box("Wall", V(a, 1), V(a, 4)); break;
                case "shoot": Shoot(Find(a[1])); break;
                case "attack": Attack(Find(a[1]), F(a[2])); break;
                case "aim": Rey.inputBank.aimDirection = V(a, 1); break;
                case "move": Rey.inputBank.moveVector = V(a, 1); break;
                case "at": Teleport(V(a, 1)); break;
                // Marks the slot for one step and runs that step at once, so the button is down in
                // exactly one PushState and up again on the next Tick unless it is held.
                case "press": pressed.Add(Slot(a[1])); Tick(1); break;
                // Only records the button; it is pushed down on every following Tick until
                // release.
                case "hold": held.Add(Slot(a[1])); break;
                case "release": held.Remove(Slot(a[1])); break;
                // With no count this runs one step. The count is parsed with the invariant
                // culture, and a count of zero or less runs no steps.
                case "tick": Tick(a.Length > 1 ? int.Parse(a[1], CultureInfo.InvariantCulture) : 1); break;
                case "status": Status(); break;
                // The only case that returns false, which tells the caller to stop reading lines.
                case "quit": return false;
                default: Out.WriteLine("unknown command: " + a[0]); break;
            }
            return true;
        }

        /// <summary>
        /// n fixed steps; before each the player's buttons are pushed, as the game pushes them
        /// every frame.
        /// </summary>
        public void Tick(int n)
        {
            for (int i = 0; i < n; i++)
            {
                // Unity's truth test also fails for a destroyed body, so ticks before spawn, or
                // after her object is gone, step the world without input.
                InputBankTest input = Rey ? Rey.inputBank : null;
                if (input)
                {
                    // Every button is pushed on every step, down or not, so a slot missing from
                    // both sets is pushed up and any earlier press ends.
                    input.skill1.PushState(Down(0)); input.skill2.PushState(Down(1));
                    input.skill3.PushState(Down(2)); input.skill4.PushState(Down(3));
                    input.jump.PushState(Down(4));
                }
                // Cleared after pushing and before stepping, so a press reaches one step only;
                // held stays as it is.
                pressed.Clear();
                // Only the last frame's drawing stays: what is on the screen.
                GUI.Drawn.Clear();
                HostLoop.Step();
            }
        }

        /// <summary>
        /// A slot is down if it is held or pressed for this step; pressing during a hold changes
        /// nothing.
        /// </summary>
        bool Down(int slot) => held.Contains(slot) || pressed.Contains(slot);

        static int Slot(string name)
        {
            int slot = Array.IndexOf(SlotNames, name);
            // An unknown name fails with the list of valid names instead of returning an index of
            // -1.
            if (slot < 0) throw new ArgumentException("no slot " + name + "; one of " + string.Join(", ", SlotNames));
            return slot;
        }

        /// <summary>
        /// The order matches SlotNames 0 to 3. An entry can be null for a body that lacks that
        /// slot, so callers that list skills check each one.
        /// </summary>
        static GenericSkill[] Skills(SkillLocator s) => new[] { s.primary, s.secondary, s.utility, s.special };

        void Survivors()
        {
            // The leading numbers printed for variants and skins are the indices that spawn's
            // "slot n" and "skin n" arguments take.
            foreach (SurvivorDef survivor in ContentManager.survivorDefs)
            {
                Out.WriteLine(survivor.cachedName + ": " + Language.GetString(survivor.displayNameToken));
                Out.WriteLine("  body " + survivor.bodyPrefab.name + ", display " + (survivor.displayPrefab ? survivor.displayPrefab.name : "-") + ", masters "
                    + string.Join(", ", ContentManager.masterPrefabs.Where(m => m.GetComponent<CharacterMaster>().bodyPrefab == survivor.bodyPrefab).Select(m => m.name)));
                SkillLocator skills = survivor.bodyPrefab.GetComponent<SkillLocator>();
                if (skills.passiveSkill.enabled) Out.WriteLine("  passive: " + Language.GetString(skills.passiveSkill.skillNameToken));
                GenericSkill[] slots = Skills(skills);
                for (int i = 0; i < slots.Length; i++)
                    if (slots[i] && slots[i].skillFamily)
                        Out.WriteLine("  " + SlotNames[i] + ": " + string.Join(", ", slots[i].skillFamily.variants.Select((v, n) =>
                            n + " " + Language.GetString(v.skillDef.skillNameToken) + " (" + v.skillDef.skillName + ")")));
                Transform model = survivor.bodyPrefab.GetComponent<ModelLocator>().modelTransform;
                // Skins are searched for anywhere under the model, including inactive children
                // (true).
                ModelSkinController skins = model ? model.GetComponentInChildren<ModelSkinController>(true) : null;
                if (skins) Out.WriteLine("  skins: " + string.Join(", ", skins.skins.Select((s, n) => n + " " + Language.GetString(s.nameToken))));
            }
        }

        /// <summary>
        /// Matches either cachedName or the language-resolved display name, ignoring case. The
        /// first match in content order wins, and no match throws ArgumentException.
        /// </summary>
        SurvivorDef Survivor(string name) =>
            ContentManager.survivorDefs.FirstOrDefault(s => string.Equals(s.cachedName, name, StringComparison.OrdinalIgnoreCase)
                || string.Equals(Language.GetString(s.displayNameToken), name, StringComparison.OrdinalIgnoreCase))
            ?? throw new ArgumentException("no survivor " + name);

        /// <summary>The character-select screen on that survivor for a frame, then its tints.</summary>
        void SelectSurvivor(string name)
        {
            SurvivorDef survivor = Survivor(name);
            // The screen is created only when Select is null or destroyed; later selects reuse it.
            if (!Select) Select = Object.Instantiate((GameObject)GameCatalogue.Find("Prefabs/UI/CharacterSelectUI", typeof(GameObject))).GetComponent<CharacterSelectController>();
            Select.SelectSurvivor(survivor);
            // One step lets the screen react to the choice before its colours are read.
            HostLoop.Step();
            Out.WriteLine("selected " + survivor.cachedName);
            foreach (Graphic graphic in Select.GetComponentsInChildren<Graphic>(true))
                Out.WriteLine("  " + PathOf(graphic.transform, Select.transform) + " " + C(graphic.color));
        }

        /// <summary>
        /// A fresh stage, cleared of what the commands before made, and Rey on it for the local
        /// player: her master from the game's player master, her body with the chosen skin and
        /// variants before it starts, a floor under her, and the HUD watching her.
        /// </summary>
        void Spawn(string[] a)
        {
            // The enemy table and held buttons are reset together with the scene, so enemy names
            // restart at the bare kind and no button carries over to the new body.
            HostLoop.ClearScene();
            Enemies.Clear();
            held.Clear();
            SurvivorDef survivor = Survivor("RayRisk");
            // The player master prefab serves only as a master: its bodyPrefab is swapped for the
            // survivor's before any body spawns.
            var master = Object.Instantiate((GameObject)GameCatalogue.Find("Prefabs/CharacterMasters/CommandoMaster", typeof(GameObject))).GetComponent<CharacterMaster>();
            master.bodyPrefab = survivor.bodyPrefab;
            master.teamIndex = TeamIndex.Player;
            Vector3 at = new Vector3(0f, 1f, 0f);
            // The floor's top is at y 0 (centre -0.5, height 1), so Rey, spawned at y 1, starts
            // just above it.
            Box("Floor", new Vector3(0f, -0.5f, 0f), new Vector3(400f, 1f, 400f));
            Rey = master.SpawnBody(at, Quaternion.identity);
            // The remaining words come in pairs. "skin n" sets the skin index; any other name is a
            // skill slot and n is a variant index, as in "spawn skin 1 primary 0". A trailing odd
            // word is ignored because of the i + 1 < a.Length bound.
            for (int i = 1; i + 1 < a.Length; i += 2)
            {
                int n = int.Parse(a[i + 1], CultureInfo.InvariantCulture);
                if (a[i] == "skin") Rey.skinIndex = (uint)n;
                else
                {
                    GenericSkill skill = Skills(Rey.skillLocator)[Slot(a[i])];
                    // variants[n] throws for an index outside the slot's family.
                    skill.SetBaseSkill(skill.skillFamily.variants[n].skillDef);
                }
            }
            Hud = Object.Instantiate((GameObject)GameCatalogue.Find("Prefabs/HUDSimple", typeof(GameObject))).GetComponent<HUD>();
            // The HUD follows Rey through targetBodyObject; Status later reads its "Force Growth"
            // text.
            Hud.targetBodyObject = Rey.gameObject;
            Out.WriteLine("spawned " + Rey.name + " skin " + Rey.skinIndex + ": " + string.Join(", ", Skills(Rey.skillLocator).Select(s => s.skillDef.skillName)));
            ChildLocator children = Rey.modelLocator.modelTransform.GetComponent<ChildLocator>();
            // Lists every child the model's ChildLocator names, marking those whose transform is
            // unset.
            Out.WriteLine("  model children: " + string.Join(", ", children.transformPairs.Select(p => p.name + (p.transform ? "" : " (missing)"))));
        }

        /// <summary>
        /// One of the game's monsters on the monster team, named by its kind, numbered from the
        /// second on.
        /// </summary>
        void Enemy(string kind, Vector3 at, bool boss)
        {
            string name = kind;
            // The first enemy of a kind keeps the bare name and later ones are numbered: three
            // "enemy X" lines give X, X2 and X3.
            for (int n = 2; Enemies.ContainsKey(name); n++) name = kind + n;
            var master = new GameObject(name + "Master").AddComponent<CharacterMaster>();
            // Looked up by the game's path Prefabs/CharacterBodies/<kind>Body. An unknown kind
            // throws ArgumentException, and by then the master's GameObject has already been
            // created.
            master.bodyPrefab = (GameObject)GameCatalogue.Find("Prefabs/CharacterBodies/" + kind + "Body", typeof(GameObject))
                ?? throw new ArgumentException("the game has no " + kind + "Body");
            master.teamIndex = TeamIndex.Monster;
            master.isBoss = boss;
            Enemies[name] = master.SpawnBody(at, Quaternion.identity);
            Out.WriteLine("enemy " + name + (boss ? " (boss)" : ""));
        }

        /// <summary>
        /// Looks up enemies by the name Enemy printed; an unknown name throws ArgumentException.
        /// </summary>
        CharacterBody Find(string name) =>
            Enemies.TryGetValue(name, out CharacterBody body) ? body : throw new ArgumentException("no enemy " + name);

        /// <summary>A box of world geometry.</summary>
        static void Box(string name, Vector3 at, Vector3 size)
        {
            // Placed on the world layer, so queries that mask for world geometry see the box.
            var box = new GameObject(name) { layer = LayerIndex.world.intVal };
            box.transform.position = at;
            box.AddComponent<BoxCollider>().size = size;
        }

        /// <summary>The enemy fires the game's monster projectile at Rey.</summary>
        void Shoot(CharacterBody enemy)
        {
            // Uses the enemy's own damage stat and a fixed force of 100, aimed from the enemy's
            // core position to Rey's.
            var prefab = (GameObject)GameCatalogue.Find("Prefabs/Projectiles/LemurianFireball", typeof(GameObject));
            ProjectileManager.instance.FireProjectile(new FireProjectileInfo
            {
                projectilePrefab = prefab,
                position = enemy.corePosition,
                rotation = Util.QuaternionSafeLookRotation(Rey.corePosition - enemy.corePosition),
                owner = enemy.gameObject,
                damage = enemy.damage,
                force = 100f
            });
        }

        /// <summary>A melee hit on Rey from the enemy.</summary>
        void Attack(CharacterBody enemy, float damage)
        {
            // Goes straight into Rey's health component with the enemy as attacker and inflictor,
            // with no hit box involved; the amount is used as given.
            Rey.healthComponent.TakeDamage(new DamageInfo
            {
                attacker = enemy.gameObject,
                inflictor = enemy.gameObject,
                damage = damage,
                position = enemy.transform.position,
                procCoefficient = 1f,
                damageType = DamageType.Generic
            });
        }

        /// <summary>Rey moved at once, through her motor, and at rest.</summary>
        void Teleport(Vector3 at)
        {
            // Set through the character motor so the motor's own position agrees. Velocity is
            // zeroed so she arrives at rest.
            Rey.characterMotor.Motor.SetPosition(at);
            Rey.characterMotor.velocity = Vector3.zero;
        }

        void Status()
        {
            if (Rey) Body("Rey", Rey);
            foreach (var enemy in Enemies) Body(enemy.Key, enemy.Value);
            // Finds a TextMeshPro text named "Force Growth" anywhere in the HUD, inactive objects
            // included. A hidden one prints "(hidden)", and line breaks become " | ".
            TMP_Text growth = Hud ? Hud.GetComponentsInChildren<TextMeshProUGUI>(true).FirstOrDefault(t => t.name == "Force Growth") : null;
            if (growth) Out.WriteLine("hud: " + (growth.gameObject.activeInHierarchy ? growth.text.Replace("\n", " | ") : "(hidden)"));
            // Whatever else would be drawn: effects, shots, bolts, afterimages.
            Out.WriteLine("scene: " + string.Join(", ", Object.FindObjectsOfType<Renderer>()
                .Where(r => r.isVisible && !r.GetComponentInParent<CharacterBody>()).GroupBy(r => r.name).Select(g => g.Key + " x" + g.Count())));
            // Only the last step's drawing is listed, since Tick clears GUI.Drawn before each
            // step.
            foreach (string drawn in GUI.Drawn) Out.WriteLine("drawn: " + drawn);
            Out.WriteLine("sounds: " + string.Join(", ", Util.PlayedSounds));
            Out.WriteLine("effects: " + string.Join(", ", EffectManager.Spawned));
            // Cleared after printing, so the next status lists only sounds and effects that came
            // after this one.
            Util.PlayedSounds.Clear(); EffectManager.Spawned.Clear();
        }

        void Body(string name, CharacterBody body)
        {
            // A destroyed body prints as gone. Status skips a gone Rey, so only enemies reach this
            // line.
            if (!body) { Out.WriteLine(name + ": gone"); return; }
            HealthComponent health = body.healthComponent;
            CharacterMotor motor = body.characterMotor;
            // Numbers go through N, with at most two decimals: 3.14159 prints "3.14" and 2 prints
            // "2". A body without a motor prints "-" for velocity and counts as airborne.
            Out.WriteLine(name + ": at " + V(body.transform.position) + " velocity " + (motor ? V(motor.velocity) : "-")
                + (motor && motor.isGrounded ? " grounded" : " airborne") + " health " + N(health.health) + "/" + N(health.fullHealth)
                + (health.alive ? "" : " dead"));
            Out.WriteLine("  stats: level " + N(body.level) + " damage " + N(body.damage) + " armor " + N(body.armor) + " regen " + N(body.regen)
                + " move " + N(body.moveSpeed) + " jumps " + (motor ? motor.jumpCount : 0) + "/" + body.maxJumpCount);
            // Every buff in content is checked, and only those with a count above zero are listed,
            // for example "X x3".
            Out.WriteLine("  buffs: " + string.Join(", ", ContentManager.buffDefs.Where(b => body.GetBuffCount(b) > 0).Select(b => b.name + " x" + body.GetBuffCount(b))));
            // Each state machine prints as its custom name and the class name of its current
            // state, or "-" when it has none.
            Out.WriteLine("  states: " + string.Join(", ", body.GetComponents<EntityStateMachine>().Select(m => m.customName + " " + (m.state == null ? "-" : m.state.GetType().Name))));
            if (body.skillLocator)
                Out.WriteLine("  skills: " + string.Join(", ", Skills(body.skillLocator).Where(s => s && s.skillDef).Select(s =>
                    s.skillDef.skillName + " " + s.stock + "/" + s.maxStock + (s.cooldownRemaining > 0f ? " cd " + N(s.cooldownRemaining) : ""))));
            Transform model = body.modelLocator ? body.modelLocator.modelTransform : null;
            // Model renderers and lights are reported for Rey only.
            if (body == Rey && model)
            {
                // What would be drawn: renderers that are on, active and not shrunk to nothing.
                Out.WriteLine("  model: " + string.Join(", ", model.GetComponentsInChildren<Renderer>(true)
                    .Where(r => r.isVisible && r.transform.lossyScale.sqrMagnitude > 0f)
                    .Select(r => r.name + (r.sharedMaterial ? " " + C(r.sharedMaterial.color) : ""))));
                Out.WriteLine("  lights: " + string.Join(", ", model.GetComponentsInChildren<Light>(true)
                    .Where(l => l.enabled && l.gameObject.activeInHierarchy).Select(l => l.name + " " + C(l.color))));
            }
        }

        /// <summary>
        /// Climbs parents up to root, or to the top of the scene. With root R, child A and
        /// grandchild B, PathOf(B, R) gives "R/A/B", so the root's own name is the first segment.
        /// </summary>
        static string PathOf(Transform t, Transform root) => t == root || !t.parent ? t.name : PathOf(t.parent, root) + "/" + t.name;

        /// <summary>
        /// Every numeric argument is parsed with the invariant culture, so "1.5" works whatever the
        /// system locale.
        /// </summary>
        static float F(string s) => float.Parse(s, CultureInfo.InvariantCulture);
        static Vector3 V(string[] a, int i) => new Vector3(F(a[i]), F(a[i + 1]), F(a[i + 2]));
        static string N(float f) => f.ToString("0.##", CultureInfo.InvariantCulture);
        static string V(Vector3 v) => "(" + N(v.x) + ", " + N(v.y) + ", " + N(v.z) + ")";
        /// <summary>
        /// Each channel is clamped to 0..1, scaled by 255 and rounded to two hex digits. Math.Round
        /// rounds halves to even, so (1, 0.5, 0, 1) gives 127.5 to 128 and prints #FF8000FF.
        /// </summary>
        static string C(Color c) => "#" + string.Concat(new[] { c.r, c.g, c.b, c.a }.Select(x => ((int)Math.Round(Mathf.Clamp01(x) * 255f)).ToString("X2")));
    }
}
