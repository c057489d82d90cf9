using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Reflection;
using Shadow.RayRisk.Template;
using UnityEngine;

namespace Shadow.RayRisk {
	/// <summary>
	/// Each set is read from disk at most once per run. Its flag is set before the read, so a
	/// missing or broken file is not read again and its null result stands.
	/// </summary>
	internal static class ReyClips {
		/* Saber Combo's swings, in the clip instead. With no clip, or fewer than three swings in it, Saber Combo keeps
		   Henry's swings. */
		internal const string FileName = "kal_saber_combo.clip";

		private static bool loaded;
		private static bool evadeLoaded;
		private static ReyClip[] combo;
		private static ReyClip[] evades;

		internal static ReyClip[] Combo {
			get {
				if (!loaded) {
					loaded = true;
					combo = Load(FileName, "Saber Combo uses Henry's swings");
					// With fewer than three swings the whole set is dropped rather than kept in
					// part. A file with no clip lines gives zero clips and is dropped here too.
					if (combo != null && combo.Length < 3) {
						Log.Warning("The saber combo clip has " + combo.Length + " swings, not 3; Saber Combo uses Henry's swings.");
						combo = null;
					}
				}
				return combo;
			}
		}

		/* Evade's dashes: kal_evade.clip. When there is no clip, Evade uses a plain dash. */
		internal const string EvadeFileName = "kal_evade.clip";

		internal static ReyClip[] Evades {
			get {
				if (!evadeLoaded) {
					evadeLoaded = true;
					ReyClip[] clips = Load(EvadeFileName, "Evade uses a plain dash");
					if (clips != null) {
						/* A dash that does not travel cannot be an evade with distance, so the clips whose root
						   stayed level are left out. A roll with sideways travel also brings its mirror, so it
						   can be played in the other direction too. */
						List<ReyClip> kept = new();
						foreach (ReyClip clip in clips) {
							// Clips with no root track are skipped, and so are clips whose net
							// move is under 0.1 (0.01 squared).
							if (clip.root == null || clip.NetMove.sqrMagnitude < 0.01f) {
								continue;
							}
							kept.Add(clip);
							// Only rolls whose sideways travel passes 0.1 get a mirrored copy.
							// Other dashes are kept once.
							if (IsRoll(clip) && Mathf.Abs(clip.NetMove.x) > 0.1f) {
								kept.Add(clip.Mirrored());
							}
						}
						// If every clip is filtered out, the result is null rather than an empty
						// array, so callers only need to test for null.
						evades = kept.Count > 0 ? kept.ToArray() : null;
					}
				}
				return evades;
			}
		}

		/* Block: kal_block.clip is the guard's poses under the names below. Without the clip, or without its hold
		   pose, Block uses no pose. */
		internal const string BlockFileName = "kal_block.clip";
		private static bool blockLoaded;
		private static Dictionary<string, ReyClip> block;

		internal const string BlockEnter = "hero_DEF_Block_Enter";
		internal const string BlockHold = "hero_CombatBlock_Idle";
		internal const string BlockExit = "hero_DEF_Block_Exit";
		internal const string BlockWalkEnter = "hero_DEF_Block_Enter_NAV";
		internal const string BlockWalkHold = "hero_DEF_Block_Loop_NAV";
		internal const string BlockWalkExit = "hero_DEF_Block_Exit_NAV";
		internal const string BlockAirEnter = "hero_DEF_Block_Enter_Air";
		internal const string BlockAirExit = "hero_DEF_Block_Exit_Air";

		internal static Dictionary<string, ReyClip> Block {
			get {
				if (!blockLoaded) {
					blockLoaded = true;
					ReyClip[] clips = Load(BlockFileName, "Block uses no pose");
					if (clips != null) {
						block = new Dictionary<string, ReyClip>();
						foreach (ReyClip clip in clips) {
							// Clip names are the keys, so a later clip with the same name replaces
							// an earlier one.
							block[clip.name] = clip;
						}
						// Without the hold pose the whole set is dropped, and every block name
						// then gives null even if the file has it.
						if (!block.ContainsKey(BlockHold)) {
							Log.Warning("The block clip has no " + BlockHold + "; Block uses no pose.");
							block = null;
						}
					}
				}
				return block;
			}
		}

		internal static ReyClip BlockClip(string name) {
			Dictionary<string, ReyClip> all = Block;
			return all == null || !all.TryGetValue(name, out ReyClip clip) ? null : clip;
		}

		/* Air attacks: kal_air.clip holds the two air swings and the slam under the names below. With no clip, air
		   attacks use the ground swings and the slam has no pose. */
		internal const string AirFileName = "kal_air.clip";
		internal const string AirSwing1 = "hero_ATT_Air_Saber_01";
		internal const string AirSwing2 = "hero_ATT_Air_Saber_02";
		internal const string SlamEnter = "hero_ATT_Saber_Focus_Air_Enter";
		internal const string SlamLoop = "hero_ATT_Saber_Focus_Air_Loop";
		internal const string SlamLand = "hero_ATT_Saber_Focus_Air_Land";
		private static bool airLoaded;
		private static Dictionary<string, ReyClip> air;

