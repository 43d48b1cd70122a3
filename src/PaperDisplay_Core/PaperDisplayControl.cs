using System;
using System.Threading;
using Evritra.Modern.Contracts.PaperDisplay;
using Evritra.Modern.Utilities.Services.Logging;
using PaperDisplayDriver;

namespace PaperDisplay_Core
{
    /// <summary>
    /// Reads and changes the paper display through its driver. Every call reads the driver state
    /// anew; a new object has all flags false and manual mode 0 until it reads them.
    /// </summary>
    public class PaperDisplayControl
    {
        const string EVENT_NOTIFY_TO_UI = "SelnotraPaperDisplayStatusChanged_Event";
        const int MONITOR_POLL_MILLISECONDS = 500;
        private static readonly object DriverLock = new object();
        private static EventWaitHandle statusChangedEvent;

        public bool AutoSupported { get; private set; }
        public bool ManualSupported { get; private set; }
        public bool AutoStatus { get; private set; }
        public bool AutoPreferred { get; private set; }
        public int ManualMode { get; private set; }

        public void GetPaperDisplaySupportStatus()
        {
            DriverState state = DriverState.Read();
            AutoSupported = state.AutoSupported;
            ManualSupported = state.ManualSupported;
        }

        public void GetPaperDisplayStatus()
        {
            DriverState state = DriverState.Read();
            AutoStatus = state.AutoMode;
            AutoPreferred = state.AutoPreferred;
            ManualMode = state.ManualMode;
        }

        public bool SetAutoMode(bool on)
        {
            return Change(state => state.AutoSupported, state => state.AutoMode = on);
        }

        public bool SetAutoPreferredStatus(bool on)
        {
            return Change(state => state.AutoSupported, state => state.AutoPreferred = on);
        }

        public bool SetManualMode(int mode)
        {
            return Change(state => state.ManualSupported, state => state.ManualMode = mode);
        }

        public bool SaveModeList(SettingList list)
        {
            return Change(state => state.ManualSupported, state => state.ManualList = list);
        }

        /// <summary>
        /// The colour temperature must lie within the driver's lowest and highest value.
        /// </summary>
        public bool ChangeCT(int colorTemperature)
        {
            return Change(state => state.ManualSupported && colorTemperature >= state.MinColorTemperature && colorTemperature <= state.MaxColorTemperature,
                state => state.ColorTemperature = colorTemperature);
        }

        public SettingList GetManualModeList()
        {
            return DriverState.Read().ManualList;
        }

        public SettingList ResetManualMode()
        {
            lock (DriverLock)
            {
                DriverState state = DriverState.Read();
                state.ManualList = state.FactoryManualList;
                state.Write();
                return state.ManualList;
            }
        }

        public bool IsMultipleMonitorConnected()
        {
            return DriverState.Read().MonitorCount > 1;
        }

        /// <summary>
        /// The first call in a process creates the named status event and a background poll of the
        /// driver that sets it whenever auto mode, auto preferred, manual mode or colour
        /// temperature changes. Later calls do nothing.
        /// </summary>
        public void StartPaperDisplayMonitor()
        {
            lock (DriverLock)
            {
                if (statusChangedEvent != null)
                {
                    return;
                }
                statusChangedEvent = new EventWaitHandle(false, EventResetMode.AutoReset, EVENT_NOTIFY_TO_UI);
                new Thread(PollStatus) { IsBackground = true }.Start();
            }
        }

        private static void PollStatus()
        {
            string lastStatus = null;
            while (true)
            {
                try
                {
                    DriverState state = DriverState.Read();
                    string status = state.AutoMode + " " + state.AutoPreferred + " " + state.ManualMode + " " + state.ColorTemperature;
                    if (lastStatus != null && status != lastStatus)
                    {
                        statusChangedEvent.Set();
                    }
                    lastStatus = status;
                }
                catch (Exception ex)
                {
                    // A state file caught half written is read again at the next poll.
                    Logger.Log(ex, "Paper display status poll failed");
                }
                Thread.Sleep(MONITOR_POLL_MILLISECONDS);
            }
        }

        /// <summary>
        /// Reads the driver state, applies the change when it is allowed, and writes the state back.
        /// </summary>
        private static bool Change(Func<DriverState, bool> allowed, Action<DriverState> change)
        {
            lock (DriverLock)
            {
                DriverState state = DriverState.Read();
                if (!allowed(state))
                {
                    return false;
                }
                change(state);
                state.Write();
                return true;
            }
        }
    }
}
