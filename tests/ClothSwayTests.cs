/*
 * Exercises the cloth sway on a small player skeleton whose front and back flaps hang under
 * LowerTorso beside the thighs. Each test dresses a player's third-person animator with that body,
 * advances the game and reads degOffZ from the poses of LhSwayTabF1 and LhSwayTabB1. The cases
 * cover swinging while walking and resting once far away, leaving the own player alone in first
 * person, pushing a flap out of a raised thigh, and binding again when the animator is replaced.
 */
using System;
using StandIn;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Xunit;

namespace LorlaRia.Tests
{
    public class ClothSwayTests
    {
        /// <summary>
        /// Builds a named element at height y over its parent with the given joint id. A negative
        /// y, as on the shins and flap tips, hangs it below.
        /// </summary>
        static ShapeElement El(string name, int joint, double y, params ShapeElement[] kids)
            => new() { Name = name, JointId = joint, From = new double[] { 0, y, 0 }, Children = kids };

        // A body with thighs and shins, a two-armed front flap and a one-armed back flap under LowerTorso.
        static AnimatorBase Body() => new(El("root", 0, 0, El("LowerTorso", 0, 0,
            El("UpperFootL", 1, 0, El("LowerFootL", 2, -5.5)), El("UpperFootR", 3, 0, El("LowerFootR", 4, -5.5)),
            El("LhSwayTabF1", 5, 0, El("LhSwayTabF2", 6, -5)), El("LhSwayTabB1", 7, 0, El("cloth", 0, -6)))));

        static EntityPlayer Dress(EntityPlayer e)
        {
            e.TpAnimManager.Animator = Body();
            return e;
        }

        static float Front(EntityPlayer e) => ((AnimatorBase)e.AnimManager.Animator).GetPosebyName("LhSwayTabF1").degOffZ;
        static float Back(EntityPlayer e) => ((AnimatorBase)e.AnimManager.Animator).GetPosebyName("LhSwayTabB1").degOffZ;

        static void Walk(Game game, EntityPlayer e, double seconds)
        {
            // Moves 4/60 along −Z before each step, seconds × 60 times: half a second is 30 steps
            // and 2 units in all.
            for (int i = 0; i < seconds * 60; i++)
            {
                e.Pos.Z -= 4 / 60.0;
                game.Step();
            }
        }

        static EntityPlayer Other(Game game)
        {
            // The player is added to the client world's players under a second uid and entity id
            // 2.
            var e = Dress(new EntityPlayer { EntityId = 2 });
            game.Client.TheWorld.Players.Add(new Player { PlayerUID = "player2", Entity = e });
            return e;
        }

        [Fact]
        public void FlapsSwingWithMovementAndRestOutOfRange()
        {
            using var game = Harness.Start();
            var e = Other(game);
            Walk(game, e, 0.5);
            Assert.NotEqual(0f, Front(e));
            Assert.True(Back(e) > 2);
            // Jumping 100 units away and stepping once must put both flaps back at exactly zero.
            e.Pos.Z = -100;
            game.Step();
            Assert.Equal(0f, Front(e));
            Assert.Equal(0f, Back(e));
        }

        [Fact]
        public void OwnFirstPersonPlayerIsLeftAlone()
        {
            using var game = Harness.Start();
            var me = Dress(game.ClientPlayer.Entity);
            // In first person the own player's back flap stays at zero while walking. Switching to
            // third person lets it swing.
            game.ClientPlayer.CameraMode = EnumCameraMode.FirstPerson;
            Walk(game, me, 0.3);
            Assert.Equal(0f, Back(me));
            game.ClientPlayer.CameraMode = EnumCameraMode.ThirdPerson;
            Walk(game, me, 0.3);
            Assert.NotEqual(0f, Back(me));
        }

        [Fact]
        public void AFlapIsHeldOutOfARaisedThigh()
        {
            using var game = Harness.Start();
            var e = Other(game);
            game.Run(0.2);
            // Standing still, the front flap hangs within 5 degrees of rest. After the left thigh
            // is turned to -45 degrees, the flap must follow past -40.
            Assert.True(Math.Abs(Front(e)) < 5);
            ((AnimatorBase)e.AnimManager.Animator).GetPosebyName("UpperFootL").degZ = -45;
            game.Run(0.2);
            Assert.True(Front(e) < -40);
        }

        [Fact]
        public void ANewAnimatorIsBoundAfresh()
        {
            using var game = Harness.Start();
            var e = Other(game);
            Walk(game, e, 0.3);
            var old = (AnimatorBase)e.AnimManager.Animator;
            e.TpAnimManager.Animator = Body();
            Walk(game, e, 0.3);
            // The replaced animator's flap is reset to zero and the new one swings, so the sway is
            // not left on the old animator.
            Assert.Equal(0f, old.GetPosebyName("LhSwayTabB1").degOffZ);
            Assert.NotEqual(0f, Back(e));
        }
    }
}