		/// <summary>
		/// Unlike Block, any subset of names is accepted here. A name the file lacks gives null for
		/// that pose alone.
		/// </summary>
		internal static ReyClip AirClip(string name) {
			if (!airLoaded) {
				airLoaded = true;
				ReyClip[] clips = Load(AirFileName, "air attacks use the ground swings and the slam has no pose");
				if (clips != null) {
					air = new Dictionary<string, ReyClip>();
					foreach (ReyClip clip in clips) {
						air[clip.name] = clip;
					}
				}
			}
			return air == null || !air.TryGetValue(name, out ReyClip found) ? null : found;
		}

		/* Dash Strike: kal_dash_attack.clip holds the ground, air and air-to-ground lunges under the names below.
		   Without the clip, Dash Strike lunges with no pose. */
		internal const string DashAttackFileName = "kal_dash_attack.clip";
		internal const string DashAttackGround = "Hero_ATT_DashAttack_Saber_U";
		internal const string DashAttackAir = "Hero_ATT_DashAttack_Saber_Air2Air";
		internal const string DashAttackAirDown = "Hero_ATT_DashAttack_Saber_Air2Gnd";
		private static bool dashAttackLoaded;
		private static Dictionary<string, ReyClip> dashAttack;

		internal static ReyClip DashAttackClip(string name) {
			if (!dashAttackLoaded) {
				dashAttackLoaded = true;
				ReyClip[] clips = Load(DashAttackFileName, "Dash Strike lunges with no pose");
				if (clips != null) {
					dashAttack = new Dictionary<string, ReyClip>();
					foreach (ReyClip clip in clips) {
						dashAttack[clip.name] = clip;
					}
				}
			}
			return dashAttack == null || !dashAttack.TryGetValue(name, out ReyClip found) ? null : found;
		}

		/* Flip (the double jump): Kal's force flips, each under the name of the direction it leans. Without the
		   clip, the double jump has no flip. */
		internal const string FlipFileName = "kal_flip.clip";
		private static bool flipLoaded;
		private static Dictionary<string, ReyClip> flips;

		internal static ReyClip FlipClip(string name) {
			if (!flipLoaded) {
				flipLoaded = true;
				ReyClip[] clips = Load(FlipFileName, "the double jump has no flip");
				if (clips != null) {
					flips = new Dictionary<string, ReyClip>();
					foreach (ReyClip clip in clips) {
						flips[clip.name] = clip;
					}
				}
			}
			return flips == null || !flips.TryGetValue(name, out ReyClip found) ? null : found;
		}

		/* Wall running: kal_wallrun.clip is Kal's two wall-run loops, with the entries and jump-offs under the names
		   below. No clip: wall running uses Rey's normal pose. */
		internal const string WallRunFileName = "kal_wallrun.clip";
		internal const string WallRunLeft = "hero_NAV_Wallrun_L";
		internal const string WallRunRight = "hero_NAV_Wallrun_R";
		private static bool wallRunLoaded;
		private static Dictionary<string, ReyClip> wallRun;
		internal const string WallEnterLeft = "hero_WallRun_Enter_L";
		internal const string WallEnterRight = "hero_WallRun_Enter_R";

		internal const string WallJumpOffLeft = "hero_Wall_JumpOFF_L";
		internal const string WallJumpOffRight = "hero_Wall_JumpOFF_R";

		internal const float WallRunNativeSpeed = 9.3f;

		internal static ReyClip WallRunClip(string name) {
			if (!wallRunLoaded) {
				wallRunLoaded = true;
				ReyClip[] clips = Load(WallRunFileName, "wall running uses Rey's normal pose");
				if (clips != null) {
					wallRun = new Dictionary<string, ReyClip>();
					foreach (ReyClip clip in clips) {
						wallRun[clip.name] = clip;
					}
				}
			}
			return wallRun == null || !wallRun.TryGetValue(name, out ReyClip found) ? null : found;
		}

		/* Parry: with no clip, the parries use the block reactions. */
		internal const string ParryFileName = "kal_parry.clip";

		internal const string PhaseDashFileName = "kal_phasedash.clip";
		private static bool parryLoaded;
		private static bool phaseDashLoaded;
		private static Dictionary<string, ReyClip> parry;
		private static Dictionary<string, ReyClip> phaseDash;

		internal static ReyClip ParryClip(string name) {
			return Named(ref parryLoaded, ref parry, ParryFileName, "parries use the block reactions", name);
		}

		internal static ReyClip PhaseDashClip(string name) {
			return Named(ref phaseDashLoaded, ref phaseDash, PhaseDashFileName, "Force Dash uses Rey's dash pose", name);
		}

		/* Force Push and Pull, on the ground and in the air, under the names below. Without the clip, Force Push
		   and Pull use Rey's own poses. */
		internal const string ForceFileName = "kal_force.clip";

		internal const string PushGround = "hero_ForcePush_01_Trigger_Static_F";
		internal const string PushAir = "hero_ForcePush_01_Trigger_Air_F";
		internal const string PullGround = "hero_ForcePull_Yank";
		internal const string PullAir = "hero_ForcePull_Air_Yank";
		private static bool forceLoaded;
		private static Dictionary<string, ReyClip> force;

