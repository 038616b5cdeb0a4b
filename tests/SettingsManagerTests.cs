/*
 * Checks that settings saved by one SettingsManager are the ones a newly created manager reads
 * back, and what a manager yields when no settings file exists. The constructor makes a fresh
 * temporary directory current. Dispose restores the earlier current directory and deletes the
 * temporary one with its file. The saved GamepadSettings.xml therefore never reaches other tests
 * or the server fixture.
 */
using System;
using System.IO;
using System.Linq;
using DroidJoyServer.Enum;
using DroidJoyServer.Setting;
using Xunit;

namespace DroidJoyServer.Tests
{
    /// <summary>
    /// SettingsManager reads GamepadSettings.xml from the current directory when it is created,
    /// as at the program's start; each test works in a directory of its own.
    /// </summary>
    public class SettingsManagerTests : IDisposable
    {
        private readonly string _previousDirectory = Environment.CurrentDirectory;
        private readonly string _directory = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());

        public SettingsManagerTests()
        {
            Directory.CreateDirectory(_directory);
            Environment.CurrentDirectory = _directory;
        }

        public void Dispose()
        {
            Environment.CurrentDirectory = _previousDirectory;
            Directory.Delete(_directory, true);
        }

        private static SettingsManager StartFresh()
        {
            // The constructor is not public, so reflection with nonPublic set to true builds a new
            // manager, apart from the singleton, and each one reads the file again.
            return (SettingsManager) Activator.CreateInstance(typeof(SettingsManager), true);
        }

        private static string[] Describe(GamepadSettings settings)
        {
            // Each state becomes one line: index, type, plugged-in flag, then index=value for each
            // button, with the enum cast to int.
            return settings.GamepadStates
                           .Select(s => string.Format("{0} {1} {2} {3}", s.Index, s.Type, s.PluggedIn,
                                                      string.Join(",", s.Mapping.Buttons.Select(b => b.Index + "=" + (int) b.Value))))
                           .ToArray();
        }

        [Fact]
        public void SavedSettingsAreWhatTheNextStartReadsAndWithoutAFileTheFallbackComes()
        {
            var fallback = StartFresh().GetCurrentGamepadSettings();
            // In the fallback each of the 14 buttons maps to its own number, from 1=1 up to 14=14.
            var buttons = string.Join(",", Enumerable.Range(1, 14).Select(i => i + "=" + i));
            Assert.Equal(new[]
            {
                "1 XINPUT True " + buttons, "2 XINPUT False " + buttons,
                "3 XINPUT False " + buttons, "4 XINPUT False " + buttons
            }, Describe(fallback));

            // Three fields of the third state are changed, so reading back the fallback could not
            // match what was saved.
            fallback.GamepadStates[2].PluggedIn = true;
            fallback.GamepadStates[2].Type = GamepadType.DINPUT;
            fallback.GamepadStates[2].Mapping.Buttons[0].Value = GamepadButtonType.BUTTON_C;
            var expected = Describe(fallback);
            // One manager saves and a different one reads, as a save and the next program start
            // would.
            Assert.True(StartFresh().SaveGamepadSettings(fallback));

            Assert.True(File.Exists(Path.Combine(_directory, "GamepadSettings.xml")));
            Assert.Equal(expected, Describe(StartFresh().GetCurrentGamepadSettings()));
        }
    }
}
