/*
 * Turns incoming contract requests and system or window events, both passed as strings, into calls
 * on a single RequestResponder. The constructor configures logging, builds the responder, a
 * CommandMapper and a PluginEntryWrapper holding that mapper, then registers six request commands
 * under the paper display contract and three event handlers. The two public entry points only
 * forward to the wrapper, which resolves the target from the mapper's registrations. All
 * registrations are done inside the constructor, so they are in place before either entry point
 * can be called on the instance.
 */
using System;
using System.Threading;
using Evritra.Modern.ImController.PluginUtilities;
using Evritra.Modern.CoreTypes.Events.SystemEvent;
using Evritra.Modern.CoreTypes.Events.WindowMessage;
using Evritra.Modern.Contracts.PaperDisplay;
using Evritra.Modern.Utilities.Services.Logging;

namespace GarveLio
{
    public class PluginEntry : IPlugin
    {
        private readonly RequestResponder _requestResponder;
        private readonly CommandMapper _commandMapper;
        private readonly PluginEntryWrapper _pluginEntryWrapper;

        public PluginEntry()
        {
            // Logging is configured at trace severity and switched on before any other member is
            // constructed.
            Logger.Setup(Logger.LogSeverity.Trace, "EvritraPaperDisplay");
            Logger.IsLoggingEnabled = true;

            _requestResponder = new RequestResponder();
            _commandMapper = new CommandMapper();
            // The wrapper receives the same mapper that the registrations below fill, so its
            // dispatch sees every handler added after this line.
            _pluginEntryWrapper = new PluginEntryWrapper(_commandMapper);

            // 注册请求命令处理器
            _commandMapper.RegisterRequestCommandHandler(
                PaperDisplayContractConstants.Get.ContractName,
                PaperDisplayContractConstants.Get.CommandGetCapability,
                _requestResponder.GetCapability);

            // Every request registration uses the same contract name, so commands are
            // distinguished by the command constant alone, and all of them target the one
            // responder instance.
            _commandMapper.RegisterRequestCommandHandler(
                PaperDisplayContractConstants.Get.ContractName,
                PaperDisplayContractConstants.Get.CommandGetAutoPaperDisplay,
                _requestResponder.GetAutoPaperDisplaySetting);

            _commandMapper.RegisterRequestCommandHandler(
                PaperDisplayContractConstants.Get.ContractName,
                PaperDisplayContractConstants.Get.CommandGetPaperDisplaySettings,
                _requestResponder.GetAllSettings);

            _commandMapper.RegisterRequestCommandHandler(
                PaperDisplayContractConstants.Get.ContractName,
                PaperDisplayContractConstants.Get.CommandGetPaperDisplaySettingsOnSystemChange,
                _requestResponder.GetDisplaySettingsOnSystemChange);

            _commandMapper.RegisterRequestCommandHandler(
                PaperDisplayContractConstants.Get.ContractName,
                PaperDisplayContractConstants.Get.CommandSetPaperDisplaySettings,
                _requestResponder.HandleSetCommand);

            _commandMapper.RegisterRequestCommandHandler(
                PaperDisplayContractConstants.Get.ContractName,
                PaperDisplayContractConstants.Get.CommandResetManualPaperDisplay,
                _requestResponder.ResetManualMode);

            // 注册事件处理器
            _commandMapper.RegisterEventHandler(
                SystemEventConstants.Get.SystemEventMonitorName,
                SystemEventConstants.Get.UserLoginTriggerName,
                _requestResponder.OnSystemStart);

            // Session change and power broadcast come from the window-message monitor, whereas
            // login comes from the system-event monitor registered above.
            _commandMapper.RegisterEventHandler(
                WindowMessageConstants.Get.WindowMessageMonitorName,
                WindowMessageConstants.Get.SessionChangeTriggerName,
                _requestResponder.OnSessionChange);

            _commandMapper.RegisterEventHandler(
                WindowMessageConstants.Get.WindowMessageMonitorName,
                WindowMessageConstants.Get.PowerBroadcastTriggerName,
                _requestResponder.OnSleepResumeChange);
        }

        /// <summary>
        /// Event dispatch is by monitor and trigger name: user login reaches OnSystemStart, session
        /// change OnSessionChange, and power broadcast OnSleepResumeChange.
        /// </summary>
        public string HandleEvent(string eventReaction)
        {
            // The event reaction string is forwarded unchanged.
            return _pluginEntryWrapper.HandleEvent(eventReaction);
        }

        public string HandleAppRequest(string contractRequestXml, Func<string, bool> responseFunction, WaitHandle cancelEvent)
        {
            // The response callback and the cancellation wait handle are passed through untouched,
            // and the wrapper's string is returned as is.
            return _pluginEntryWrapper.HandleAppRequest(contractRequestXml, responseFunction, cancelEvent);
        }
    }
}
