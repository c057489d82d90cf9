/*
 * Registers a playable character by filling in a survivor template: body stats, language strings,
 * entity state machines, skill families with their variants, two skins and an AI master.
 * InitializeCharacter fixes the order. Strings and several static Init calls come first, then the
 * base initialization, then every step that reads the bundle, model, display and body prefab
 * properties. Most skills are made through three Force overloads. They all end in one factory that
 * also registers the skill's display strings and its entity state. A few SkillDefs are kept in
 * static fields so other code can reach them after setup.
 */
using System.Linq;
using EntityStates;
using R2API;
using RoR2;
using RoR2.Skills;
using Shadow.RayRisk.Template;
using Shadow.RayRisk.Template.Modules;
using Shadow.RayRisk.Template.Modules.Characters;
using UnityEngine;

namespace Shadow.RayRisk
{
	public sealed class ReySurvivor : SurvivorBase<ReySurvivor>
	{
		/// <summary>
		/// Changing this alone would break the skins and the punch skill, because InitializeSkins
		/// and InitializeSkills spell "RAYRISK_REY_DEFAULT_SKIN", "RAYRISK_REY_DARK_SKIN" and
		/// "RAYRISK_REY_PUNCH_NAME" out literally, while AddTokens builds those keys from this
		/// prefix.
		/// </summary>
		internal const string Prefix = "RAYRISK_REY_";
		/// <summary>
		/// Name of the extra state machine added in InitializeEntityStateMachines. The lightning
		/// special, the lightning strike, meditation, storm and choke activate on it, so they do
		/// not occupy "Weapon" or "Weapon2".
		/// </summary>
		internal const string ChannelMachine = "RayRiskForceChannel";
		/// <summary>
		/// These stay null until InitializeSkills assigns them, so anything comparing against them
		/// must run after character setup.
		/// </summary>
		internal static SkillDef SaberSkill, SaberComboSkill, GunSkill, BlockSkill, DashStrikeSkill;

		public override string assetBundleName => "rayriskrig";
		public override string bodyName => "RayRiskBody";
		public override string masterName => "RayRiskMonsterMaster";
		public override string modelPrefabName => "mdlHenry";
		public override string displayPrefabName => "HenryDisplay";
		public override string survivorTokenPrefix => Prefix;
		public override UnlockableDef characterUnlockableDef => null;
		/// <summary>
		/// A new BodyInfo is built on every read of this property, which loads the portrait,
		/// crosshair and pod prefab again each time.
		/// </summary>
		public override BodyInfo bodyInfo => new BodyInfo
		{
			bodyName = bodyName,
			bodyNameToken = Prefix + "NAME",
			subtitleNameToken = Prefix + "SUBTITLE",
			characterPortrait = ReyHenryAssets.LoadTexture("portrait"),
			bodyColor = new Color(1f, 0.78f, 0.08f),
			sortPosition = 23f,
			crosshair = Asset.LoadCrosshair("Standard"),
			podPrefab = LegacyResourcesAPI.Load<GameObject>("Prefabs/NetworkedObjects/SurvivorPod"),
			maxHealth = 120f,
			healthRegen = 1f,
			armor = 10f,
			damage = 12f,
			moveSpeed = 7f,
			jumpCount = 2,
			autoCalculateLevelStats = false,
			healthGrowth = 36f,
			regenGrowth = 0.2f,
			damageGrowth = 2.4f,
		};
		/// <summary>
		/// Like bodyInfo, this returns a fresh array on each read. It lists three renderer children
		/// by name.
		/// </summary>
		public override CustomRendererInfo[] customRendererInfos => new CustomRendererInfo[]
		{
			new CustomRendererInfo { childName = "SwordModel" },
			new CustomRendererInfo { childName = "GunModel" },
			new CustomRendererInfo { childName = "Model" }
		};
		public override AssetBundle assetBundle { get; protected set; }
		public override GameObject bodyPrefab { get; protected set; }
		public override CharacterBody prefabCharacterBody { get; protected set; }
		public override GameObject characterModelObject { get; protected set; }
		public override CharacterModel prefabCharacterModel { get; protected set; }
		public override GameObject displayPrefab { get; protected set; }

		public override void Initialize()
		{
			base.Initialize();
		}

