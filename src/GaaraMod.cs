/*
 * Binds the character's tuning values to a BepInEx config file and supplies the small pieces the
 * skills share. Tuning's static entries stay null until Bind runs, so anything reading them must
 * run after it. GaaraMain stops the standard jump when flight or wall-running claims the press.
 * ComboSlow keeps one expiry time per body; Set, its own FixedUpdate and the stat hook all read or
 * write it. CoffinSkillDef switches its icon while coffins exist, and NotBuiltYet plays a short
 * action before handing control back to the main state.
 */
using BepInEx.Configuration;
using EntityStates;
using RoR2;
using RoR2.Skills;
using UnityEngine;
using R2API;

namespace GaaraMod {
  /// <summary>
  /// Every field is a null reference until Bind assigns it, so reading .Value earlier throws.
  /// ComboSlow.Hook guards against this with its own default.
  /// </summary>
  public static class Tuning {
    public static ConfigEntry<bool> Verbose;
    public static ConfigEntry<float> WallSpeed;
    public static ConfigEntry<float> WallMinimumAngle;

    // Body
    public static ConfigEntry<float> BaseHealth;
    public static ConfigEntry<float> BaseArmor;
    public static ConfigEntry<float> BaseDamage;
    public static ConfigEntry<float> MoveSpeed;
    public static ConfigEntry<float> SprintMultiplier;
    public static ConfigEntry<float> Acceleration;
    public static ConfigEntry<float> JumpPower;
    public static ConfigEntry<float> AirControl;
    public static ConfigEntry<int> JumpCount;

    // Passive
    public static ConfigEntry<float> ShieldCharges;
    public static ConfigEntry<float> ShieldRecharge;
    public static ConfigEntry<float> ShieldMinHit;
    // Voice
    public static ConfigEntry<float> PrimaryVoiceChance;
    public static ConfigEntry<float> PrimaryVoiceCooldown;
    // M1
    public static ConfigEntry<float> M1Hit1;
    public static ConfigEntry<float> M1Hit2;
    public static ConfigEntry<float> M1Hit3;
    public static ConfigEntry<float> M1Hit4;
    public static ConfigEntry<float> M1Proc;
    public static ConfigEntry<float> M1Speed;
    public static ConfigEntry<float> M1MoveFraction;
    public static ConfigEntry<float> SandedDuration;

    // M2
    public static ConfigEntry<float> M2Damage;
    public static ConfigEntry<float> M2Proc;
    public static ConfigEntry<float> M2Cooldown;
    public static ConfigEntry<int> M2Pellets;
    public static ConfigEntry<int> M2Charges;

    // C
    public static ConfigEntry<float> CoffinDuration;
    public static ConfigEntry<float> CoffinTick;
    public static ConfigEntry<float> CoffinRange;
    public static ConfigEntry<float> BurialDamage;
    public static ConfigEntry<float> BurialBlast;
    public static ConfigEntry<float> BurialCooldown;

    // R
    public static ConfigEntry<float> WaveDamage;
    public static ConfigEntry<float> WaveProc;
    public static ConfigEntry<float> WaveWidth;
    public static ConfigEntry<float> WaveHeight;
    public static ConfigEntry<float> WaveDistance;
    public static ConfigEntry<float> WaveSpeed;
    public static ConfigEntry<float> WaveCooldown;
    public static ConfigEntry<float> WaveReach;
    public static ConfigEntry<float> FieldDuration;
    public static ConfigEntry<float> FieldSlow;

    // Shift
    public static ConfigEntry<float> FlightSpeed;
    public static ConfigEntry<float> FlightRise;
    public static ConfigEntry<float> FlightFall;
    public static ConfigEntry<float> FlightAccel;

    // X
    public static ConfigEntry<float> BastionDuration;
    public static ConfigEntry<float> BastionCooldown;
    public static ConfigEntry<float> BastionRange;
    public static ConfigEntry<float> BastionWidth;
    public static ConfigEntry<float> BastionHeight;

