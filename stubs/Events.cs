// Stand-in for the host SDK's system event types, which cannot be had here: the monitor and trigger
// names the host sends with an event, and the parameters of the window-message events.
namespace Evritra.Modern.CoreTypes.Events.SystemEvent
{
    public class SystemEventConstants
    {
        public static readonly SystemEventConstants Get = new SystemEventConstants();

        public readonly string SystemEventMonitorName = "SystemEvent";
        public readonly string UserLoginTriggerName = "UserLogin";
    }
}

namespace Evritra.Modern.CoreTypes.Events.WindowMessage
{
    public class WindowMessageConstants
    {
        public static readonly WindowMessageConstants Get = new WindowMessageConstants();

        public readonly string WindowMessageMonitorName = "WindowMessage";
        public readonly string SessionChangeTriggerName = "SessionChange";
        public readonly string PowerBroadcastTriggerName = "PowerBroadcast";
    }

    public class SessionChangeEventReaction
    {
        public int WtsSessionValue { get; set; }
        public int SessionId { get; set; }
    }

    public class PowerBroadcastEventReaction
    {
        public int PbtValue { get; set; }
    }
}
