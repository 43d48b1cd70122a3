// Stand-in for the host SDK's plug-in utilities, which cannot be had here: the plug-in interface the
// host loads, the command mapper, the wrapper that dispatches requests and events to it, and the
// plug-in manager. Only the members the plug-in calls.
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Evritra.Modern.ImController.ImClient.Models;
using Evritra.Modern.Utilities;
using Evritra.Modern.Utilities.Services.Logging;

namespace Evritra.Modern.ImController.PluginUtilities
{
    public interface IPlugin
    {
        string HandleEvent(string eventReaction);

        string HandleAppRequest(string contractRequestXml, Func<string, bool> responseFunction, WaitHandle cancelEvent);
    }

    /// <summary>
    /// Keeps the request handlers by contract and command name, and the event handlers by monitor
    /// and trigger name.
    /// </summary>
    public class CommandMapper
    {
        private readonly Dictionary<string, Func<ContractRequest, Func<string, bool>, CancellationToken, Task<BrokerResponseTask>>> _requestHandlers =
            new Dictionary<string, Func<ContractRequest, Func<string, bool>, CancellationToken, Task<BrokerResponseTask>>>();
        private readonly Dictionary<string, Func<EventReaction, Task<EventResponse>>> _eventHandlers =
            new Dictionary<string, Func<EventReaction, Task<EventResponse>>>();

        public void RegisterRequestCommandHandler(string contractName, string commandName,
            Func<ContractRequest, Func<string, bool>, CancellationToken, Task<BrokerResponseTask>> handler)
        {
            _requestHandlers[contractName + "/" + commandName] = handler;
        }

        public void RegisterEventHandler(string monitorName, string triggerName, Func<EventReaction, Task<EventResponse>> handler)
        {
            _eventHandlers[monitorName + "/" + triggerName] = handler;
        }

        public Func<ContractRequest, Func<string, bool>, CancellationToken, Task<BrokerResponseTask>> GetRequestCommandHandler(string contractName, string commandName)
        {
            return Find(_requestHandlers, contractName + "/" + commandName);
        }

        public Func<EventReaction, Task<EventResponse>> GetEventHandler(string monitorName, string triggerName)
        {
            return Find(_eventHandlers, monitorName + "/" + triggerName);
        }

        private static T Find<T>(Dictionary<string, T> handlers, string name)
        {
            T handler;
            if (!handlers.TryGetValue(name, out handler))
            {
                throw new KeyNotFoundException("No handler is registered for " + name);
            }
            return handler;
        }
    }

    /// <summary>
    /// Turns the host's XML into calls of the mapped handlers and their answers back into XML. A
    /// request or event that finds no handler, or whose handler throws, gets an answer with no data.
    /// </summary>
    public class PluginEntryWrapper
    {
        private readonly CommandMapper _commandMapper;

        public PluginEntryWrapper(CommandMapper commandMapper)
        {
            _commandMapper = commandMapper;
        }

        public string HandleAppRequest(string contractRequestXml, Func<string, bool> responseFunction, WaitHandle cancelEvent)
        {
            BrokerResponseTask task;
            CancellationTokenSource cancellation = new CancellationTokenSource();
            RegisteredWaitHandle registration = cancelEvent == null ? null :
                ThreadPool.RegisterWaitForSingleObject(cancelEvent, (state, timedOut) => cancellation.Cancel(), null, Timeout.Infinite, true);
            try
            {
                ContractRequest request = Serializer.Deserialize<ContractRequest>(contractRequestXml);
                task = _commandMapper.GetRequestCommandHandler(request.Name, request.Command.Name)(request, responseFunction, cancellation.Token).Result;
            }
            catch (Exception ex)
            {
                Logger.Log(ex, "Contract request failed");
                task = new BrokerResponseTask { IsComplete = true, PercentageComplete = 100 };
            }
            registration?.Unregister(null);
            return Serializer.Serialize(task);
        }

        public string HandleEvent(string eventReaction)
        {
            EventResponse response;
            try
            {
                EventReaction reaction = Serializer.Deserialize<EventReaction>(eventReaction);
                if (PluginManager.GetInstance().EventPreference == PluginManager.PluginEventPreference.NeverGetEvents)
                {
                    throw new InvalidOperationException("The plug-in has opted out of events");
                }
                response = _commandMapper.GetEventHandler(reaction.Monitor, reaction.Trigger)(reaction).Result;
            }
            catch (Exception ex)
            {
                Logger.Log(ex, "Event failed");
                response = new EventResponse();
            }
            return Serializer.Serialize(response);
        }
    }

    /// <summary>
    /// One per process: the plug-in's name and whether it wants events.
    /// </summary>
    public class PluginManager
    {
        public enum PluginEventPreference { HighPriority, NeverGetEvents }

        private static readonly PluginManager _instance = new PluginManager();

        public string PluginName { get; private set; }

        public PluginEventPreference EventPreference { get; private set; }

        public static PluginManager GetInstance()
        {
            return _instance;
        }

        public void Setup(string pluginName)
        {
            PluginName = pluginName;
        }

        public void SetEventPreference(PluginEventPreference preference)
        {
            EventPreference = preference;
        }
    }
}