		/// <summary>
		/// Everything after base.InitializeCharacter() reads assetBundle, characterModelObject,
		/// displayPrefab or bodyPrefab, so moving any of it above that call would hand it those
		/// properties before the base setup runs.
		/// </summary>
		public override void InitializeCharacter()
		{
			AddTokens(); ForceGrowth.Init(); ForceStun.Init(); ReyBlock.Init(); base.InitializeCharacter();
			ReyLightning.Load(assetBundle);
			// The sword hitbox group is added to the model before the skills are built.
			Prefabs.SetupHitBoxGroup(characterModelObject, "SwordGroup", "SwordHitbox");
			InitializeEntityStateMachines(); InitializeSkills();
			// Both the in-game model and the character-select display get the same attachment.
			ReyHenryAssets.Attach(characterModelObject); ReyHenryAssets.Attach(displayPrefab);
			InitializeSkins(); InitializeCharacterMaster();
			// These behaviours are added after the skills, skins and master exist, as the last
			// additions to the body prefab.
			bodyPrefab.AddComponent<ReyWeaponLoadout>(); bodyPrefab.AddComponent<ReyDoubleJump>();
			bodyPrefab.AddComponent<ReyWallRun>(); bodyPrefab.AddComponent<ReyBlockGauge>();
			// ForceDashSlide is registered by hand because no SkillDef in InitializeSkills
			// activates it, and the Force factory only registers the states of skills it builds.
			Content.AddEntityState(typeof(ForceDashSlide));
		}

		/// <summary>
		/// Registers the body, outro, skin and passive strings. The RAYRISK_GROWTH keys must match
		/// the tokens set on the passive skill in InitializeSkills.
		/// </summary>
		static void AddTokens()
		{
			LanguageAPI.Add(Prefix + "NAME", "Rey Skywalker");
			LanguageAPI.Add(Prefix + "SUBTITLE", "The Force Adept");
			LanguageAPI.Add(Prefix + "DESCRIPTION",
				"Rey uses the Force to pull enemies close, push them away, or suspend them in midair. Force hits stun susceptible enemies.");
			LanguageAPI.Add(Prefix + "OUTRO_FLAVOR", "The Force carried her beyond the storm.");
			LanguageAPI.Add(Prefix + "OUTRO_FAILURE", "The Force fell silent.");
			LanguageAPI.Add(Prefix + "DEFAULT_SKIN", "Default");
			LanguageAPI.Add(Prefix + "DARK_SKIN", "Dark Rey");
			LanguageAPI.Add("RAYRISK_GROWTH", "Force Growth");
			LanguageAPI.Add("RAYRISK_GROWTH_DESC", "Dealing damage raises Rey's Force level, up to level 10, separate from her survivor level. Each Force level grants +10% damage, +4 armor, and +1 health regeneration per second.");
		}

		/// <summary>
		/// Existing machines are cleared first so only these four remain. Every
		/// activationStateMachineName used in InitializeSkills ("Body", "Weapon", "Weapon2",
		/// ChannelMachine) must name one of them.
		/// </summary>
		public override void InitializeEntityStateMachines()
		{
			Prefabs.ClearEntityStateMachines(bodyPrefab);
			Prefabs.AddMainEntityStateMachine(bodyPrefab, "Body", typeof(GenericCharacterMain), typeof(SpawnTeleporterState));
			Prefabs.AddEntityStateMachine(bodyPrefab, "Weapon", null, null, true, true);
			Prefabs.AddEntityStateMachine(bodyPrefab, "Weapon2", null, null, true, true);
			Prefabs.AddEntityStateMachine(bodyPrefab, ChannelMachine, null, null, true, true);
		}

