/*
 * Drives a stage from text commands, one per line, and writes each line back with its result to
 * the given writer. Execute trims and splits a line and passes the first word to Run, which
 * dispatches to spawning, aiming, key presses, damage, forced states and reports. Bad input is
 * raised as CommandError and printed as an indented message, so a script keeps going after a
 * faulty line; any other exception still escapes Execute. Time only advances through Simulation:
 * once per step of a pressed key, once after a forced state, or for a wait. A player must be
 * spawned before aim, press, hold, hit or state, and new replaces the whole stage, player and
 * enemies included.
 */
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using EntityStates;
using RoR2;
using RoR2.CharacterAI;
using RoR2.Skills;
using StandIn;
using UnityEngine;

namespace EnforcerAlts.Example
{
    /// <summary>Runs one command a line against a stage and prints what it did.</summary>
    public class CommandRunner
    {
        /// <summary>
        /// Key names in the order of the skill buttons: SetButton maps index 0 to 3 to skill1 to
        /// skill4, and passive, at index 4, is accepted by loadout but rejected as a key.
        /// </summary>
        private static readonly string[] Slots = { "primary", "secondary", "utility", "special", "passive" };
        private readonly TextWriter output;
        /// <summary>
        /// Player and Enemy always read through this property, so after new they refer to the fresh
        /// stage only.
        /// </summary>
        public Stage Stage { get; private set; } = new Stage();

        public CommandRunner(TextWriter output) { this.output = output; }

        public CharacterBody Player => Stage.Player;

        public void Execute(string line)
        {
            line = line.Trim();
            // Blank lines and lines starting with # are skipped before the echo, so a script can
            // carry comments that print nothing.
            if (line.Length == 0 || line.StartsWith("#")) return;
            // A null separator array splits on any whitespace and empty entries are dropped; since
            // the trimmed line is not empty, words[0] always exists.
            string[] words = line.Split((char[])null, StringSplitOptions.RemoveEmptyEntries);
            output.WriteLine("> " + line);
            try
            {
                // Only CommandError is caught here; exceptions thrown by the stage or the game
                // objects end the call.
                Run(words[0], words.Skip(1).ToArray());
            }
            catch (CommandError e)
            {
                output.WriteLine("  " + e.Message);
            }
        }

        /// <summary>
        /// Marks a bad command or argument; Execute prints its message in place of the command's
        /// result.
        /// </summary>
        private class CommandError : Exception { public CommandError(string message) : base(message) { } }

        private static float Number(string[] args, int index, string what)
        {
            if (index >= args.Length) throw new CommandError("missing " + what);
            // Parsed with the invariant culture, so 1.5 reads the same on every machine and a
            // decimal comma such as 1,5 is rejected as not a number.
            if (!float.TryParse(args[index], NumberStyles.Float, CultureInfo.InvariantCulture, out float value)) throw new CommandError($"not a number: {args[index]} ({what})");
            return value;
        }

        private static string Word(string[] args, int index, string what) =>
            index < args.Length ? args[index] : throw new CommandError("missing " + what);

        /// <summary>
        /// The Unity bool test is false both before any spawn and after the body has been
        /// destroyed.
        /// </summary>
        private CharacterBody NeedPlayer() => Player ? Player : throw new CommandError("no player yet: use spawn");

        /// <summary>
        /// An enemy that was spawned but has since been destroyed fails the same test and is
        /// reported as unknown.
        /// </summary>
        private CharacterBody Enemy(string name) =>
            Stage.Enemies.TryGetValue(name, out CharacterBody e) && e ? e : throw new CommandError("unknown enemy: " + name);

