/*
 * Keeps the gamepad configuration in memory behind one lazily created instance, loaded from
 * GamepadSettings.xml when that instance is built. A missing or unreadable file is replaced by
 * generated defaults of four XInput gamepads. Saving writes the file first and replaces the cached
 * copy only after the write succeeds. GetCurrentGamepadSettings returns the cached object itself,
 * not a copy, so callers share it.
 */
using System;
using System.IO;
using System.Xml;
using System.Collections.Generic;
using System.Xml.Serialization;
using DroidJoyServer.Enum;
using NLog;

namespace DroidJoyServer.Setting
{
    public class SettingsManager : ISettingsManager
    {
        private static SettingsManager _instance;
        /// <summary>
        /// A relative file name, so it resolves against the process's current directory for both
        /// reading and writing.
        /// </summary>
        private const string GamepadSettingsFileName = "GamepadSettings.xml";
        private static readonly Logger Logger = LogManager.GetCurrentClassLogger();

        private GamepadSettings _currentGamepadSettings;

        private SettingsManager()
        {
            // The file is read only here; later changes to it on disk are not seen by this
            // instance.
            _currentGamepadSettings = ReadGamepadSettings();
        }

        public static SettingsManager GetInstance()
        {
            if (_instance == null)
            {
                _instance = new SettingsManager();
            }

            return _instance;
        }

        /// <summary>
        /// Returns true after writing and caching. Any exception, such as no write permission,
        /// yields false with nothing logged and the cache left unchanged.
        /// </summary>
        public Boolean SaveGamepadSettings(GamepadSettings gamepadSettings)
        {
            try
            {
                // Uses the runtime type, so fields of a derived settings type are serialized as
                // well.
                var serializer = new XmlSerializer(gamepadSettings.GetType());

                using (var writer = XmlWriter.Create(GamepadSettingsFileName, new XmlWriterSettings
                {
                    Indent = true
                }))
                {
                    serializer.Serialize(writer, gamepadSettings);
                }

                _currentGamepadSettings = gamepadSettings;

                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        public GamepadSettings GetCurrentGamepadSettings()
        {
            return _currentGamepadSettings;
        }

        private GamepadSettings ReadGamepadSettings()
        {
            try
            {
                var serializer = new XmlSerializer(typeof(GamepadSettings));

                using (var reader = XmlReader.Create(GamepadSettingsFileName))
                {
                    return (GamepadSettings)serializer.Deserialize(reader);
                }
            }
            catch (Exception e)
            {
                Logger.Error(e);
                // Any read or parse error, including a missing file on first start, is logged and
                // replaced by defaults. Nothing is written back, so the file appears only after
                // the first successful save.
                return GetFallbackGamepadSettings();
            }
        }

        private GamepadSettings GetFallbackGamepadSettings()
        {
            var gamepadSettings = new GamepadSettings();

            gamepadSettings.GamepadStates = new List<GamepadState>();

            // i runs from 1 to 4, giving four gamepads indexed 1 to 4; only gamepad 1 starts
            // plugged in.
            for (var i = 1; i < 5; i++)
            {
                gamepadSettings.GamepadStates.Add(new GamepadState()
                {
                    Index = i,
                    Type = GamepadType.XINPUT,
                    PluggedIn = (i == 1),
                    Mapping = GetFallbackButtonMapping()
                });
            }

            return gamepadSettings;
        }

        private ButtonMapping GetFallbackButtonMapping()
        {
            var buttonMapping = new ButtonMapping();

            buttonMapping.Buttons = new List<Button>();

            // j runs from 1 to 14, making 14 buttons, each mapped to the GamepadButtonType whose
            // numeric value equals its index; for example, button 3 maps to (GamepadButtonType)3.
            // A new mapping is built for each gamepad, so no two gamepads share one.
            for (var j = 1; j < 15; j++)
            {
                buttonMapping.Buttons.Add(new Button()
                {
                    Index = j,
                    Value = (GamepadButtonType)j
                });
            }

            return buttonMapping;
        }
    }
}
