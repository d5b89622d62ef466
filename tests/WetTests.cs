/*
 * Checks how SEMan.AddStatusEffect treats Wet once the plug-in has started. A non-swimming player
 * holding the raincoat set effect stays dry whether Wet comes by hash or as the effect itself,
 * while swimmers, players without the set, and other effects are unaffected. Player builds a
 * Character through AddComponent, whose Awake creates its SEMan, and RainedOn adds Wet by hash and
 * reports whether it stuck.
 */
using UnityEngine;
using Xunit;

namespace RaincoatMod.Tests
{
    public class WetTests
    {
        private static StatusEffect SetEffect => Started.Shared("RaincoatBody").m_setStatusEffect;

        // A player as the game makes one, wearing the given set effect, if any.
        private static SEMan Player(StatusEffect worn, bool swimming = false)
        {
            Character player = new GameObject("Player").AddComponent<Character>();
            player.m_swimming = swimming;
            if (worn != null) player.GetSEMan().AddStatusEffect(worn);
            return player.GetSEMan();
        }

        private static bool RainedOn(SEMan seman)
        {
            seman.AddStatusEffect(SEMan.s_statusEffectWet, true);
            return seman.HaveStatusEffect(SEMan.s_statusEffectWet);
        }

        [Fact]
        public void TheSetEffectKeepsWetOffThroughEitherOverload()
        {
            SEMan seman = Player(SetEffect);
            // The stub's own body never returns null for Wet once it is found in ObjectDB, so null
            // means the started plug-in changed the result.
            Assert.Null(seman.AddStatusEffect(SEMan.s_statusEffectWet, true));
            Assert.Null(seman.AddStatusEffect(ObjectDB.instance.GetStatusEffect(SEMan.s_statusEffectWet)));
            Assert.False(seman.HaveStatusEffect(SEMan.s_statusEffectWet));
        }

        [Fact]
        public void WetGetsThroughWhenSwimmingOrWithoutTheSet()
        {
            Assert.True(RainedOn(Player(SetEffect, swimming: true)));
            Assert.True(RainedOn(Player(null)));
        }

        [Fact]
        public void WetStaysOffForACloneNamedEffectAndForAnUnreadableCharacter()
        {
            // The copy is named SE_RainResistant(Clone), so its name hash differs, yet it is still
            // expected to keep Wet off.
            Assert.False(RainedOn(Player(Object.Instantiate(SetEffect))));

            // With a null character, swimming cannot be read, and Wet is still expected to stay
            // off.
            SEMan noCharacter = new SEMan(null);
            noCharacter.AddStatusEffect(SetEffect);
            Assert.False(RainedOn(noCharacter));
        }

        [Fact]
        public void OtherEffectsAreAddedAsUsual()
        {
            StatusEffect rested = ScriptableObject.CreateInstance<StatusEffect>();
            rested.name = "Rested";
            SEMan seman = Player(SetEffect);
            Assert.Same(rested, seman.AddStatusEffect(rested));
            // Other effects are added and returned as the same instance.
            Assert.True(seman.HaveStatusEffect(rested.NameHash()));
        }
    }
}
