/*
 * Answers paper-display contract requests and system events for a plugin host, turning each
 * request into a serialized ContractResponse wrapped in a BrokerResponseTask, or into an
 * EventResponse. Every handler creates its own PaperDisplayControl and asks it for support, status
 * or a change, then packs the results into Setting or Capability lists that Serializer turns into
 * the response data string. The only state shared across calls is the keep-alive flag, which makes
 * most responses ask the host to keep the plugin for int.MaxValue minutes. The capability and
 * settings reads also start the paper display monitor when a process named "settings" is running,
 * and the session, resume and start events start it when the hardware supports either mode.
 * GetDisplaySettingsOnSystemChange is the one long-running handler: it blocks and pushes an
 * intermediate settings snapshot each time a named status event fires, until its duration elapses
 * or the broker cancels.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using Evritra.Modern.Utilities.Services.Logging;
using Evritra.Modern.Utilities.Services;
using Evritra.Modern.ImController.ImClient.Models;
using Evritra.Modern.Contracts.PaperDisplay;
using Evritra.Modern.Utilities;
using System.Diagnostics;
using Evritra.Modern.ImController.PluginUtilities;
using PaperDisplay_Core;
using Evritra.Modern.CoreTypes.Events.WindowMessage;
using System.Configuration;
using System.Threading;

namespace GarveLio
{
    /// <summary>
    /// Responsible to create ContractResponse for the GetImCommandRequest. 
    /// </summary>
    internal class RequestResponder
    {
        /// <summary>
        /// Read by every handler that sets KeepAliveMinutes. Nothing in this class assigns it after
        /// initialisation, so with its initial true value the keep-alive branches run whenever
        /// their other conditions hold.
        /// </summary>
        private bool bKeepAliveMinutesEnabled = true;
        /// <summary>
        /// Name of the system-wide event that GetDisplaySettingsOnSystemChange opens with
        /// OpenExisting, so an event with exactly this name must already exist when that handler
        /// runs. Each signal on it triggers one intermediate settings response.
        /// </summary>
        const string EVENT_NOTIFY_TO_UI = "SelnotraPaperDisplayStatusChanged_Event";
        const string LOCATION_TASK_INITALIZATION_COMPLETED = "Global\\{7B81E740-96C5-490E-A4FC-E63EB13F91BD}";
        [DllImport("kernel32.dll")]
        static extern IntPtr CreateEvent(IntPtr lpEventAttributes, bool bManualReset,
        bool bInitialState, string lpName);
        [DllImport("coredll.dll", SetLastError = true)]
        public static extern int WaitForSingleObject(IntPtr Handle, int Wait);
        [DllImport("kernel32.dll", SetLastError = true)]
        [return: MarshalAs(UnmanagedType.Bool)]
        static extern bool CloseHandle(IntPtr hHandle);
        /// <summary>
        /// Registers this class's namespace with the PluginManager singleton each time an instance
        /// is built, before any handler is called on it.
        /// </summary>
        public RequestResponder()
        {
            PluginManager.GetInstance().Setup(this.GetType().Namespace);
        }

        /// <summary>
        /// Walks every running process and returns true at the first whose lowercased name equals
        /// "settings", so "Settings" matches as well. ProcessName has no file extension, which is
        /// why no ".exe" appears here. It returns false when nothing matches, and the read handlers
        /// then skip starting the monitor.
        /// </summary>
        private bool IsSettingsAppRunning()
        {
            Process[] processes = Process.GetProcesses();

            foreach (Process process in processes)
            {
                if (process.ProcessName.ToLower() == "settings")
                { return true; }
            }
            return false;
        }

        /// <summary>
        /// Applies each setting in the request in list order, then saves the manual list if one is
        /// present, and reports a single ErrorCode for the whole batch.
        /// </summary>
        public async Task<BrokerResponseTask> HandleSetCommand(ContractRequest request, Func<string, bool> intermediateResponseFunction,
            System.Threading.CancellationToken cancellationToken)
        {
            Logger.Log(Logger.LogSeverity.Information, "HandleSetCommand Entry");

            // Starts as NoError and is only ever changed to Failed. A failing item does not stop
            // later items, and a later success does not clear the failure, so one failure among
            // four items still reports "Failed".
            ErrorType result = ErrorType.NoError;

            PaperDisplaySettingsRequest preq = Serializer.Deserialize<PaperDisplaySettingsRequest>(request.Command.Parameter);

            PaperDisplayControl control = new PaperDisplayControl();

            // A null SettingList skips every individual setting. Items whose key matches none of
            // the four constants below are passed over without any error.
            if (preq.SettingList != null)
            {
                foreach (Setting setting in preq.SettingList.Items)
                {
                    if (setting.key == PaperDisplayContractConstants.Get.ValAutoMode)
                    {
                        // Enum.Parse matches the text against OnOffEnum member names, so "OnCT"
                        // gives true and any other member name gives false. Text that names no
                        // member throws, and with no catch in this method the exception leaves the
                        // handler before any response is built.
                        bool autoMode = (OnOffEnum)Enum.Parse(typeof(OnOffEnum), setting.value) == OnOffEnum.OnCT;

                        Logger.Log(Logger.LogSeverity.Information, "AutoMode change request. Set to " + setting.value);
                        if (control.SetAutoMode(autoMode) == false)
                        {
                            Logger.Log(Logger.LogSeverity.Error, "AutoMode change FAIL.");
                            result = ErrorType.Failed;
                        }
                    }

                    if (setting.key == PaperDisplayContractConstants.Get.ValManualMode)
                    {
                        // Convert.ToInt32 turns "3" into 3. Non-numeric text throws a
                        // FormatException out of the handler, so the items after it are not
                        // applied.
                        int manualMode = Convert.ToInt32(setting.value);

                        Logger.Log(Logger.LogSeverity.Information, "ManualMode change request. Set to " + setting.value);
                        if (control.SetManualMode(manualMode) == false)
                        {
                            Logger.Log(Logger.LogSeverity.Error, "ManualMode change FAIL.");
                            result = ErrorType.Failed;
                        }
                    }

                    if (setting.key == PaperDisplayContractConstants.Get.ValAutoPreferred)
                    {
                        Logger.Log(Logger.LogSeverity.Information, "AutoPreferred change request. Set to " + setting.value);

                        // Uses the same parsing rule as auto mode: only the member name OnCT sets
                        // the preference on.
                        bool autoPreferred = (OnOffEnum)Enum.Parse(typeof(OnOffEnum), setting.value) == OnOffEnum.OnCT;
                        if (control.SetAutoPreferredStatus(autoPreferred) == false)
                        {
                            Logger.Log(Logger.LogSeverity.Error, "AutoPreferred change FAIL.");
                            result = ErrorType.Failed;
                        }
                    }
                    if (setting.key == PaperDisplayContractConstants.Get.ValManualCT)
                    {
                        Logger.Log(Logger.LogSeverity.Information, "CT change. Set to " + setting.value);
                        // The value goes through the same integer conversion as manual mode, with
                        // the same failure on non-numeric text.
                        if (control.ChangeCT(Convert.ToInt32(setting.value)) == false)
                        {
                            Logger.Log(Logger.LogSeverity.Error, "CT change FAIL.");
                            result = ErrorType.Failed;
                        }
                    }
                }
            }

            // The manual list is saved after all individual settings, so those are applied first.
            // A false return marks the batch failed but does not undo the changes already made.
            if (preq.ManualList != null)
            {
                if (control.SaveModeList(preq.ManualList) == false)
                {
                    result = ErrorType.Failed;
                }
            }

            // Update response
            CommonResponse resp = new CommonResponse();
            // The caller receives the enum member's name as text, such as "NoError" or "Failed".
            resp.ErrorCode = result.ToString();

            ContractResponse response = new ContractResponse();
            response.ContractVersion = PaperDisplayContractConstants.Get.ContractVersion;
            response.Response = new ResponseData();
            response.Response.Data = Serializer.Serialize<CommonResponse>(resp);
            response.Response.DataType = PaperDisplayContractConstants.Get.DataTypeCommonResponse;

            BrokerResponseTask task = new BrokerResponseTask();
            task.ContractResponse = response;
            task.IsComplete = true;
            task.PercentageComplete = 100;

            // Unlike the read handlers, the set path requests keep-alive without starting the
            // monitor.
            if (bKeepAliveMinutesEnabled)
            {
                task.KeepAliveMinutes = int.MaxValue;
            }

            Logger.Log(Logger.LogSeverity.Information, "HandleSetCommand Exit");
            return task;
        }


        /// <summary>
        /// Reports three capabilities: overall support, auto mode and manual mode. Each value is
        /// "True" or "False", as produced by bool.ToString.
        /// </summary>
        public async System.Threading.Tasks.Task<BrokerResponseTask> GetCapability(ContractRequest request, Func<string, bool> intermediateResponseFunction,
           System.Threading.CancellationToken cancellationToken)
        {
            Logger.Log(Logger.LogSeverity.Information, "GetCapability Entry");

            CapabilityList list = new CapabilityList();
            PaperDisplayControl control = new PaperDisplayControl();
            Capability item = new Capability();

            item.key = PaperDisplayContractConstants.Get.ValSupported;

            // Has to run before AutoSupported and ManualSupported are read, because this call
            // fills those properties on the fresh control.
            control.GetPaperDisplaySupportStatus();

            Logger.Log(Logger.LogSeverity.Information, "AutoMode:" + control.AutoSupported + " " + "ManualMode:" + control.ManualSupported);

            // Example: with AutoSupported false and ManualSupported true, the list becomes
            // Supported "True", AutoMode "False", ManualMode "True".
            if (control.AutoSupported == true || control.ManualSupported == true)
            {
                item.value = true.ToString();
            }
            else
            {
                item.value = false.ToString();
            }
            list.Items.Add(item);

            // A new instance is created for each entry. Reusing the earlier object would leave
            // every list entry pointing at the same item, which would hold only the last key and
            // value.
            item = new Capability();
            item.key = PaperDisplayContractConstants.Get.ValAutoMode;

            if (control.AutoSupported)
            { item.value = true.ToString(); }
            else
            { item.value = false.ToString(); }

            list.Items.Add(item);

            item = new Capability();
            item.key = PaperDisplayContractConstants.Get.ValManualMode;

            if (control.ManualSupported)
            { item.value = true.ToString(); }
            else
            { item.value = false.ToString(); }

            list.Items.Add(item);

            //Create Response
            CapabilityResponse presponse = new CapabilityResponse();
            presponse.List = list;

            ContractResponse response = new ContractResponse();
            response.ContractVersion = PaperDisplayContractConstants.Get.ContractVersion;
            response.Response = new ResponseData();
            response.Response.Data = Serializer.Serialize<CapabilityResponse>(presponse);
            response.Response.DataType = PaperDisplayContractConstants.Get.DataTypeCapabilityResponse;

            BrokerResponseTask task = new BrokerResponseTask();
            task.ContractResponse = response;
            task.IsComplete = true;
            task.PercentageComplete = 100;

            // KeepAliveMinutes stays unset unless the settings process is running, either mode is
            // supported and the flag holds. Only then does the monitor start and the plugin ask
            // for high-priority events.
            if (IsSettingsAppRunning())
            {
                // start monitor only if driver is installed with auto or manual paper display
                if (control.ManualSupported == true || control.AutoSupported == true)
                {
                    if (bKeepAliveMinutesEnabled)
                    {
                        control.StartPaperDisplayMonitor();
                        task.KeepAliveMinutes = int.MaxValue;
                        PluginManager.GetInstance().SetEventPreference(PluginManager.PluginEventPreference.HighPriority);
                    }
                }
            }

            Logger.Log(Logger.LogSeverity.Information, "GetCapability Exit");
            return task;
        }
        /// <summary>
        /// Reports the current auto, auto-preferred and manual values, each with a support-based
        /// error code, together with the manual mode list.
        /// </summary>
        public async System.Threading.Tasks.Task<BrokerResponseTask> GetAutoPaperDisplaySetting(ContractRequest request, Func<string, bool> intermediateResponseFunction,
             System.Threading.CancellationToken cancellationToken)
        {
            Logger.Log(Logger.LogSeverity.Information, "GetAutoPaperDisplay Entry");

            PaperDisplaySettingsResponse resp = new PaperDisplaySettingsResponse();

            PaperDisplayControl control = new PaperDisplayControl();

            control.GetPaperDisplaySupportStatus();

            // Status is read only on capable hardware. Otherwise AutoStatus, AutoPreferred and
            // ManualMode keep whatever values a fresh control holds, and the items below are sent
            // with those values.
            if (control.ManualSupported || control.AutoSupported)
            {
                control.GetPaperDisplayStatus();
            }
            Logger.Log(Logger.LogSeverity.Information, "AutoModeSupport: " + control.AutoSupported + Environment.NewLine
                                                      + " AutoMode:" + control.AutoStatus + Environment.NewLine
                                                      + " AutoPreferred:" + control.AutoPreferred + Environment.NewLine
                                                      + " ManualMode: " + control.ManualMode);

            SettingList slist = new SettingList();

            Setting item = new Setting();
            item.key = PaperDisplayContractConstants.Get.ValAutoMode;
            item.value = control.AutoStatus ? OnOffEnum.OnCT.ToString() : OnOffEnum.OffCT.ToString();
            // An unsupported auto mode still sends a value but marks it InvalidValue, so the
            // caller can tell it apart from a real setting.
            item.errorCode = control.AutoSupported ? ErrorType.NoError.ToString() : ErrorType.InvalidValue.ToString();
            // Each item queries the control separately. When IsMultipleMonitorConnected returns
            // true the item's enabled field is "False", otherwise "True". The AutoPreferred item
            // below gets no enabled field at all.
            item.enabled = control.IsMultipleMonitorConnected() ? false.ToString() : true.ToString();
            slist.Items.Add(item);

            item = new Setting();
            item.key = PaperDisplayContractConstants.Get.ValAutoPreferred;
            item.value = control.AutoPreferred ? OnOffEnum.OnCT.ToString() : OnOffEnum.OffCT.ToString();
            item.errorCode = ErrorType.NoError.ToString();
            slist.Items.Add(item);

            item = new Setting();
            item.key = PaperDisplayContractConstants.Get.ValManualMode;
            item.value = control.ManualMode.ToString();
            // Manual mode is flagged the same way as auto mode, from ManualSupported.
            // AutoPreferred, above, is always NoError.
            item.errorCode = control.ManualSupported ? ErrorType.NoError.ToString() : ErrorType.InvalidValue.ToString();
            item.enabled = control.IsMultipleMonitorConnected() ? false.ToString() : true.ToString();
            slist.Items.Add(item);

            resp.SettingList = slist;
            // The manual list is fetched even when neither mode is supported.
            resp.ManualList = control.GetManualModeList();

            ContractResponse response = new ContractResponse();
            response.ContractVersion = PaperDisplayContractConstants.Get.ContractVersion;
            response.Response = new ResponseData();
            response.Response.Data = Serializer.Serialize<PaperDisplaySettingsResponse>(resp);
            response.Response.DataType = PaperDisplayContractConstants.Get.DataTypePaperDisplayResponse;

            BrokerResponseTask task = new BrokerResponseTask();
            task.ContractResponse = response;
            task.IsComplete = true;
            task.PercentageComplete = 100;

            // Follows the same monitor-start rule as GetCapability: the settings process must be
            // running, a mode must be supported and the flag must be set.
            if (IsSettingsAppRunning())
            {
                // start monitor only if driver is installed with auto or manual paper display
                if ((control.ManualSupported == true || control.AutoSupported == true))
                {
                    if (bKeepAliveMinutesEnabled)
                    {
                        control.StartPaperDisplayMonitor();
                        task.KeepAliveMinutes = int.MaxValue;
                        PluginManager.GetInstance().SetEventPreference(PluginManager.PluginEventPreference.HighPriority);
                    }
                }
            }
            Logger.Log(Logger.LogSeverity.Information, "GetAutoPaperDisplay Exit");
            return task;
        }

        /// <summary>
        /// Builds the settings snapshot used by GetAllSettings and by every non-error response in
        /// GetDisplaySettingsOnSystemChange. Unlike GetAutoPaperDisplaySetting, it reads status
        /// without checking support first, reports NoError for every item and orders the items
        /// AutoMode, ManualMode, AutoPreferred.
        /// </summary>
        ContractResponse CreateResponseForGetRequest()
        {
            PaperDisplaySettingsResponse resp = new PaperDisplaySettingsResponse();

            PaperDisplayControl control = new PaperDisplayControl();
            control.GetPaperDisplayStatus();

            Logger.Log(Logger.LogSeverity.Information, "AutoMode:" + control.AutoStatus + " " + "ManualMode:" + control.ManualMode + " " + "AutoPreferred:" + control.AutoPreferred);

            SettingList slist = new SettingList();

            Setting item = new Setting();
            item.key = PaperDisplayContractConstants.Get.ValAutoMode;
            item.value = control.AutoStatus ? OnOffEnum.OnCT.ToString() : OnOffEnum.OffCT.ToString();
            item.errorCode = ErrorType.NoError.ToString();
            item.enabled = control.IsMultipleMonitorConnected() ? false.ToString() : true.ToString();
            slist.Items.Add(item);

            item = new Setting();
            item.key = PaperDisplayContractConstants.Get.ValManualMode;
            item.value = control.ManualMode.ToString();
            item.errorCode = ErrorType.NoError.ToString();
            item.enabled = control.IsMultipleMonitorConnected() ? false.ToString() : true.ToString();
            slist.Items.Add(item);

            item = new Setting();
            item.key = PaperDisplayContractConstants.Get.ValAutoPreferred;
            item.value = control.AutoPreferred ? OnOffEnum.OnCT.ToString() : OnOffEnum.OffCT.ToString();
            item.errorCode = ErrorType.NoError.ToString();
            slist.Items.Add(item);

            resp.SettingList = slist;
            resp.ManualList = control.GetManualModeList();

            ContractResponse response = new ContractResponse();
            response.ContractVersion = PaperDisplayContractConstants.Get.ContractVersion;
            response.Response = new ResponseData();
            response.Response.Data = Serializer.Serialize<PaperDisplaySettingsResponse>(resp);
            response.Response.DataType = PaperDisplayContractConstants.Get.DataTypePaperDisplayResponse;
            return response;
        }

        /// <summary>
        /// Returns the current snapshot as an already completed task. It never starts the monitor.
        /// </summary>
        public async Task<BrokerResponseTask> GetAllSettings(ContractRequest request, Func<string, bool> intermediateResponseFunction,
            System.Threading.CancellationToken cancellationToken)
        {
            Logger.Log(Logger.LogSeverity.Information, "GetAllSettings Entry");

            BrokerResponseTask task = new BrokerResponseTask();
            task.ContractResponse = CreateResponseForGetRequest();
            task.IsComplete = true;
            task.PercentageComplete = 100;

            if (bKeepAliveMinutesEnabled)
            {
                task.KeepAliveMinutes = int.MaxValue;
            }
            Logger.Log(Logger.LogSeverity.Information, "GetAllSettings Exit");
            return task;
        }
        /// <summary>
        /// Resets through control.ResetManualMode and returns that call's result as ManualList
        /// alongside an empty SettingList, so the caller gets only the manual list back.
        /// </summary>
        public async Task<BrokerResponseTask> ResetManualMode(ContractRequest request, Func<string, bool> intermediateResponseFunction,
            System.Threading.CancellationToken cancellationToken)
        {
            Logger.Log(Logger.LogSeverity.Information, "ResetManualMode Entry");

            PaperDisplaySettingsResponse resp = new PaperDisplaySettingsResponse();

            PaperDisplayControl control = new PaperDisplayControl();

            SettingList slist = new SettingList();

            resp.SettingList = slist;
            resp.ManualList = control.ResetManualMode();

            ContractResponse response = new ContractResponse();
            response.ContractVersion = PaperDisplayContractConstants.Get.ContractVersion;
            response.Response = new ResponseData();
            response.Response.Data = Serializer.Serialize<PaperDisplaySettingsResponse>(resp);
            response.Response.DataType = PaperDisplayContractConstants.Get.DataTypePaperDisplayResponse;

            BrokerResponseTask task = new BrokerResponseTask();
            task.ContractResponse = response;
            task.IsComplete = true;
            task.PercentageComplete = 100;

            if (bKeepAliveMinutesEnabled)
            {
                task.KeepAliveMinutes = int.MaxValue;
            }
            Logger.Log(Logger.LogSeverity.Information, "ResetManualMode Exit");
            return task;
        }

        /// <summary>
        /// Runs synchronously on the calling thread and only wraps the result with Task.FromResult
        /// at the end, so the caller is blocked for up to the requested duration.
        /// </summary>
        public Task<BrokerResponseTask> GetDisplaySettingsOnSystemChange(ContractRequest request, Func<string, bool> intermediateResponseFunction,
            System.Threading.CancellationToken cancellationToken)
        {
            // Set before anything else, so the error path and the already-cancelled path also
            // request keep-alive.
            BrokerResponseTask task = new BrokerResponseTask();
            task.KeepAliveMinutes = int.MaxValue;

            // If cancellation was already requested on entry, the task is returned with only
            // KeepAliveMinutes assigned here, and no ContractResponse or completion fields are
            // set.
            if (!cancellationToken.IsCancellationRequested)
            {
                EventWaitHandle statusChangedEvent = null;
                CancellationTokenSource timerCancellationTokenSource = null;
                try
                {
                    PaperDisplaySettingsRequest preq = Serializer.Deserialize<PaperDisplaySettingsRequest>(request.Command.Parameter);

                    // With no settings in the request, nothing waits: the current snapshot comes
                    // back at once, marked complete.
                    if (preq.SettingList != null && preq.SettingList.Items.Count != 0)
                    {
                        TimeSpan duration;

                        // Find returns null when no item carries the duration key, and reading
                        // .value then throws. That case and an unparseable span both end in the
                        // catch below, which produces the empty-data response. Example: "00:05:00"
                        // parses to five minutes.
                        if (!(TimeSpan.TryParse((preq.SettingList.Items.Find(i => i.key == PaperDisplayContractConstants.Get.ValIntermediateDuration).value), out duration)))
                        {
                            throw new ArgumentNullException();
                        }
                        // OpenExisting throws when no event with that name exists, which also ends
                        // in the empty-data response.
                        statusChangedEvent = EventWaitHandle.OpenExisting(EVENT_NOTIFY_TO_UI);

                        if (statusChangedEvent == null)
                        {
                            throw new Exception();
                        }
                        // The source cancels itself once the duration elapses, which signals the
                        // third handle. With "00:05:00" the loop ends after about five minutes of
                        // waiting.
                        timerCancellationTokenSource = new CancellationTokenSource(duration);
                        // The order of the handles decides their indexes. WaitAny reports the
                        // lowest signalled index, so broker cancellation (0) takes precedence over
                        // a status change (1), and a status change takes precedence over expiry
                        // (2).
                        WaitHandle[] waitHandles = new WaitHandle[3] { cancellationToken.WaitHandle, statusChangedEvent, timerCancellationTokenSource.Token.WaitHandle };
                        while (true)
                        {
                            // WaitAny returns the index of the signalled handle: 0 when the broker
                            // cancels, 1 when the status event fires, 2 when the duration timer
                            // expires. It returns 0x102 (WaitHandle.WaitTimeout, 258) after 60000
                            // ms with nothing signalled, and the loop then waits again.
                            int waitResult = WaitHandle.WaitAny(waitHandles, 60000);
                            if (waitResult == 0)
                            {
                                // Broker cancellation is sent through the catch, so the final
                                // response carries empty data rather than a snapshot.
                                throw new Exception();
                            }
                            else if (waitResult == 1)
                            {
                                // Each signal sends a fresh snapshot through the callback, marked
                                // incomplete at 0 percent. The same task object is reused and
                                // later overwritten for the final response.
                                task.ContractResponse = CreateResponseForGetRequest();
                                task.IsComplete = false;
                                task.PercentageComplete = 0;
                                // When the callback returns false, the wait stops and the catch
                                // produces the empty-data response.
                                if (!intermediateResponseFunction(Serializer.Serialize<BrokerResponseTask>(task)))
                                {
                                    throw new Exception();
                                }
                            }
                            else if (waitResult == 2)
                            {
                                break;
                            }
                        }
                        // After the duration expires, one last snapshot is returned, marked
                        // complete.
                        task.ContractResponse = CreateResponseForGetRequest();
                        task.IsComplete = true;
                        task.PercentageComplete = 100;
                    }
                    else
                    {
                        task.ContractResponse = CreateResponseForGetRequest();
                        task.IsComplete = true;
                        task.PercentageComplete = 100;
                    }
                }
                catch (Exception ex)
                {
                    // Every failure path produces the same shape: the contract version and data
                    // type are set, Data is an empty string, and the task is complete at 100
                    // percent. The exception itself reaches only the log.
                    Logger.Log(ex, "Exception during Intermediate reponse request");
                    task.ContractResponse = new ContractResponse
                    {
                        ContractVersion = PaperDisplayContractConstants.Get.ContractVersion,
                        Response = new ResponseData
                        {
                            Data = string.Empty, DataType = PaperDisplayContractConstants.Get.DataTypePaperDisplayResponse
                        }
                    };
                    task.IsComplete = true;
                    task.PercentageComplete = 100;
                }
                finally
                {
                    // Both objects are disposed on every path. The null-conditional calls cover
                    // the case where an earlier step threw before one of them was created.
                    statusChangedEvent?.Dispose();
                    timerCancellationTokenSource?.Dispose();
                }
            }
            return Task.FromResult(task);
        }

        /// <summary>
        /// Creates a fresh control only to start the monitor, and keeps nothing else from it.
        /// </summary>
        private void StartMonitorAfterLocationTask()
        {
            PaperDisplayControl control = new PaperDisplayControl();
            control.StartPaperDisplayMonitor();
        }

        /// <summary>
        /// Checks support and, as a side effect, sets the plugin's event preference: HighPriority
        /// when either mode is supported, NeverGetEvents otherwise. The boolean it returns matches
        /// that choice.
        /// </summary>
        private bool IsPaperDisplayCapable()
        {
            PaperDisplayControl control = new PaperDisplayControl();
            control.GetPaperDisplaySupportStatus();
            if (control.AutoSupported || control.ManualSupported)
            {
                PluginManager.GetInstance().SetEventPreference(PluginManager.PluginEventPreference.HighPriority);
                return true;
            }
            PluginManager.GetInstance().SetEventPreference(PluginManager.PluginEventPreference.NeverGetEvents);
            return false;
        }
        public async Task<EventResponse> OnSessionChange(EventReaction reaction)
        {
            Logger.Log(Logger.LogSeverity.Information, "OnSessionChangeEvent Handling Called");
            bool NeedKeepAlive = false;
            try
            {
                // Called before the parameter is parsed, so the event preference and the
                // keep-alive decision stand even if deserialization throws afterwards.
                NeedKeepAlive = IsPaperDisplayCapable();
                SessionChangeEventReaction sc_reaction = Serializer.Deserialize<SessionChangeEventReaction>(reaction.Parameter);
                int sessionChange = sc_reaction.WtsSessionValue;

                // Only session values 1 and 5 lead to a monitor start, and only for a non-zero
                // session id on capable hardware. Every other value just returns the response.
                if (sessionChange == 1 || sessionChange == 5)
                {
                    // The single & evaluates both operands; with two bools the result is the same
                    // as with &&.
                    if (sc_reaction.SessionId != 0 & NeedKeepAlive)
                    {
                        StartMonitorAfterLocationTask();
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.Log(ex, "Exception during handling session change event");
            }

            EventResponse response = new EventResponse
            {
                Data = String.Empty
            };

            // Data is always empty. Keep-alive is requested only when the hardware is capable and
            // is left unset otherwise, even if the event parameter failed to parse.
            if (bKeepAliveMinutesEnabled & NeedKeepAlive)
            {
                response.KeepAliveMinutes = Int32.MaxValue;
            }
            Logger.Log(Logger.LogSeverity.Information, "OnSessionChangeEvent Handling End");
            return response;
        }
        public async Task<EventResponse> OnSleepResumeChange(EventReaction reaction)
        {
            Logger.Log(Logger.LogSeverity.Information, "OnSleepResumeEvent Handling Called");
            bool NeedKeepAlive = false;
            try
            {
                // Runs before the parameter is parsed, for the same reason as in the session
                // handler.
                NeedKeepAlive = IsPaperDisplayCapable();

                PowerBroadcastEventReaction pc_reaction = Serializer.Deserialize<PowerBroadcastEventReaction>(reaction.Parameter);

                // Only PbtValue 18 starts the monitor, and only on capable hardware. Any other
                // value still returns a keep-alive response when the hardware is capable.
                if (pc_reaction.PbtValue == 18 & NeedKeepAlive)
                {
                    StartMonitorAfterLocationTask();
                }
            }
            catch (Exception ex)
            {
                Logger.Log(ex, "Exception during handling on sleep resume event");
            }

            EventResponse response = new EventResponse
            {
                Data = String.Empty
            };

            if (bKeepAliveMinutesEnabled & NeedKeepAlive)
            {
                response.KeepAliveMinutes = Int32.MaxValue;
            }
            Logger.Log(Logger.LogSeverity.Information, "OnSleepResumeEvent Handling End");
            return response;
        }
        /// <summary>
        /// The reaction parameter is never read here: capability alone decides whether the monitor
        /// starts and whether keep-alive is requested.
        /// </summary>
        public async Task<EventResponse> OnSystemStart(EventReaction reaction)
        {
            Logger.Log(Logger.LogSeverity.Information, "OnSystemStartEvent Handling Called");
            bool NeedKeepAlive = false;
            try
            {
                NeedKeepAlive = IsPaperDisplayCapable();
                if (NeedKeepAlive)
                {
                    StartMonitorAfterLocationTask();
                }
            }
            catch (Exception ex)
            {
                Logger.Log(ex, "Exception during handling system start event.");
            }

            EventResponse response = new EventResponse
            {
                Data = String.Empty
            };

            if (bKeepAliveMinutesEnabled & NeedKeepAlive)
            {
                response.KeepAliveMinutes = Int32.MaxValue;
            }
            Logger.Log(Logger.LogSeverity.Information, "OnSystemStartEvent Handling End");
            return response;
        }
    }


}