    /// <summary>
    /// BepInEx identifies each entry by section plus key string. Renaming a key creates a fresh
    /// entry at its default, and any value saved under the old key is no longer read. Several keys
    /// here carry suffixes, so they start at their defaults.
    /// </summary>
    public static void Bind(ConfigFile c) {
      // --- body ---
      BaseHealth = c.Bind("Body", "Base health", 140f,
        "Base max health (+30% per level like vanilla). Lower than a bruiser: Absolute Defense carries his survival.");
      BaseArmor = c.Bind("Body", "Base armor", 12f, "Base armor.");
      BaseDamage = c.Bind("Body", "Base damage", 12f, "Base damage (+2.4/level).");
      MoveSpeed = c.Bind("Body", "Move speed", 7f, "Base move speed (m/s). Vanilla survivors 7.");
      SprintMultiplier = c.Bind("Body", "Sprint multiplier", 1.45f, "Sprint speed multiplier. Vanilla 1.45.");
      Acceleration = c.Bind("Body", "Acceleration", 80f, "Ground acceleration. Vanilla 80.");
      JumpPower = c.Bind("Body", "Jump power", 16f, "Jump power. Vanilla 15-16.");
      JumpCount = c.Bind("Body", "Jump count", 2, "Jumps (2 = one air jump). Desert Suspension is his real mobility.");
      AirControl = c.Bind("Body", "Air control", 0.5f, "Air control (0-1). Commando 0.25.");

      ShieldCharges = c.Bind("Passive Absolute Defense", "Sand Block charges", 3f,
        "Automatic Sand Block charges (0.3.0: replaces Sand Allocation). Each block stops one hit completely.");
      ShieldRecharge = c.Bind("Passive Absolute Defense", "Seconds per Sand Block charge", 3f,
        "Seconds for one Sand Block charge to come back (0.2.0's full-sand rate).");
      ShieldMinHit = c.Bind("Passive Absolute Defense", "Minimum hit", 0.04f,
        "Only hits of at least this share of his combined health use a charge (chip damage passes).");
      // --- M1 ---
      M1Hit1 = c.Bind("M1 Desert Hands", "Hit 1 damage", 2.4f, "Sand Palm coefficient (240%).");
      M1Hit2 = c.Bind("M1 Desert Hands", "Hit 2 damage", 2.4f, "Sand Claw sweep coefficient (240%, wide).");
      M1Hit3 = c.Bind("M1 Desert Hands", "Hit 3 damage", 2.8f, "Sand Spear coefficient (280%).");
      M1Hit4 = c.Bind("M1 Desert Hands", "Hit 4 damage", 4.6f, "Crushing Hand coefficient (460%), stuns.");
      M1Proc = c.Bind("M1 Desert Hands", "Proc coefficient", 1.0f, "Proc coefficient of every M1 hit.");
      M1Speed = c.Bind("M1 Desert Hands", "Speed scale", 1f, "Multiplier on every M1 strike duration (lower = faster). Attack speed still applies.");
      // The range stops the file value from leaving 0.05 to 1. ComboSlow.Hook clamps to the same
      // range, so its 1/f - 1 never divides by zero.
      M1MoveFraction = c.Bind("M1 Desert Hands", "M1 move speed while attacking (fraction of normal) 0.3.3", 0.8375f,
        new ConfigDescription("Move speed while an M1 strike plants him, as a fraction of normal move speed (0.3.3 new key: 0.3.2 and older used a fixed 0.35).",
          new AcceptableValueRange<float>(0.05f, 1f)));
      // A hit resets the timer rather than adding to it. For example, two hits 3 s apart leave the
      // enemy Sanded until 8 s after the second hit, not 16 s.
      SandedDuration = c.Bind("Sanded", "Duration", 8f,
        "Seconds a sand hit keeps an enemy Sanded (refreshed by every hit; not stacking).");

      // --- M2 ---
      M2Damage = c.Bind("M2 Sand Shower", "Pellet damage coefficient 0.3.1", 0.92f,
        "Coefficient per sand pellet (92%; 0.3.1 new key: 0.3.0 used Pellet damage coefficient = 1.3, 0.2.0 Pellet damage = 0.8).");
      M2Pellets = c.Bind("M2 Sand Shower", "Pellets", 8, "Pellets per volley.");
      M2Proc = c.Bind("M2 Sand Shower", "Proc coefficient", 0.5f, "Proc coefficient per pellet.");
      M2Charges = c.Bind("M2 Sand Shower", "Charges", 2, "Stored volleys (Backup Magazine adds more).");
      M2Cooldown = c.Bind("M2 Sand Shower", "Recharge", 2.5f, "Seconds per charge.");
      // --- C ---
      CoffinDuration = c.Bind("C Sand Coffin", "Coffin lifetime", 30f,
        "Seconds a coffin holds before it lowers its prisoner and releases it (0.3.0 new key; 0.2.0 used Coffin duration = 10).");
      CoffinTick = c.Bind("C Sand Coffin", "Squeeze damage per second", 0.1f,
        "Coefficient dealt each second while a coffin holds (10%; 0.3.0 new key, 0.2.0 used Hold damage per second = 0.4). Mass Sand Burial is the payoff.");
      CoffinRange = c.Bind("C Sand Coffin", "Targeting range", 90f,
        "Maximum distance (m) from Gaara to a coffin target (0.3.0: doubled from 45).");
      BurialDamage = c.Bind("C Sand Coffin", "Burial damage", 9f, "Coefficient of the crush on each coffined enemy (900%).");
      BurialBlast = c.Bind("C Sand Coffin", "Burial blast", 2.5f, "Coefficient of the sand burst around each crushed coffin (250%).");
      BurialCooldown = c.Bind("C Sand Coffin", "Burial cooldown", 6f, "Cooldown after a Mass Sand Burial (coffins themselves have none).");
      // --- Shift ---
      FlightSpeed = c.Bind("Shift Desert Suspension", "Speed multiplier", 1.1f, "Horizontal flight speed as a multiple of your movement speed (sprinting applies).");
      FlightRise = c.Bind("Shift Desert Suspension", "Rise speed", 7.5f, "Ascend speed (m/s) while Jump is held.");
      FlightFall = c.Bind("Shift Desert Suspension", "Descend speed", 7.5f, "Descend speed (m/s) while the sprint action is held.");
      FlightAccel = c.Bind("Shift Desert Suspension", "Acceleration", 34f, "How quickly the platform reaches its speed (m/s per s): smooth and composed.");
      // --- X ---
      BastionDuration = c.Bind("X Desert Wave", "Duration", 10f, "Seconds the wall stands.");
      BastionCooldown = c.Bind("X Desert Wave", "Cooldown", 14f, "Cooldown (s).");
      BastionRange = c.Bind("X Desert Wave", "Range", 30f, "Maximum placement distance (m).");
      BastionWidth = c.Bind("X Desert Wave", "Wall width", 44f, "Wall width (m). (0.2.0: new key; 0.1.0 used 9.)");
      BastionHeight = c.Bind("X Desert Wave", "Wall height", 22f, "Wall height (m). (0.2.0: new key; 0.1.0 used 5.2.)");
      // --- R ---
      WaveDamage = c.Bind("R Sand Tsunami", "Wave damage", 12f, "Coefficient on every enemy the wave engulfs (1200%, once per enemy per wave).");
      WaveProc = c.Bind("R Sand Tsunami", "Proc coefficient", 1f, "Proc coefficient of the wave hit.");
      WaveWidth = c.Bind("R Sand Tsunami", "Wave width", 70f, "Wave front width (m). (0.2.0: new key; the 0.1.0 Width = 30 key is no longer read.)");
      // Together with WaveReach, a flyer is hit when it is up to crest height plus reach above the
      // ground. With the defaults that is 16 + 30 = 46 m.
      WaveHeight = c.Bind("R Sand Tsunami", "Wave crest height", 16f, "Crest height above the ground (m). Flyers below crest height + Hit height above crest are hit. (0.2.0: new key; 0.1.0 used 11.)");
      WaveDistance = c.Bind("R Sand Tsunami", "Travel distance", 55f, "How far the wave surges (m).");
      WaveSpeed = c.Bind("R Sand Tsunami", "Speed", 24f, "Advance speed (m/s).");
      WaveCooldown = c.Bind("R Sand Tsunami", "Cooldown 0.3.1", 40f, "Cooldown (s). (0.3.1 new key: 0.3.0 used Cooldown = 14.)");
      WaveReach = c.Bind("R Sand Tsunami", "Hit height above crest", 30f, "Flyers up to this many metres above the crest (and the ground under them) are hit, across the full wave width (0.3.1; 0.3.0 reached crest + 3 m and less at the ends).");
      FieldDuration = c.Bind("R Sand Tsunami", "Quicksand duration", 4f, "Seconds the swept ground stays quicksand (slows enemies standing in it).");
      FieldSlow = c.Bind("R Sand Tsunami", "Wave slow duration", 3f, "Seconds enemies hit by the wave are slowed (partly buried).");
      PrimaryVoiceChance = c.Bind("Voice", "Primary voice chance per combo", 0.35f, "Chance (0-1) that one M1 combo string says one voice line.");
      PrimaryVoiceCooldown = c.Bind("Voice", "Primary voice cooldown", 8f, "Minimum seconds between two primary-attack voice lines (grunts included).");
      // The range keeps the speed between 2 and 25 m/s whatever the file holds.
      WallSpeed = c.Bind("Wall Run", "Speed at base movement", 9f, new ConfigDescription(
        "Wall-run speed (m/s) at base movement speed; scales with movement speed.", new AcceptableValueRange<float>(2.0f, 25.0f)));
      // Zero means level travel, and negative values allow a downward diagonal. The range caps
      // that at 30 degrees down.
      WallMinimumAngle = c.Bind("Wall Run", "Minimum travel angle", -12f, new ConfigDescription(
        "Most downward diagonal (degrees) that keeps him on the wall.", new AcceptableValueRange<float>(-30f, 0f)));
      Verbose = c.Bind("Debug", "Verbose log", false, "Extra log lines for troubleshooting.");
    }
  }

