/*
 * Tests the main menu's player settings, namely the name field, colour picker, bot stepper and
 * settings panel, along with the helpers SanitizeName and Palette. The UI tests start at the main
 * menu and act through simulated typing or mouse clicks. They then check three things: the
 * in-memory setting, the text on screen and, through OnDisk, the prefs file that WETANK_PREFS
 * points at. Settings outlive a test, so each one records the old value first and restores and
 * saves it in finally.
 */
using System;
using System.IO;
using System.Linq;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using WeTank;
using Xunit;

namespace WeTank.Tests
{
    public class MenuTests
    {
        /// <summary>The value the prefs file on disk holds for a key (null when absent).</summary>
        static string OnDisk(string key)
        {
            // Game.Boot sets this variable to a prefs file in a per-process temp folder, so this
            // reads the same file the game writes.
            string path = Environment.GetEnvironmentVariable("WETANK_PREFS");
            // Lines are split on tabs, with the key in field 0 and the value in field 2; the first
            // matching line wins, and a missing key gives null through ?.
            return File.ReadAllLines(path).Select(l => l.Split('\t')).FirstOrDefault(p => p[0] == key)?[2];
        }

        static T Active<T>(string name) where T : Component
        {
            // Single throws unless exactly one object of that type has the name, so a missing or
            // duplicated element fails the test here.
            return UnityEngine.Object.FindObjectsOfType<T>().Single(c => c.name == name);
        }

        [Fact]
        public void TypedNameIsSanitisedAndSavedAndABlankEntryPutsTheSavedNameBack()
        {
            Game.BackToMenu();
            Game.Frames(2);
            string before = GameSettings.PlayerName;
            TMP_InputField field = UnityEngine.Object.FindObjectsOfType<TMP_InputField>()
                .Single(f => ((TMP_Text)f.placeholder).text == "Your name");
            try
            {
                // Twelve backspaces clear the old text, and the final newline submits. Dropping
                // brackets, tab and bell leaves 'AnnTheGreat Tanker'; cutting to twelve gives
                // 'AnnTheGreat ' and the trailing blank is trimmed.
                field.SimulateTyping(new string('\b', 12) + "<Ann>\tThe\u0007Great Tanker\n");
                Assert.Equal("AnnTheGreat", field.text);
                Assert.Equal("AnnTheGreat", GameSettings.PlayerName);
                Assert.Equal("AnnTheGreat", OnDisk("WeTank.PlayerName"));

                // Only spaces sanitise to empty, and the field is expected to go back to the saved
                // name rather than clear it.
                field.SimulateTyping(new string('\b', 12) + "   \n");
                Assert.Equal("AnnTheGreat", field.text);
                Assert.Equal("AnnTheGreat", GameSettings.PlayerName);
            }
            finally
            {
                // The old name is restored and saved, the field is reset without firing its change
                // events, and selection is cleared so later tests don't type into the field.
                GameSettings.PlayerName = before;
                GameSettings.Save();
                field.SetTextWithoutNotify(before);
                UIKit.ClearSelection();
            }
        }

        [Fact]
        public void SanitizeNameDropsTagsAndControlsTrimsAndCutsAtTwelve()
        {
            Assert.Equal("", GameSettings.SanitizeName(null));
            Assert.Equal("", GameSettings.SanitizeName(" \t<>\n "));
            // Only the angle brackets of '<b>' go, so its letter stays, and CR and LF are dropped.
            Assert.Equal("bAnn", GameSettings.SanitizeName("<b>Ann\r\n"));
            // The NUL is dropped, the inner blank stays and the outer blanks are trimmed.
            Assert.Equal("Ann Lee", GameSettings.SanitizeName("  Ann\u0000 Lee  "));
            Assert.Equal("ABCDEFGHIJKL", GameSettings.SanitizeName("ABCDEFGHIJKLMNOP"));
            // The first twelve characters are 'Tank' plus eight blanks, and trimming after the cut
            // leaves 'Tank'.
            Assert.Equal("Tank", GameSettings.SanitizeName("Tank        Commander"));   // no trailing blank after the cut
            // Characters beyond ASCII pass through unchanged.
            Assert.Equal("Ünïcødé名前", GameSettings.SanitizeName("Ünïcødé名前"));
        }

        [Fact]
        public void PickingAColourShowsItsNameAndSavesIt()
        {
            Game.BackToMenu();
            Game.Frames(2);
            int before = GameSettings.ColorIndex;
            // Picks a colour other than the current one, so the click has to change the setting.
            int pick = before == 6 ? 7 : 6;
            try
            {
                // The cell is found by its object name, built from the palette name.
                Game.Click(Active<ColorPickerCell>("Colour " + Palette.Name(pick)));
                Assert.Equal(pick, GameSettings.ColorIndex);
                Assert.Equal(pick.ToString(), OnDisk("WeTank.ColorIndex"));
                Assert.Equal(Palette.Name(pick).ToUpperInvariant(), Active<TextMeshProUGUI>("Colour Name").text);
                Assert.Equal(pick, UnityEngine.Object.FindObjectsOfType<TankPreviewView>().Single().ColorIndex);
            }
            finally
            {
                GameSettings.ColorIndex = before;
                GameSettings.Save();
            }
        }