        private void Run(string command, string[] args)
        {
            switch (command)
            {
                case "new":
                    Stage = new Stage();
                    output.WriteLine("  new stage");
                    break;
                case "loadout":
                    string slot = Word(args, 0, "slot"), token = Word(args, 1, "name token");
                    // The slot name is checked against the five known slots first; only then is
                    // the stage asked, and a false from Choose becomes the error below.
                    if (!Slots.Contains(slot)) throw new CommandError("unknown slot: " + slot);
                    if (!Stage.Choose(slot, token)) throw new CommandError($"no variant {token} in the {slot} family");
                    output.WriteLine($"  {slot} = {token}");
                    break;
                case "spawn":
                    CharacterBody body = Stage.SpawnPlayer();
                    output.WriteLine($"  Enforcer spawned at {body.footPosition}");
                    break;
                case "enemy":
                    string name = Word(args, 0, "name");
                    var at = new Vector3(Number(args, 1, "x"), Number(args, 2, "y"), Number(args, 3, "z"));
                    // The fifth argument is optional: enemy a 0 0 10 spawns a with 480 maximum
                    // health, while enemy a 0 0 10 200 gives it 200.
                    float health = args.Length > 4 ? Number(args, 4, "maxHealth") : 480f;
                    CharacterBody enemy = Stage.SpawnEnemy(name, at, health);
                    output.WriteLine($"  {name} at {enemy.footPosition} with {enemy.maxHealth:0.#} health");
                    break;
                case "aim":
                    var point = new Vector3(Number(args, 0, "x"), Number(args, 1, "y"), Number(args, 2, "z"));
                    InputBankTest input = NeedPlayer().inputBank;
                    // The aim direction is the unit vector from the input's aim origin to the
                    // point; a point equal to the origin gives a zero vector.
                    input.aimDirection = (point - input.aimOrigin).normalized;
                    output.WriteLine($"  aiming at {point}");
                    break;
                case "press":
                    // press is a hold of zero seconds, which Press still turns into one step with
                    // justPressed set.
                    Press(Word(args, 0, "slot"), 0f);
                    break;
                case "hold":
                    Press(Word(args, 0, "slot"), Number(args, 1, "seconds"));
                    break;
                case "hit":
                    Hit(Enemy(Word(args, 0, "enemy")), Number(args, 1, "damage"));
                    break;
                case "wait":
                    float seconds = Number(args, 0, "seconds");
                    Simulation.Run(seconds);
                    output.WriteLine($"  waited {seconds:0.##}s");
                    break;
                case "state":
                    SetState(Word(args, 0, "machine"), Word(args, 1, "state type"));
                    break;
                case "status":
                    Status();
                    break;
                case "describe":
                    Describe();
                    break;
                default:
                    throw new CommandError("unknown command: " + command);
            }
        }

        /// <summary>Presses the slot's key for one step, or holds it down while time runs.</summary>
        public void Press(string slot, float seconds)
        {
            InputBankTest input = NeedPlayer().inputBank;
            int index = Array.IndexOf(Slots, slot);
            if (index < 0 || index > 3) throw new CommandError("unknown key: " + slot);
            // The hold becomes whole fixed steps, never fewer than one: with a 0.02 s fixed step,
            // 0.5 s gives 25 steps and 0 s gives 1.
            int steps = Math.Max(1, Mathf.RoundToInt(seconds / Time.fixedDeltaTime));
            for (int i = 0; i < steps; i++)
            {
                // The button is down on every step but justPressed only on the first, so code that
                // reacts to the press edge sees it once.
                SetButton(input, index, new InputButtonState { down = true, justPressed = i == 0 });
                Simulation.Step();
            }
            // Releasing afterwards keeps later steps, such as a wait, from seeing the key still
            // held.
            SetButton(input, index, default);
            output.WriteLine(seconds > 0f ? $"  held {slot} for {seconds:0.##}s" : $"  pressed {slot}");
        }

        private static void SetButton(InputBankTest input, int index, InputButtonState state)
        {
            if (index == 0) input.skill1 = state;
            else if (index == 1) input.skill2 = state;
            else if (index == 2) input.skill3 = state;
            else input.skill4 = state;
        }