  internal static class Aim {
    // facing as a horizontal unit vector.
    public static Vector3 Flat(Vector3 v) {
      v.y = 0f;
      // Any vertical aim is discarded. If what remains is shorter than 0.01 (squared length under
      // 1e-4), it is too short to normalize reliably. For example, aiming straight up at (0,1,0)
      // flattens to zero and returns Vector3.forward.
      return v.sqrMagnitude > 1e-4f ? v.normalized : Vector3.forward;
    }
  }

  /// <summary>
  /// Keeps one skill slot that shows its normal icon when no coffins are counted for the owner, and
  /// the burial icon while at least one is.
  /// </summary>
  public class CoffinSkillDef : SkillDef {
    public static Sprite BurialIcon;
    public override Sprite GetCurrentIcon(GenericSkill skillSlot) {
      // The sprite loads lazily on the first icon query. If loading yields nothing, it is tried
      // again on the next query, and the normal icon is shown meanwhile.
      if (!BurialIcon) BurialIcon = Media.Icon("c_burial");
      // Unity's implicit bool treats a missing or destroyed slot or sprite as false. Either case
      // falls back to the skill's own icon before CountFor is reached.
      return skillSlot && BurialIcon && CoffinActor.CountFor(skillSlot.gameObject) > 0 ? BurialIcon : icon;
    }
  }

