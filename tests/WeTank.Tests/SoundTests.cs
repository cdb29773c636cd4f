/*
 * Plays every SfxId through Sfx, gathers the clips that the voices under the "[WeTank] Sfx" object
 * start playing, and checks that there are 16 distinct clips, each with audible samples. Then it
 * finds the one AudioSource holding the gameplay music clip and checks that its volume is the menu
 * or match level times Music.Volume.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using WeTank;
using Xunit;

namespace WeTank.Tests
{
    public class SoundTests
    {
        [Fact]
        public void EverySoundIsSynthesisedAndTheMusicFollowsThePhase()
        {
            Game.BackToMenu();
            AudioSource[] voices = UnityEngine.Object.FindObjectsOfType<AudioSource>()
                .Where(s => s.transform.parent != null && s.transform.parent.name == "[WeTank] Sfx").ToArray();
            var clips = new HashSet<AudioClip>();
            foreach (SfxId id in Enum.GetValues(typeof(SfxId)))
            {
                Sfx.Play(id);
                // Clips are read right after Play while the voice is still playing; six frames
                // then pass before the next sound.
                clips.UnionWith(voices.Where(v => v.isPlaying).Select(v => v.clip));
                Game.Frames(6);
            }
            Assert.Equal(16, clips.Count);
            foreach (AudioClip clip in clips)
            {
                var samples = new float[clip.samples * clip.channels];
                Assert.True(clip.GetData(samples, 0));
                // A clip counts as audible when some sample is above 0.01 in magnitude.
                Assert.Contains(samples, s => Math.Abs(s) > 0.01f);
            }

            AudioSource loop = UnityEngine.Object.FindObjectsOfType<AudioSource>().Single(s => s.clip == SceneRefs.GameplayMusicClip);
            // Sixty frames let the music volume settle before it is compared.
            Game.Frames(60);
            Assert.True(loop.isPlaying);
            Assert.Equal(Music.MenuLevel * Music.Volume, loop.volume, 0.001f);
            try
            {
                Play.Start(1);
                Game.Frames(60);
                Assert.Equal(Music.PlayingLevel * Music.Volume, loop.volume, 0.001f);
            }
            finally
            {
                Game.BackToMenu();
            }
        }
    }
}