        /// <summary>The enemy hits the player for that much damage.</summary>
        public DamageInfo Hit(CharacterBody enemy, float damage)
        {
            CharacterBody player = NeedPlayer();
            float before = player.healthComponent.combinedHealth;
            // The enemy is both attacker and inflictor, and the hit lands at the player's core
            // position with a proc coefficient of 1.
            var info = new DamageInfo { attacker = enemy.gameObject, inflictor = enemy.gameObject, damage = damage, position = player.corePosition, procCoefficient = 1f };
            player.healthComponent.TakeDamage(info);
            // The loss is combined health before minus after, so it can differ from the damage
            // given: from 300 to 230 prints lost 70; a rejected hit prints blocked instead.
            output.WriteLine($"  {enemy.name} hits for {damage:0.##}: {(info.rejected ? "blocked" : $"lost {before - player.healthComponent.combinedHealth:0.##}")}");
            return info;
        }

        private void SetState(string machineName, string typeName)
        {
            EntityStateMachine machine = EntityStateMachine.FindByCustomName(NeedPlayer().gameObject, machineName);
            if (!machine) throw new CommandError("no state machine " + machineName);
            // A registered state type matches by short or full name; if two share a short name,
            // the first one the catalog yields is used.
            Type type = EntityStateCatalog.allStateTypes.FirstOrDefault(t => t.Name == typeName || t.FullName == typeName);
            if (type == null) throw new CommandError("no registered state " + typeName);
            // SetNextState only queues the state; the Simulation step that follows gives the
            // machine its chance to switch before the report.
            machine.SetNextState(EntityStateCatalog.InstantiateState(type));
            Simulation.Step();
            output.WriteLine($"  {machineName} -> {type.Name}");
        }

        private void Status()
        {
            output.WriteLine($"  time {Time.time:0.00}s");
            if (Player)
            {
                BodyLine(Player);
                // Lists each skill slot, state machine and attached child of the player; -9 pads
                // the skill name to a nine-character column.
                foreach (GenericSkill skill in Player.GetComponents<GenericSkill>())
                    output.WriteLine($"    {skill.skillName,-9} {skill.skillNameToken} {skill.stock}/{skill.maxStock} cooldown {skill.cooldownRemaining:0.00}s");
                foreach (EntityStateMachine machine in Player.GetComponents<EntityStateMachine>())
                    output.WriteLine($"    machine {machine.customName}: {machine.state?.GetType().Name ?? "none"}");
                foreach (Transform child in Player.transform)
                    if (child.GetComponent<NetworkedBodyAttachment>()) output.WriteLine($"    attached {child.name}");
            }
            // Destroyed enemies remain in Enemies but fail the Unity bool test and are left out of
            // the report.
            foreach (var pair in Stage.Enemies.Where(p => p.Value))
            {
                BodyLine(pair.Value);
                // An enemy without a master, or whose master has no BaseAI, reports AI target
                // none.
                BaseAI ai = pair.Value.master ? pair.Value.master.GetComponent<BaseAI>() : null;
                GameObject target = ai ? ai.currentEnemy.gameObject : null;
                // Counts as stunned when any of the enemy's state machines is in StunState or a
                // type derived from it.
                bool stunned = pair.Value.GetComponents<EntityStateMachine>().Any(m => m.state is StunState);
                output.WriteLine($"    stunned {(stunned ? "yes" : "no")}, AI target {(target ? target.name : "none")}");
            }
        }

        private void BodyLine(CharacterBody body)
        {
            HealthComponent hc = body.healthComponent;
            // Buffs print as name xcount, comma separated, e.g. [a x2, b x1]; empty brackets mean
            // no active buffs.
            string buffs = string.Join(", ", body.ActiveBuffs().Select(b => $"{b.def.name} x{b.count}"));
            output.WriteLine($"  {body.name} at {body.footPosition}: health {hc.health:0.##}/{body.maxHealth:0.##}, barrier {hc.barrier:0.##}, " +
                $"armor {body.armor:0.##}, move speed {body.moveSpeed:0.##}, jump power {body.jumpPower:0.##}, buffs [{buffs}]");
        }

        /// <summary>Every variant of the Enforcer's families, then what Defensive Stance turns them into.</summary>
        private void Describe()
        {
            // Prints every variant of each Enforcer family under its slot key, then every override
            // skill of the ProtectAndServe transformation on the body prefab, labelled in stance.
            foreach (var pair in Game.EnforcerFamilies)
                foreach (SkillFamily.Variant variant in pair.Value.variants) Describe(pair.Key, variant.skillDef);
            SkillTransformationController.TryFindByCustomName(Game.EnforcerBodyPrefab, "ProtectAndServe", out SkillTransformationController stance);
            foreach (SkillTransformationController.SkillDefRelationship r in stance.transformationSkillDefs) Describe("in stance", r.overrideSkillDef);
        }

        private void Describe(string slot, SkillDef def)
        {
            output.WriteLine($"  [{slot}] {Language.GetString(def.skillNameToken)}: {Language.GetString(def.skillDescriptionToken)}");
            // A null keyword list counts as empty, so a skill without keywords prints only its
            // name line.
            foreach (string keyword in def.keywordTokens ?? new string[0])
                output.WriteLine($"      {Language.GetString(keyword)}");
        }
    }
}
