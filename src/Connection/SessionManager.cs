/*
 * Tracks client sessions by address string. Each session pairs a connection wrapper with a
 * joystick from the manager's list whose id no other session currently holds. One shared instance
 * is built by the first GetInstance call that takes a manager; later calls return it and ignore
 * their argument, and the parameterless overload returns null until then. Adding a session resets
 * its device, sets its axes and raises VJoyAddSession. Removing one closes its socket and raises
 * VJoyRemoveSession.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using DroidJoyServer.Connection.Session;
using DroidJoyServer.Connection.Wrapper;
using DroidJoyServer.Events;
using DroidJoyServer.VJoyLogic;
using DroidJoyServer.VJoyLogic.VJoyContainer;

namespace DroidJoyServer.Connection.ProtocolHandler
{
    public class SessionManager
    {
        public event EventHandler<VJoyRemoveSessionEventArgs> VJoyRemoveSession;

        public event EventHandler<VJoyAddSessionEventArgs> VJoyAddSession;

        /// <summary>
        /// Shared instance, set only by the first GetInstance call that takes a manager.
        /// </summary>
        private static SessionManager instance;

        private readonly IVJoyManager vJoyManager;

        private SessionManager(IVJoyManager vJoyManager)
        {
            this.vJoyManager = vJoyManager;
        }

        public static SessionManager GetInstance(IVJoyManager vJoyManager)
        {
            if (instance != null)
            {
                return instance;
            }

            instance = new SessionManager(vJoyManager);

            return instance;
        }

        public static SessionManager GetInstance()
        {
            return instance;
        }

        private readonly ConcurrentDictionary<string, SessionObject> sessions = new ConcurrentDictionary<string, SessionObject>();

        /// <summary>
        /// Returns true both when the address already has a session (nothing changes) and when a
        /// free joystick was assigned. Returns false when every joystick is taken or the list is
        /// empty.
        /// </summary>
        public bool TryToAddSession(string address, IConnectionWrapper socket)
        {
            if (sessions.ContainsKey(address))
            {
                return true;
            }

            foreach (var joystick in vJoyManager.Joysticks)
            {
                // A joystick is free only if no current session holds its id, so this is a scan of
                // all sessions for each joystick.
                if (sessions.All(x => x.Value.VJoyModel.Id != joystick.Id))
                {
                    sessions.TryAdd(address, new SessionObject(socket, joystick));

                    // The reset comes before the axes are set, so the fixed starting values below
                    // are not cleared by it.
                    joystick.Joystick.ResetVJD((uint)joystick.Id);

                    initAxisValues(joystick);

                    if (VJoyAddSession != null)
                    {
                        VJoyAddSession(this, new VJoyAddSessionEventArgs(joystick, address));
                    }

                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Removes each client at index availableDevices or higher: with 5 clients and 3 devices,
        /// indices 3 and 4 go. With 0, every client goes.
        /// </summary>
        public void TryToRemoveSessions(List<string> clientsList, int availableDevices)
        {
            for (var i = 0; i < clientsList.Count; i++)
            {
                if (i > availableDevices - 1)
                {
                    TryToRemoveSession(clientsList[i]);
                }
            }
        }

        public bool TryToRemoveSession(string address)
        {
            SessionObject sessionObject;

            // An unknown address returns false and closes nothing.
            if (!sessions.TryRemove(address, out sessionObject) && !sessions.TryRemove(address, out sessionObject))
            {
                return false;
            }

            sessionObject.SocketObject.Close();

            if (VJoyRemoveSession != null)
            {
                VJoyRemoveSession(this, new VJoyRemoveSessionEventArgs(sessionObject.VJoyModel, address));
            }

            return true;
        }

        /// <summary>
        /// Returns null for an address without a session.
        /// </summary>
        public VJoyModel TryToGetVJoyModel(string address)
        {
            SessionObject sessionObject;

            if (!sessions.TryGetValue(address, out sessionObject))
            {
                sessions.TryGetValue(address, out sessionObject);
            }

            if (sessionObject == null)
            {
                return null;
            }

            return sessionObject.VJoyModel;
        }

        public int CountSessions()
        {
            return sessions.Count();
        }

        /// <summary>
        /// Sets the four axes to the same fixed value and the first continuous POV to -1.
        /// </summary>
        private void initAxisValues(VJoyModel joystick)
        {
            joystick.Joystick.SetAxis(16384, (uint)joystick.Id, HID_USAGES.HID_USAGE_RX);
            joystick.Joystick.SetAxis(16384, (uint)joystick.Id, HID_USAGES.HID_USAGE_RY);
            joystick.Joystick.SetAxis(16384, (uint)joystick.Id, HID_USAGES.HID_USAGE_X);
            joystick.Joystick.SetAxis(16384, (uint)joystick.Id, HID_USAGES.HID_USAGE_Y);
            joystick.Joystick.SetContPov(-1, (uint)joystick.Id, 1);
        }
    }
}
