/*
 * Checks that screen effects patch the client's final fragment shader and drive it through
 * uniforms. The patch is applied once, is marked by ScreenFx.Marker and is not reapplied when
 * effects rest. ScreenFx.Target entries indexed by effect kind set what each effect eases toward,
 * and uniforms follow each frame. Shader source that lacks the expected shape is refused with a
 * reason, logged once and never compiled. The owl effect hands night-vision strength back only if
 * nothing else changed it.
 */
using System.Text.RegularExpressions;
using Xunit;

namespace LorlaRia.Tests
{
    public class ScreenFxTests
    {
        /// <summary>
        /// Integer indices into ScreenFx.Target for the two effects used here.
        /// </summary>
        const int Haze = (int)ScreenFx.K.Haze, Owl = (int)ScreenFx.K.Owl;

        [Fact]
        public void EffectsPatchTheFinalShaderOnceAndSwitchOffAtRest()
        {
            using var game = Harness.Start();
            var prog = game.Client.RenderImpl.Final;
            ScreenFx.Target[Haze] = 1f;
            ScreenFx.WFrost = 0.5f;
            game.Run(0.2);
            Assert.Single(Regex.Matches(prog.FragmentShader.Code, ScreenFx.Marker));
            Assert.Equal(1f, prog.Uniforms["lhvOn"][0]);
            Assert.Equal(0.5f, prog.Uniforms["lhvX"][0]);
            float z1 = prog.Uniforms["lhvA"][2];
            game.Run(0.2);
            float z2 = prog.Uniforms["lhvA"][2];
            // The third lhvA component rises between frames and stays below 1 while easing toward
            // the haze target.
            Assert.True(0 < z1 && z1 < z2 && z2 < 1);
            // No shader is left bound after the effects render.
            Assert.Null(game.Client.Render.CurrentActiveShader);

            ScreenFx.Target[Haze] = 0f;
            ScreenFx.ResetWeather();
            // One full second lets haze ease back to zero, and the extra step applies the off
            // state. After that, resting frames upload no uniforms.
            game.Step(1f);
            game.Step();
            Assert.Equal(0f, prog.Uniforms["lhvOn"][0]);
            int uploads = prog.Uploads;
            game.Run(0.1);
            Assert.Equal(uploads, prog.Uploads);
            Assert.Single(Regex.Matches(prog.FragmentShader.Code, ScreenFx.Marker));

            ScreenFx.Target[Haze] = 1f;
            game.Run(0.1);
            // Disposing zeroes the targets and switches the effect off even though haze was just
            // raised again.
            game.Dispose();
            Assert.Equal(0f, ScreenFx.Target[Haze]);
            Assert.Equal(0f, prog.Uniforms["lhvOn"][0]);
        }

        [Fact]
        public void AnUnfitShaderIsLeftAloneAndNotTriedAgain()
        {
            // PatchCode returns null and names the missing part: first the main function, then the
            // alpha-one write.
            Assert.Null(ScreenFx.PatchCode("uniform sampler2D primaryScene;", out string why));
            Assert.Equal("нет main", why);
            const string unfit = "uniform sampler2D primaryScene;\nuniform vec2 invFrameSize;\nvoid main() {\n\toutColor = vec4(1.0);\n}\n";
            Assert.Null(ScreenFx.PatchCode(unfit, out why));
            Assert.Equal("нет color.a=1", why);

            // The final shader is swapped for unfit source before systems start.
            using var game = Harness.Start(g => g.Client.RenderImpl.Final.FragmentShader.Code = unfit);
            ScreenFx.Target[Haze] = 1f;
            game.Run(0.2);
            Assert.Same(unfit, game.Client.RenderImpl.Final.FragmentShader.Code);
            Assert.Equal(0, game.Client.RenderImpl.Final.Compiles);
            Assert.Single(game.Client.Log.Lines, l => l.Contains("не похож на ванильный (нет color.a=1)"));
        }

        [Fact]
        public void OwlHandsNightVisionBackOnlyWhenUnchanged()
        {
            using var game = Harness.Start();
            var uni = game.Client.Render.ShaderUniforms;
            ScreenFx.Target[Owl] = 1f;
            game.Step(1f);
            // A full target over one second brings night vision to 0.85.
            Assert.Equal(0.85f, uni.NightVisionStrength, 3);
            ScreenFx.Target[Owl] = 0f;
            game.Step(1f);
            Assert.Equal(0f, uni.NightVisionStrength);

            ScreenFx.Target[Owl] = 1f;
            game.Step(1f);
            // Once another writer changes the value, easing owl off leaves 0.3 in place.
            uni.NightVisionStrength = 0.3f;
            ScreenFx.Target[Owl] = 0f;
            game.Step(1f);
            Assert.Equal(0.3f, uni.NightVisionStrength);
        }
    }
}
