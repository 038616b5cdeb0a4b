/*
 * Keeps one session per client address string, each bound to a gamepad model whose index no other
 * session uses. Adding picks the lowest free index, resets that gamepad and raises AddSession.
 * Removing closes the connection, resets the gamepad and raises RemoveSession. Add, remove and
 * count share one lock, and both events are raised while it is held.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using DroidJoyServer.Connection.Session.Model;
using DroidJoyServer.Connection.Wrapper;
using DroidJoyServer.Event;
using DroidJoyServer.Gamepad;
using DroidJoyServer.Gamepad.Model;
using DroidJoyServer.Util;

namespace DroidJoyServer.Connection.Session
{
    public class SessionManager
    {
        private static SessionManager _instance;

        private readonly IGamepadManager _gamepadManager;
        private readonly ConcurrentDictionary<string, SessionModel> _sessions = new ConcurrentDictionary<string, SessionModel>();
        private readonly object _lockObject = new object();

        public event EventHandler<SessionEventArgs> AddSession;
        public event EventHandler<SessionEventArgs> RemoveSession;

        private SessionManager(IGamepadManager gamepadManager)
        {
            _gamepadManager = gamepadManager;
        }

        /// <summary>
        /// The gamepad manager is used only on the first call; later calls return the first
        /// instance.
        /// </summary>
        public static SessionManager GetInstance(IGamepadManager gamepadManager)
        {
            return _instance ?? (_instance = new SessionManager(gamepadManager));
        }

        /// <summary>
        /// Returns false, and raises no event, when the address already has a session or no gamepad
        /// with a free index exists.
        /// </summary>
        public bool TryToAddSession(string address, IConnectionWrapper connectionWrapper)
        {
            lock (_lockObject)
            {
                bool isSessionAdded = false;
                if (!_sessions.ContainsKey(address))
                {
                    GamepadModel gamepadModel = GetNextFreeGamepadModel();

                    if (gamepadModel != null)
                    {
                        bool freeIndex = _sessions.All(x => x.Value.GamepadModel.Index != gamepadModel.Index);

                        if (freeIndex)
                        {
                            _sessions.TryAdd(address, new SessionModel(connectionWrapper, gamepadModel));
                            // The gamepad is reset and its axes set before AddSession subscribers
                            // see it.
                            ResetGamepadState(gamepadModel);
                            SetAxisValues(gamepadModel);
                            AddSession?.Invoke(this, new SessionEventArgs(gamepadModel, address));

                            isSessionAdded = true;
                        }
                    }
                }

                return isSessionAdded;
            }
        }

        /// <summary>
        /// Returns false when the address has no session. Exceptions from closing or resetting are
        /// swallowed, so RemoveSession is still raised and ConnectionManager can reopen its
        /// listeners.
        /// </summary>
        public bool TryToRemoveSession(string address)
        {
            lock (_lockObject)
            {
                SessionModel model;

                if (!_sessions.TryRemove(address, out model))
                {
                    if (!_sessions.TryRemove(address, out model))
                    {
                        return false;
                    }
                }

                try
                {
                    model.ConectionWrapper.Close();
                    model.GamepadModel.Gamepad.ResetAll();
                }
                catch (Exception)
                {
                }

                RemoveSession?.Invoke(this, new SessionEventArgs(model.GamepadModel, address));

                return true;
            }
        }

        /// <summary>
        /// Enumerating a ConcurrentDictionary while entries are removed does not throw; each
        /// TryToRemoveSession call re-enters the same lock.
        /// </summary>
        public void TryToRemoveAllSessions()
        {
            lock (_lockObject)
            {
                foreach(KeyValuePair<string, SessionModel> entry in _sessions)
                    TryToRemoveSession(entry.Key);
            }
        }

        /// <summary>
        /// Reads without the lock; returns null when the address has no session.
        /// </summary>
        public GamepadModel TryToGetGamepadModel(string address)
        {
            SessionModel model;
            if (!_sessions.TryGetValue(address, out model))
            {
                _sessions.TryGetValue(address, out model);
            }

            return model?.GamepadModel;
        }

        public int CountSessions()
        {
            lock (_lockObject)
            {
                return _sessions.Count();
            }
        }

        /// <summary>
        /// Example with a maximum of 4 and sessions on indexes 1 and 3: index 2 is looked up in the
        /// DInput list, then in the XInput list. If neither has it, index 4 is tried. Returns null
        /// when nothing matches.
        /// </summary>
        private GamepadModel GetNextFreeGamepadModel()
        {
            GamepadModel gamepadModel = null;

            for (uint index = 1; index <= AppUtil.GetMaxNumberOfGamepads(); index++)
            {
                bool freeIndex = !_sessions.Any(x => x.Value.GamepadModel.Index == index);

                if (freeIndex)
                {
                    gamepadModel = _gamepadManager.DInputGamepads.Find(model => model.Index == index);

                    if (gamepadModel == null)
                    {
                        gamepadModel = _gamepadManager.XInputGamepads.Find(model => model.Index == index);
                    }

                    if (gamepadModel != null)
                    {
                        break;
                    }
                }
            }

            return gamepadModel;
        }

        /// <summary>
        /// Gamepad types other than vJoy and vXbox are left unchanged.
        /// </summary>
        private void ResetGamepadState(GamepadModel gamepadModel)
        {
            switch (gamepadModel.GamepadType)
            {
                case DevType.vJoy:
                    gamepadModel.Gamepad.ResetVJD(gamepadModel.Id);
                    break;
                case DevType.vXbox:
                    gamepadModel.Gamepad.ResetController(gamepadModel.Id);
                    break;
            }
        }

        /// <summary>
        /// Sets X, Y, RX and RY to 50 and POV 1 to neutral on the model's device handle.
        /// </summary>
        private void SetAxisValues(GamepadModel gamepadModel)
        {
            gamepadModel.Gamepad.SetDevAxis(gamepadModel.DeviceHandle, AxisValuesUtils.X, 50);
            gamepadModel.Gamepad.SetDevAxis(gamepadModel.DeviceHandle, AxisValuesUtils.Y, 50);
            gamepadModel.Gamepad.SetDevAxis(gamepadModel.DeviceHandle, AxisValuesUtils.RX, 50);
            gamepadModel.Gamepad.SetDevAxis(gamepadModel.DeviceHandle, AxisValuesUtils.RY, 50);
            gamepadModel.Gamepad.SetDevPov(gamepadModel.DeviceHandle, 1, PovDirectionsUtils.NEUTRAL);
        }
    }
}