  // Wall-running and Desert Suspension own their jump presses, so
  // GenericCharacterMain does not start a jump for them.
  public sealed class GaaraMain : GenericCharacterMain {
    public override void ProcessJump() {
      // Clearing jumpInputReceived consumes the press, so it is not left pending for a later
      // frame. Flight is checked first, so the wall-run component is not consulted while flying.
      if (GaaraFlight.IsFlying(base.characterBody)) { jumpInputReceived = false; return; }
      var wall = GetComponent<WallRun>();
      if (wall && wall.OwnsJump()) { jumpInputReceived = false; return; }
      // Only presses that neither flight nor wall-running claims reach the normal jump logic.
      base.ProcessJump();
    }
  }

  // ComboSlow: the move-speed debuff of M1 strikes.
  // Set marks stats dirty only when the expiry changes by at least 1e-4 s.
  // The stat hook adds 1/f - 1 to args.moveSpeedReductionMultAdd
  // with f = Tuning.M1MoveFraction.
  public sealed class ComboSlow : MonoBehaviour {
    /// <summary>
    /// This is an absolute Time.fixedTime expiry, and 0 means no slow is active.
    /// </summary>
    public float until;

    public static void Set(CharacterBody b, float secondsFromNow) {
      if (!b) return;
      // The component is created on the first Set, so bodies that never attack carry none.
      var s = b.GetComponent<ComboSlow>() ?? b.gameObject.AddComponent<ComboSlow>();
      // A non-positive duration yields 0, which clears the slow. Calling Set(b, 0) twice marks
      // stats dirty only on the first call, because the second finds until already 0.
      float next = secondsFromNow > 0f ? Time.fixedTime + secondsFromNow : 0f;
      if (Mathf.Abs(next - s.until) < 1e-4f) return;
      s.until = next;
      b.MarkAllStatsDirty();
    }