        [Fact]
        public void PaletteClampsAnyIndexAndWritesHex()
        {
            // Clamp is expected to pin anything below 0 to 0 and anything above 9 to 9, including
            // extreme ints and a byte value of 255.
            Assert.Equal(0, Palette.Clamp(int.MinValue));
            Assert.Equal(0, Palette.Clamp(-1));
            Assert.Equal(4, Palette.Clamp(4));
            Assert.Equal(9, Palette.Clamp(9));
            Assert.Equal(9, Palette.Clamp(10));
            Assert.Equal(9, Palette.Clamp(255));                 // a wire byte
            Assert.Equal(9, Palette.Clamp(int.MaxValue));
            // Out-of-range indexes such as 200 and 99 are expected to give the same name and
            // colour as index 9.
            Assert.Equal("Charcoal", Palette.Name(200));
            Assert.Equal("#E53935", Palette.Hex(0));
            Assert.Equal("#1E88E5", Palette.Hex(6));
            Assert.Equal("#37373F", Palette.Hex(99));
        }

        [Fact]
        public void BotsStepperIsRememberedAndPracticeOpensAnOfflineLobbyWithThatManyBots()
        {
            Game.BackToMenu();
            Game.Frames(2);
            // The bot count is remembered under the PlayerPrefs key wtt.practicebots, and 3 is
            // read back when nothing is stored.
            int before = PlayerPrefs.GetInt("wtt.practicebots", 3);
            try
            {
                // Five clicks on '-' are expected to reach the minimum of 1, where '-' stops being
                // interactable.
                for (int i = 0; i < 5; i++) Game.Click(Game.FindButton("-"));
                Assert.Equal("1", Active<TextMeshProUGUI>("Bot Count").text);
                Assert.False(Game.FindButton("-").interactable);
                Game.Click(Game.FindButton("+"));
                Assert.Equal("2", Active<TextMeshProUGUI>("Bot Count").text);
                Assert.Equal(2, PlayerPrefs.GetInt("wtt.practicebots", 0));

                Game.Click(Game.FindButton("PRACTICE VS BOTS"));
                // Two bots plus the local player make three lobby entries.
                Assert.True(Game.RunUntil(() => GameFlow.InSession && MatchClient.Lobby.Players.Count == 3, 10f));
                Game.Frames(5);
                Assert.Equal(2, MatchClient.Lobby.Players.Count(p => p.IsBot));
                Assert.True(Session.IsPractice);
                Assert.Contains(UnityEngine.Object.FindObjectsOfType<TextMeshProUGUI>(), t => t.text == "PRACTICE MATCH (offline)");
            }
            finally
            {
                Game.BackToMenu();
                Game.Frames(2);
                // The stepper stands at 2 after the test, so a saved value below 2 is reached with
                // '-' and any other with '+'; five clicks bound the loop.
                for (int i = 0; i < 5 && Active<TextMeshProUGUI>("Bot Count").text != before.ToString(); i++)
                    Game.Click(Game.FindButton(before < 2 ? "-" : "+"));
            }
        }

        [Fact]
        public void SettingsPanelChangesAreSavedOnClose()
        {
            Game.BackToMenu();
            Game.Frames(2);
            float music = GameSettings.MusicVolume;
            bool minimap = Minimap.Visible;
            int view = GameSettings.CameraView;
            try
            {
                Game.Click(Game.FindButton("SETTINGS"));
                Assert.True(SettingsPanel.IsOpen);

                Slider slider = Active<Slider>("Music Slider");
                // Clicks 20% of the way across the slider, so the volume should land near 0.2; the
                // range leaves room for how position maps to value.
                Game.Click(slider, 0.2f);
                float set = GameSettings.MusicVolume;
                Assert.InRange(set, 0.05f, 0.4f);
                Assert.Equal(slider.value, set);
                // The label shows the value as a rounded percent, for example 0.2 becomes '20%'.
                Assert.Contains(UnityEngine.Object.FindObjectsOfType<TextMeshProUGUI>(),
                    t => t.text == Mathf.RoundToInt(set * 100f) + "%");

                Game.Click(Active<Button>("Minimap Toggle"));
                Assert.Equal(!minimap, Minimap.Visible);
                Assert.Equal(minimap ? "OFF" : "ON", Active<Button>("Minimap Toggle").GetComponentInChildren<TMP_Text>().text);
                Game.Click(Game.FindButton("ISO"));
                Assert.Equal((int)CameraView.Isometric, GameSettings.CameraView);

                Game.Click(Game.FindButton("CLOSE"));
                Assert.False(SettingsPanel.IsOpen);
                // The values are checked on disk after CLOSE: the volume in round-trip 'R' form
                // with invariant culture, the minimap as 0 or 1, and the ISO view as 4.
                Assert.Equal(set.ToString("R", System.Globalization.CultureInfo.InvariantCulture), OnDisk("WeTank.MusicVolume"));
                Assert.Equal(minimap ? "0" : "1", OnDisk("WeTank.MinimapEnabled"));
                Assert.Equal("4", OnDisk("WeTank.CameraView"));
            }
            finally
            {
                // Hide covers a failure before CLOSE, and Music.SetVolume applies the restored
                // volume to the music as well as to the setting.
                SettingsPanel.Hide();
                GameSettings.MusicVolume = music;
                Music.SetVolume(music);
                Minimap.Visible = minimap;
                GameSettings.CameraView = view;
                GameSettings.Save();
            }
        }
    }
}