		public override void InitializeSkills()
		{
			// Generic skills are cleared before the four slot families are created, so repeating
			// setup does not stack extra slots.
			Skills.ClearGenericSkills(bodyPrefab);
			var locator = bodyPrefab.GetComponent<SkillLocator>();
			// The portrait sprite is the final fallback in every icon chain below.
			var icon = ReyHenryAssets.LoadIcon("portrait");
			locator.passiveSkill.enabled = true; locator.passiveSkill.skillNameToken = "RAYRISK_GROWTH";
			locator.passiveSkill.skillDescriptionToken = "RAYRISK_GROWTH_DESC"; locator.passiveSkill.keywordToken = string.Empty;
			locator.passiveSkill.icon = ReyHenryAssets.LoadIcon("RayRiskForceGrowth") ?? icon;
			// Casting 0 to 3 to SkillSlot creates one family per slot. The AddPrimarySkills
			// through AddSpecialSkills calls later fill these families.
			for (int i = 0; i < 4; i++) Skills.CreateGenericSkillWithSkillFamily(bodyPrefab, (SkillSlot)i, false);
			// The punch is made with Skills.CreateSkillDef directly rather than through Force. Its
			// state therefore has to be registered separately, as the line after its description
			// does.
			var punch = Skills.CreateSkillDef<SteppedSkillDef>(new SkillDefInfo("RayRiskSpiritPunch", "RAYRISK_REY_PUNCH_NAME",
				"RAYRISK_REY_PUNCH_DESCRIPTION", ReyHenryAssets.LoadIcon("RayRiskSpiritPunch") ?? ReyPunch.Icon ?? icon,
				new SerializableEntityStateType(typeof(ForcePunch)), "Weapon", true));
			// stepCount 3 gives the three-hit sequence the description promises. The 0.5 second
			// grace lets the next press continue the sequence instead of restarting it.
			punch.stepCount = 3; punch.stepGraceDuration = 0.5f; Describe(punch, "Spirit Punch",
				"Punch twice, then strike with both palms. Each hit launches a white spirit bolt; the third explodes.");
			Content.AddEntityState(typeof(ForcePunch));
			// Like the punch, both saber variants bypass the Force factory, so their states are
			// added to Content by hand.
			var saber = Skills.CreateSkillDef<SteppedSkillDef>(new SkillDefInfo("RayRiskSaber", "RAYRISK_SABER", "RAYRISK_SABER_DESC",
				ReyHenryAssets.LoadIcon("RayRiskSaber") ?? BundleIcon("texPrimaryIcon") ?? icon, new SerializableEntityStateType(typeof(SaberSlash)), "Weapon", true));
			SaberSkill = saber;
			saber.stepCount = 2; saber.stepGraceDuration = 0.5f; Describe(saber, "Saber", "Slash with Rey's lightsaber in a two-swing combo.");
			Content.AddEntityState(typeof(SaberSlash));
			var saberCombo = Skills.CreateSkillDef<SteppedSkillDef>(new SkillDefInfo("RayRiskSaberCombo", "RAYRISK_SABERCOMBO", "RAYRISK_SABERCOMBO_DESC", ReyHenryAssets.LoadIcon("RayRiskSaber") ?? BundleIcon("texPrimaryIcon") ?? icon, new SerializableEntityStateType(typeof(SaberCombo)), "Weapon", true));
			SaberComboSkill = saberCombo;
			saberCombo.stepCount = 3; saberCombo.stepGraceDuration = 0.5f; Describe(saberCombo, "Saber Combo", "Slash twice with Rey's lightsaber, then finish with a heavier third strike. In the air she swings her air attacks; attack while airborne and looking down to dive and slam the ground, damaging everything nearby (harder the farther she falls).");
			// ReySaberSlam is registered here even though no SkillDef activates it directly.
			Content.AddEntityState(typeof(SaberCombo)); Content.AddEntityState(typeof(ReySaberSlam));
			// The pistol runs on "Weapon2", so it has a state machine separate from skills on
			// "Weapon".
			var gun = Force("LightningGun", "RAYRISK_LIGHTNINGGUN", "RAYRISK_LIGHTNINGGUN_DESC", typeof(LightningShot), "Weapon2", 1f, "Lightning Pistol", "Fire a lightning bolt at the enemy nearest the crosshair. It jumps to a second enemy.");
			// Setting mustKeyPress to false overrides the factory's true, so holding the key keeps
			// firing. The icon falls back from the factory's "RayRiskLightningGun" sprite, to a
			// bundle texture, to the portrait.
			gun.icon = gun.icon ?? BundleIcon("texSecondaryIcon") ?? icon; gun.interruptPriority = InterruptPriority.Skill; gun.mustKeyPress = false; GunSkill = gun;
			var channel = Force("ForceLightningSecondary", "RAYRISK_FORCELIGHTNING2", "RAYRISK_FORCELIGHTNING2_DESC", typeof(ForceLightningSecondary), "Weapon2", 4f, "Force Lightning", "Hold to pour lightning from both hands into enemies near the crosshair for up to 4 seconds. Every enemy near the crosshair is struck by its own bolt.");
			channel.icon = channel.icon ?? BundleIcon("texSpecialIcon") ?? icon;
			var special = Force("ForceLightning", "RAYRISK_FORCELIGHTNING", "RAYRISK_FORCELIGHTNING_DESC", typeof(ForceLightning), ChannelMachine, 6f, "Force Lightning", "Hold to pour lightning from both hands into enemies near the crosshair for up to 8 seconds. Every enemy near the crosshair is struck by its own bolt.");
			special.icon = special.icon ?? BundleIcon("texSpecialIcon") ?? icon;
			var strike = Force("LightningStrike", "RAYRISK_LIGHTNINGSTRIKE", "RAYRISK_LIGHTNINGSTRIKE_DESC", typeof(LightningStrike), ChannelMachine, 8f, "Lightning Strike", "Call five bolts down from the sky onto the crosshair spot. Each one blasts everything around it.");
			strike.icon = strike.icon ?? ReyHenryAssets.LoadIcon("RayRiskForceStorm") ?? icon;
			// With a cooldown of 0 the factory sets requiredStock and stockToConsume to 0 and
			// hides the cooldown. For example, cooldown 0 gives 0/0/hidden, while cooldown 4 gives
			// 1/1/shown.
			var primaryPush = Force("ForcePushPrimary", "RAYRISK_PUSH_PRIMARY", "RAYRISK_PUSH_PRIMARY_DESC", typeof(ForcePush), "Weapon", 0f, "Force Push", "Blast enemies outward in all directions. Nearby enemies receive stronger knockback.");
			primaryPush.icon = primaryPush.icon ?? ReyHenryAssets.LoadIcon("RayRiskSkill1") ?? icon;
			var secondaryPull = Force("ForcePullSecondary", "RAYRISK_PULL_SECONDARY", "RAYRISK_PULL_SECONDARY_DESC", typeof(ForcePull), "Weapon", 4f, "Force Pull", "Damage visible enemies within 6 degrees of the crosshair and pull them toward you. Bosses resist the pull.");
			secondaryPull.icon = secondaryPull.icon ?? ReyHenryAssets.LoadIcon("RayRiskSkill0") ?? icon;
			// Four primary variants are added in this order; primaryPush shares the ForcePush
			// state with two other SkillDefs.
			Skills.AddPrimarySkills(bodyPrefab, saber, saberCombo, punch, primaryPush);
			// The index overload turns 1 into id "Skill1", tokens "RAYRISK_S1" and "RAYRISK_D1",
			// skill name "RayRiskSkill1" and icon "RayRiskSkill1".
			var push = Force(1, typeof(ForcePush), "Weapon", 5f, "Force Push", "Blast enemies outward in all directions. Nearby enemies receive stronger knockback.");
			// A cooldown of 0 makes the block free and hides its timer. Its icon falls back to a
			// bundle texture and then the portrait.
			var block = Force("Block", "RAYRISK_BLOCK", "RAYRISK_BLOCK_DESC", typeof(ReyBlock), "Weapon", 0f, "Block", "Hold to raise Rey's lightsaber guard and face where you aim, moving slowly. Blocks all damage from in front of her and 80% of damage from behind. The guard lasts 3 seconds and refills when lowered; if it runs out it breaks until partly refilled. Raise it just as a hit lands to parry: enemy shots fly back at whoever fired them and melee attackers are stunned.");
			block.mustKeyPress = true; block.icon = block.icon ?? BundleIcon("texSecondaryIcon") ?? icon; BlockSkill = block;
			Skills.AddSecondarySkills(bodyPrefab, push, secondaryPull, channel, block, gun);
			// The dash runs on the "Body" machine, so it takes over the movement state rather than
			// a weapon machine.
			var dash = Force(2, typeof(ForceDash), "Body", 0f, "Force Dash", "Burst a short way in the direction you aim, or hold to keep dashing where you aim for up to 3 seconds. No cooldown. While dashing Rey is a blur: she takes no damage, throws nearby enemies away, and turns enemy projectiles back on their owners.");
			var evade = Force("Evade", "RAYRISK_EVADE", "RAYRISK_EVADE_DESC", typeof(ReyEvade), "Body", 3f, "Evade", "Side-step about 4 meters toward the way you are moving, or backward when standing still. Press again during the step to roll. Rey cannot be damaged while evading or rolling. 2 charges.");
			// The stock cap rises to 2 after creation, while rechargeStock stays at the factory's
			// 1. Each 3 second interval therefore restores one of the two charges.
			evade.baseMaxStock = 2; evade.icon = evade.icon ?? ReyHenryAssets.LoadIcon("RayRiskSkill2") ?? icon;
			var dashStrike = Force("DashStrike", "RAYRISK_DASHSTRIKE", "RAYRISK_DASHSTRIKE_DESC", typeof(ReyDashStrike), "Body", 2f, "Dash Strike", "Lunge with Rey's lightsaber, cutting everything in her path. On the ground she springs up and forward toward where you aim; in the air she lunges straight along your aim, even downward. Rey cannot be damaged during the lunge.");
			dashStrike.icon = dashStrike.icon ?? ReyHenryAssets.LoadIcon("RayRiskSkill2") ?? icon; DashStrikeSkill = dashStrike;
			Skills.AddUtilitySkills(bodyPrefab, dash, evade, dashStrike);
			var meditation = Force(3, typeof(ForceMeditation), ChannelMachine, 3f, "Force Meditation", "Float in meditation, lift nearby enemies into the air, and damage them while they hover.");
			// In this overload the tokens depend only on the id: "ForceStorm" gets RAYRISK_STORM
			// and every other id gets RAYRISK_CHOKE. A new caller with a different id would reuse
			// and overwrite the choke's strings.
			var storm = Force("ForceStorm", typeof(ForceStorm), ChannelMachine, 20f, "Force Storm", "Lift and damage enemies across a wide area for five seconds.");
			var choke = Force("ForceChoke", typeof(ForceChoke), ChannelMachine, 3f, "Force Choke", "Suspend enemies within double your base Force range and deal rapid chip damage for 2.4 seconds.");
			var specialPush = Force("ForcePushSpecial", "RAYRISK_PUSH_SPECIAL", "RAYRISK_PUSH_SPECIAL_DESC", typeof(ForcePush), "Weapon", 5f, "Force Push", "Blast enemies outward in all directions. Nearby enemies receive stronger knockback.");
			specialPush.icon = specialPush.icon ?? ReyHenryAssets.LoadIcon("RayRiskSkill1") ?? icon;
			var specialPull = Force("ForcePullSpecial", "RAYRISK_PULL_SPECIAL", "RAYRISK_PULL_SPECIAL_DESC", typeof(ForcePull), "Weapon", 4f, "Force Pull", "Damage visible enemies within 6 degrees of the crosshair and pull them toward you. Bosses resist the pull.");
			specialPull.icon = specialPull.icon ?? ReyHenryAssets.LoadIcon("RayRiskSkill0") ?? icon;
			// Seven special variants, including a second push and pull built as separate SkillDefs
			// with their own ids and tokens.
			Skills.AddSpecialSkills(bodyPrefab, strike, special, storm, specialPush, specialPull, meditation, choke);
		}
		/// <summary>
		/// Returns null, and logs a warning, when either the bundle is unset or the sprite is
		/// absent from it. Callers then fall through to the next icon in their chain.
		/// </summary>
		UnityEngine.Sprite BundleIcon(string name)
		{
			var icon = assetBundle ? assetBundle.LoadAsset<UnityEngine.Sprite>(name) : null;
			if (!icon) Log.Warning("Henry icon " + name + " is missing from the bundle.");
			return icon;
		}
		/// <summary>
		/// Binds display text to the def's own tokens. Defs that share a token also share whichever
		/// text was added for it last.
		/// </summary>
		static void Describe(SkillDef def, string name, string description)
		{ LanguageAPI.Add(def.skillNameToken, name); LanguageAPI.Add(def.skillDescriptionToken, description); }
		/// <summary>
		/// For example, index 3 becomes id "Skill3", tokens "RAYRISK_S3" and "RAYRISK_D3", and
		/// skill name "RayRiskSkill3".
		/// </summary>
		static SkillDef Force(int index, System.Type state, string machine, float cooldown, string name, string description)
		{ return Force("Skill" + index, "RAYRISK_S" + index, "RAYRISK_D" + index, state, machine, cooldown, name, description); }
		static SkillDef Force(string id, System.Type state, string machine, float cooldown, string name, string description)
		{ var token = id == "ForceStorm" ? "RAYRISK_STORM" : "RAYRISK_CHOKE"; return Force(id, token, token + "_DESC", state, machine, cooldown, name, description); }
		/// <summary>
		/// Shared factory for one-stock, key-press skills that do not cancel or get cancelled by
		/// sprinting. The icon is looked up as "RayRisk" plus the id and may be null, so callers
		/// assign fallbacks. The method also registers the skill's display text and its entity
		/// state.
		/// </summary>
		static SkillDef Force(string id, string nameToken, string descriptionToken, System.Type state, string machine, float cooldown, string name, string description)
		{
			var def = Skills.CreateSkillDef(new SkillDefInfo
			{
				skillName = "RayRisk" + id, skillNameToken = nameToken, skillDescriptionToken = descriptionToken,
				skillIcon = ReyHenryAssets.LoadIcon("RayRisk" + id), activationState = new SerializableEntityStateType(state),
				activationStateMachineName = machine, interruptPriority = InterruptPriority.Skill, baseRechargeInterval = cooldown,
				baseMaxStock = 1, rechargeStock = 1, requiredStock = cooldown > 0f ? 1 : 0, stockToConsume = cooldown > 0f ? 1 : 0,
				mustKeyPress = true, cancelSprintingOnActivation = false, canceledFromSprinting = false
			});
			def.hideCooldown = cooldown <= 0f;
			Describe(def, name, description); Content.AddEntityState(state);
			return def;
		}