		internal static ReyClip ForceClip(string name) {
			if (!forceLoaded) {
				forceLoaded = true;
				ReyClip[] clips = Load(ForceFileName, "Force Push and Pull use Rey's own poses");
				if (clips != null) {
					force = new Dictionary<string, ReyClip>();
					foreach (ReyClip clip in clips) {
						force[clip.name] = clip;
					}
				}
			}
			return force == null || !force.TryGetValue(name, out ReyClip found) ? null : found;
		}

		/* Whether a clip is one of Kal's rolls, by its name. */
		internal static bool IsRoll(ReyClip clip) {
			// Any name containing "roll", in any letter case, counts.
			return clip.name.IndexOf("roll", StringComparison.OrdinalIgnoreCase) >= 0;
		}

		/* Each file is plain text in the "local" folder beside the plugin: a line "clip <name> <frame count> <fps>
		   <hit start frame> <hit end frame>", then one row per frame holding twelve direction vectors (36 numbers),
		   plus three more for the root's position when the clip carries one. Blank lines and lines starting with #
		   are skipped. */
		private static ReyClip[] Load(string fileName, string fallback) {
			// The folder is found from this assembly's own location. The files must sit in "local"
			// beside the plugin, not in the game's working folder.
			string path = Path.Combine(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location), "local", fileName);
			if (!File.Exists(path)) {
				Log.Info("No local clip at " + path + "; " + fallback + ".");
				return null;
			}
			try {
				List<ReyClip> clips = new List<ReyClip>();
				ReyClip current = null;
				List<Vector3[]> rows = new();
				List<Vector3> roots = new();
				// Closes the clip being read. Root positions are kept only when every frame row
				// carried them. One row without a root drops the clip's whole root track, and a
				// clip with no rows gets none.
				Action finish = delegate() {
					if (current == null) {
						return;
					}
					current.frames = rows.ToArray();
					current.root = roots.Count == rows.Count && rows.Count > 0 ? roots.ToArray() : null;
					clips.Add(current);
				};
				foreach (string text in File.ReadAllLines(path)) {
					string line = text.Trim();
					if (line.Length == 0 || line[0] == '#') {
						continue;
					}
					// Fields are split on single spaces. A doubled space yields an empty field,
					// which fails the count or the parse and drops the whole file.
					string[] parts = line.Split(' ');
					// A header with fewer than six fields throws here, and the exception is caught
					// below like any other bad line.
					if (parts[0] == "clip") {
						finish();
						roots = new();
						current = new ReyClip {
							name = parts[1], fps = float.Parse(parts[3], CultureInfo.InvariantCulture), hitStartFrame = int.Parse(parts[4], CultureInfo.InvariantCulture), hitEndFrame = int.Parse(parts[5], CultureInfo.InvariantCulture)
						};
						// The frame count only sizes the list; the clip keeps as many rows as
						// actually follow. A negative count throws and drops the file.
						rows = new List<Vector3[]>(int.Parse(parts[2], CultureInfo.InvariantCulture));
					} else {
						bool hasRoot = parts.Length == 39;
						// A frame row before any header, or one with a field count other than 36
						// or 39, stops the read. The message quotes at most the first 40
						// characters.
						if (current == null || parts.Length != 36 && !hasRoot) {
							throw new InvalidDataException("unexpected line: " + line.Substring(0, Mathf.Min(40, line.Length)));
						}
						Func<int, Vector3> vector = delegate(int i) {
							return new Vector3(
								float.Parse(parts[i], CultureInfo.InvariantCulture),
								float.Parse(parts[i + 1], CultureInfo.InvariantCulture),
								float.Parse(parts[i + 2], CultureInfo.InvariantCulture));
						};
						Vector3[] segments = new Vector3[ReyClip.SegmentCount];
						for (int i = 0; i < segments.Length; i++) {
							// The twelve vectors are stored as unit directions. Root positions at
							// fields 36 to 38 are kept as given, not normalized.
							segments[i] = vector(i * 3).normalized;
						}
						rows.Add(segments);
						if (hasRoot) {
							roots.Add(vector(36));
						}
					}
				}
				finish();
				Log.Info("Loaded local clip " + fileName + " (" + clips.Count + " clips).");
				return clips.ToArray();
			} catch (Exception e) {
				Log.Warning("Could not read " + path + ": " + e.Message + ". " + fallback + ".");
				return null;
			}
		}

		/// <summary>
		/// The same once-only load as the named sets above. The flag and the set are passed by
		/// reference so each file keeps its own pair.
		/// </summary>
		private static ReyClip Named(ref bool loaded, ref Dictionary<string, ReyClip> set, string file, string fallback, string name) {
			if (!loaded) {
				loaded = true;
				ReyClip[] clips = Load(file, fallback);
				if (clips != null) {
					set = new Dictionary<string, ReyClip>();
					foreach (ReyClip clip in clips) {
						set[clip.name] = clip;
					}
				}
			}
			return set == null || !set.TryGetValue(name, out ReyClip one) ? null : one;
		}
	}
}