    /// <summary>
    /// This only tests the timer and has no side effects. Like Hook, it treats the slow as ended
    /// from the expiry tick onward, even before FixedUpdate resets until.
    /// </summary>
    public static bool Active(CharacterBody b) {
      var s = b ? b.GetComponent<ComboSlow>() : null;
      return s && s.until > 0f && Time.fixedTime < s.until;
    }

    void FixedUpdate() {
      // When the expiry passes, the timer resets and stats are recalculated. Without this, the
      // hook would stop adding its reduction, but the body's stored speed would stay slowed until
      // something else marked stats dirty.
      if (until > 0f && Time.fixedTime >= until) {
        until = 0f;
        var body = GetComponent<CharacterBody>();
        if (body) body.MarkAllStatsDirty();
      }
    }

    /// <summary>
    /// Runs during stat recalculation and adds nothing unless the slow is live at that fixed time.
    /// </summary>
    public static void Hook(CharacterBody b, RecalculateStatsAPI.StatHookEventArgs args) {
      if (!b) return;
      var s = b.GetComponent<ComboSlow>();
      if (!s || s.until <= 0f || Time.fixedTime >= s.until) return;
      // The 0.8375 fallback covers a call made before Tuning.Bind has assigned the entry.
      float f = Mathf.Clamp(Tuning.M1MoveFraction != null ? Tuning.M1MoveFraction.Value : 0.8375f, 0.05f, 1f);
      // On its own, this divides speed by 1/f and leaves f of normal. For example, f = 0.8375 adds
      // about 0.194. Other reductions add into the same total, so combined slows are not simply
      // multiplied.
      args.moveSpeedReductionMultAdd += 1f / f - 1f;
    }
  }

  // Placeholder action: plays a short pose and a sand sound for half a second.
  public sealed class NotBuiltYet : BaseSkillState {
    /// <summary>
    /// The state's lifetime in seconds, also used as the action's play length.
    /// </summary>
    const float Duration = 0.5f;
    /// <summary>
    /// Kept so OnExit ends the same action instance that OnEnter started.
    /// </summary>
    ActionPlay act;

    public override void OnEnter() {
      base.OnEnter();
      var vis = CharVisual.Find(characterBody);
      if (vis) {
        // The Animation indexer yields null for a missing clip, so "skl2_s" is used only when
        // present and "grd0" otherwise. Frames 6 to 24 are stretched over the 0.5 s duration.
        act = new ActionPlay { clip = vis.Anim && vis.Anim["skl2_s"] ? "skl2_s" : "grd0",
          startF = 6f, endF = 24f, duration = Duration };
        vis.PlayAction(act);
      }
      Snd.Sfx("S_Sand1", gameObject);
      // Logs the skill name and slot name, with "?" for any part that is missing.
      Plugin.Log.LogInfo("GAARA_PLACEHOLDER skill=" + (activatorSkillSlot && activatorSkillSlot.skillDef
        ? activatorSkillSlot.skillDef.skillName : "?") + " slot=" + (activatorSkillSlot ? activatorSkillSlot.skillName : "?"));
    }

    public override void FixedUpdate() {
      base.FixedUpdate();
      // Only the authority advances the state machine, so non-authoritative copies never call
      // SetNextStateToMain themselves.
      if (isAuthority && fixedAge >= Duration) outer.SetNextStateToMain();
    }

    public override void OnExit() {
      // This runs on every exit, including an interruption before 0.5 s, so the pose never
      // outlives the state.
      var vis = CharVisual.Find(characterBody);
      if (vis && act != null) vis.EndAction(act);
      base.OnExit();
    }

    /// <summary>
    /// Only states requesting Skill priority or higher can cut this one short.
    /// </summary>
    public override InterruptPriority GetMinimumInterruptPriority() => InterruptPriority.Skill;
  }
}