		/// <summary>
		/// Adds the skin controller to the model and searches all children, including inactive
		/// ones, for the robe by name.
		/// </summary>
		public override void InitializeSkins()
		{
			var manager = prefabCharacterModel.gameObject.AddComponent<ModelSkinController>();
			var robe = prefabCharacterModel.GetComponentsInChildren<Transform>(true).FirstOrDefault(t => t.name == ReyRobe.ObjectName);
			// The activations delegate returns null when no robe was found. Otherwise it returns
			// one entry that hides the robe for the default skin and shows it for the dark skin.
			System.Func<bool, SkinDefParams.GameObjectActivation[]> activations = shown => robe ? new SkinDefParams.GameObjectActivation[]
			{ new SkinDefParams.GameObjectActivation { gameObject = robe.gameObject, shouldActivate = shown } } : null;
			if (!robe) Log.Warning("Dark Rey's robe is missing from the model.");
			var defaultSkin = Skins.CreateSkinDef("RAYRISK_REY_DEFAULT_SKIN", ReyHenryAssets.LoadIcon("portrait"),
				prefabCharacterModel.baseRendererInfos, prefabCharacterModel.gameObject, "RayRiskDefault", activations(false));
			// The dark renderer list swaps materials only on renderers named "RayRiskBody" and
			// "RayRiskSaberBlade". Entries without a renderer, or with other names, pass through
			// unchanged.
			var darkBase = prefabCharacterModel.baseRendererInfos.Select(info => {
				if (info.renderer && info.renderer.name == "RayRiskBody") info.defaultMaterial = ReyLooks.DarkBody(info.defaultMaterial);
				if (info.renderer && info.renderer.name == "RayRiskSaberBlade") info.defaultMaterial = ReyLooks.RedBlade(info.defaultMaterial);
				return info; }).ToArray();
			var darkSkin = Skins.CreateSkinDef("RAYRISK_REY_DARK_SKIN", ReyLooks.DarkIcon(), darkBase, prefabCharacterModel.gameObject, "RayRiskDark", activations(true));
			// Index 0 is the default skin and index 1 the dark skin.
			manager.skins = new[] { defaultSkin, darkSkin };
			// The display reuses the same skin array, but only when it has no skin controller yet.
			// An existing controller is left untouched.
			var display = displayPrefab ? displayPrefab.GetComponentInChildren<CharacterModel>(true) : null;
			if (display && !display.GetComponent<ModelSkinController>()) display.gameObject.AddComponent<ModelSkinController>().skins = manager.skins;
		}
		/// <summary>
		/// The AI master is cloned from "Merc" and saved under masterName for this body.
		/// </summary>
		public override void InitializeCharacterMaster()
		{
			Prefabs.CloneDopplegangerMaster(bodyPrefab, masterName, "Merc");
		}
	}
}
