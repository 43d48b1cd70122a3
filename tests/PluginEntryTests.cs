/*
 * Drives PluginEntry through the same XML strings the host passes. Each test points
 * PAPERDISPLAY_DEVICE at its own temp file and sets the driver state it needs through Hardware. It
 * then sends requests or events built with Serializer and deserializes the answers to assert on
 * them. The tests share process-wide state, so they cannot run side by side: the environment
 * variable, the PluginManager singleton and the named status event. A test that never calls
 * Hardware gets factory values, because DriverState.Read writes a default file when none exists.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Evritra.Modern.Contracts.PaperDisplay;
using Evritra.Modern.ImController.ImClient.Models;
using Evritra.Modern.ImController.PluginUtilities;
using Evritra.Modern.Utilities;
using PaperDisplayDriver;
using Xunit;

// One process, one display monitor and one driver path setting: the tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace GarveLio.Tests
{
    /// <summary>
    /// Sends XML through PluginEntry as the host does, against a driver state file of each test's own.
    /// </summary>
    public class PluginEntryTests : IDisposable
    {
        /// <summary>
        /// xUnit makes a new instance for each test, so every test gets its own GUID-named file,
        /// and a state left by one test never leaks into the next.
        /// </summary>
        private readonly string _device = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".xml");
        private readonly PluginEntry _plugin;

        public PluginEntryTests()
        {
            // DriverState reads this variable on every Read and Write, so this redirects all
            // driver access, including the once-per-process status poll, to the current test's
            // file.
            Environment.SetEnvironmentVariable("PAPERDISPLAY_DEVICE", _device);
            // A newly loaded plug-in gets events until it opts out.
            PluginManager.GetInstance().SetEventPreference(PluginManager.PluginEventPreference.HighPriority);
            _plugin = new PluginEntry();
        }

        public void Dispose()
        {
            // File.Delete does not throw for a missing file, so a test that never touched the
            // driver still disposes cleanly.
            File.Delete(_device);
        }

        /// <summary>
        /// Starts from a new DriverState rather than the current file, so each call replaces the
        /// whole state; at 871, MonitorCount = 2 also puts AutoSupported back to true.
        /// </summary>
        private void Hardware(Action<DriverState> edit)
        {
            DriverState state = new DriverState();
            edit(state);
            state.Write();
        }

        /// <summary>
        /// The parameter travels as XML nested inside the request's Command.Parameter string, and
        /// the intermediate callback may be null.
        /// </summary>
        private BrokerResponseTask Request(string command, PaperDisplaySettingsRequest parameter = null, Func<string, bool> intermediate = null)
        {
            ContractRequest request = new ContractRequest
            {
                Name = "PaperDisplay",
                Command = new Command { Name = command, Parameter = parameter == null ? null : Serializer.Serialize(parameter) }
            };
            // A null cancel event means the wrapper registers no cancellation for the request.
            return Serializer.Deserialize<BrokerResponseTask>(_plugin.HandleAppRequest(Serializer.Serialize(request), intermediate, null));
        }

        private static T Data<T>(BrokerResponseTask task)
        {
            // Response.Data is itself an XML string, so it is deserialized a second time; this
            // throws when ContractResponse is null, which is why 885 checks the task directly.
            return Serializer.Deserialize<T>(task.ContractResponse.Response.Data);
        }

        private EventResponse Event(string monitor, string trigger, string parameter = null)
        {
            EventReaction reaction = new EventReaction { Monitor = monitor, Trigger = trigger, Parameter = parameter };
            // When no handler is found or the handler throws, the wrapper answers with an empty
            // EventResponse, whose KeepAliveMinutes is 0.
            return Serializer.Deserialize<EventResponse>(_plugin.HandleEvent(Serializer.Serialize(reaction)));
        }

        /// <summary>
        /// A request whose setting list holds each "key=value".
        /// </summary>
        private static PaperDisplaySettingsRequest Settings(params string[] pairs)
        {
            SettingList list = new SettingList();
            // "IntermediateDuration=00:00:03" gives key IntermediateDuration and value 00:00:03; a
            // pair with no '=' throws, and any text after a second '=' is dropped.
            list.Items.AddRange(pairs.Select(pair => new Setting { key = pair.Split('=')[0], value = pair.Split('=')[1] }));
            return new PaperDisplaySettingsRequest { SettingList = list };
        }

        private string Set(params string[] pairs)
        {
            // Only the error code comes back, such as "NoError" or "Failed".
            return Data<CommonResponse>(Request("SetPaperDisplaySettings", Settings(pairs))).ErrorCode;
        }

        /// <summary>
        /// Each setting as "key=value errorCode enabled", leaving out what it does not carry.
        /// </summary>
        private static List<string> Describe(SettingList list)
        {
            // Setting { key = "AutoPreferred", value = "OffCT", errorCode = "NoError", enabled =
            // null } becomes "AutoPreferred=OffCT NoError", because null parts are skipped.
            return list.Items.ConvertAll(item => string.Join(" ", new[] { item.key + "=" + item.value, item.errorCode, item.enabled }.Where(part => part != null)));
        }

        private List<string> AutoPaperDisplay()
        {
            // Keeps only the setting list and drops the manual list.
            return Describe(Data<PaperDisplaySettingsResponse>(Request("GetAutoPaperDisplay")).SettingList);
        }

        [Fact]
        public void Capability_ReportsSupportFromTheDriver()
        {
            Hardware(state => state.AutoSupported = false);

            CapabilityResponse capability = Data<CapabilityResponse>(Request("GetCapability"));

            // Expects Supported to stay True while only manual mode is supported, and each mode's
            // support to be reported separately.
            Assert.Equal(new[] { "Supported=True", "AutoMode=False", "ManualMode=True" },
                capability.List.Items.ConvertAll(item => item.key + "=" + item.value));
        }

        [Fact]
        public void AutoPaperDisplay_ReportsValuesErrorCodesAndEnabledFlags()
        {
            Hardware(state => { state.AutoMode = true; state.ManualMode = 3; });

            PaperDisplaySettingsResponse settings = Data<PaperDisplaySettingsResponse>(Request("GetAutoPaperDisplay"));

            // Driver true is expected as OnCT, and AutoPreferred carries no enabled flag.
            Assert.Equal(new[] { "AutoMode=OnCT NoError True", "AutoPreferred=OffCT NoError", "ManualMode=3 NoError True" }, Describe(settings.SettingList));
            Assert.Equal(new[] { "1=6500", "2=5000", "3=4000" }, Describe(settings.ManualList));
        }

        [Fact]
        public void AllSettings_ReportTheSnapshotAndTheManualList()
        {
            // RemoveAt(2) drops the factory entry "3=4000", leaving two entries.
            Hardware(state => { state.AutoPreferred = true; state.ManualMode = 2; state.ManualList.Items.RemoveAt(2); });

            PaperDisplaySettingsResponse settings = Data<PaperDisplaySettingsResponse>(Request("GetPaperDisplaySettings"));

            // Here ManualMode comes before AutoPreferred, unlike in GetAutoPaperDisplay, and the
            // assertion pins that order.
            Assert.Equal(new[] { "AutoMode=OffCT NoError True", "ManualMode=2 NoError True", "AutoPreferred=OnCT NoError" }, Describe(settings.SettingList));
            Assert.Equal(new[] { "1=6500", "2=5000" }, Describe(settings.ManualList));
        }

        [Fact]
        public async Task SettingsOnSystemChange_StreamsAChangeThenTheFinalSettings()
        {
            // The Events test expects a login event to create the status event, so the monitor is
            // running before the stream starts.
            Event("SystemEvent", "UserLogin");
            List<string> intermediate = new List<string>();
            // Run on another thread because the stream blocks for its three-second duration while
            // this thread changes the mode; the callback may run on another thread, hence the
            // lock.
            Task<BrokerResponseTask> stream = Task.Run(() => Request("GetPaperDisplaySettingsOnSystemChange", Settings("IntermediateDuration=00:00:03"), response =>
            {
                BrokerResponseTask task = Serializer.Deserialize<BrokerResponseTask>(response);
                lock (intermediate)
                {
                    intermediate.Add(task.IsComplete + " " + string.Join(", ", Describe(Data<PaperDisplaySettingsResponse>(task).SettingList)));
                }
                return true;
            }));
            // Gives the stream time to begin before the change; the driver poll runs every 500
            // milliseconds.
            Thread.Sleep(500);

            // Moves manual mode from the factory 1 to 2, so the poll's status string differs from
            // its last one.
            Assert.Equal("NoError", Set("ManualMode=2"));

            BrokerResponseTask final = await stream;
            // The trailing space in "ManualMode=2 " makes sure the value is exactly 2 and not a
            // longer number starting with 2.
            Assert.Contains(intermediate, update => update.StartsWith("False") && update.Contains("ManualMode=2 "));
            Assert.True(final.IsComplete);
            Assert.Contains("ManualMode=2 NoError True", Describe(Data<PaperDisplaySettingsResponse>(final).SettingList));

            // A stream longer than a minute with no change lasts its whole duration.
            Stopwatch watch = Stopwatch.StartNew();
            Assert.True(Request("GetPaperDisplaySettingsOnSystemChange", Settings("IntermediateDuration=00:01:05"), response => true).IsComplete);
            // Allows one second less than the requested 65.
            Assert.True(watch.Elapsed >= TimeSpan.FromSeconds(64));
        }

        [Fact]
        public void Set_StoresEachSettingAndTheManualList()
        {
            // 3000 lies inside the factory range of 2700 to 6500, so ManualCT is accepted and
            // stored as ColorTemperature.
            PaperDisplaySettingsRequest set = Settings("AutoMode=OnCT", "ManualMode=3", "AutoPreferred=OnCT", "ManualCT=3000");
            set.ManualList = Settings("1=3500").SettingList;

            Assert.Equal("NoError", Data<CommonResponse>(Request("SetPaperDisplaySettings", set)).ErrorCode);

            PaperDisplaySettingsResponse settings = Data<PaperDisplaySettingsResponse>(Request("GetAutoPaperDisplay"));
            Assert.Equal(new[] { "AutoMode=OnCT NoError True", "AutoPreferred=OnCT NoError", "ManualMode=3 NoError True" }, Describe(settings.SettingList));
            Assert.Equal(new[] { "1=3500" }, Describe(settings.ManualList));
            Assert.Equal(3000, DriverState.Read().ColorTemperature);
        }

        [Fact]
        public void Reset_RestoresTheFactoryManualList()
        {
            // Sends only a manual list, with no setting list.
            PaperDisplaySettingsRequest set = new PaperDisplaySettingsRequest { ManualList = Settings("1=3500").SettingList };
            Request("SetPaperDisplaySettings", set);

            Assert.Equal(new[] { "1=6500", "2=5000", "3=4000" }, Describe(Data<PaperDisplaySettingsResponse>(Request("ResetManualPaperDisplay")).ManualList));
            // The reset is expected to be written to the driver, not just returned, so a later
            // read sees the factory list too.
            Assert.Equal(new[] { "1=6500", "2=5000", "3=4000" }, Describe(Data<PaperDisplaySettingsResponse>(Request("GetPaperDisplaySettings")).ManualList));
        }

        [Theory]
        [InlineData("SystemEvent", "UserLogin", null)]
        [InlineData("WindowMessage", "SessionChange", "<SessionChangeEventReaction><WtsSessionValue>5</WtsSessionValue><SessionId>1</SessionId></SessionChangeEventReaction>")]
        [InlineData("WindowMessage", "PowerBroadcast", "<PowerBroadcastEventReaction><PbtValue>18</PbtValue></PowerBroadcastEventReaction>")]
        public void Events_OnCapableHardware_AskToStayLoadedAndStartTheMonitor(string monitor, string trigger, string parameter)
        {
            // Capable hardware is expected to answer with the largest keep-alive, compared with 0
            // at 896.
            Assert.Equal(int.MaxValue, Event(monitor, trigger, parameter).KeepAliveMinutes);
            // OpenExisting throws when no event of this name exists, so this line fails the test
            // unless the monitor has created it; Dispose closes only this handle.
            EventWaitHandle.OpenExisting("SelnotraPaperDisplayStatusChanged_Event").Dispose();
        }

        [Fact]
        public void Rules_UnsupportedModeAndTwoMonitors()
        {
            Hardware(state => state.AutoSupported = false);
            // With auto unsupported, AutoMode is expected to carry InvalidValue, and setting it
            // fails because Change's allowed check is false.
            Assert.Equal(new[] { "AutoMode=OffCT InvalidValue True", "AutoPreferred=OffCT NoError", "ManualMode=1 NoError True" }, AutoPaperDisplay());
            Assert.Equal("Failed", Set("AutoMode=OnCT"));

            Hardware(state => state.MonitorCount = 2);
            // With two monitors, both modes are expected to be reported as not enabled.
            Assert.Equal(new[] { "AutoMode=OffCT NoError False", "AutoPreferred=OffCT NoError", "ManualMode=1 NoError False" }, AutoPaperDisplay());
        }

        [Fact]
        public void ErrorPaths_OfSetAndStream()
        {
            // A colour temperature outside the driver's range is refused and not stored.
            Assert.Equal("Failed", Set("ManualCT=9000"));
            // 9000 is above the maximum of 6500, so Change returns before writing and the factory
            // 5000 stays.
            Assert.Equal(5000, DriverState.Read().ColorTemperature);

            // An on/off value that is no OnOffEnum name ends the request with no data.
            BrokerResponseTask task = Request("SetPaperDisplaySettings", Settings("AutoMode=On"));
            Assert.True(task.IsComplete);
            Assert.Null(task.ContractResponse);

            // A stream without a duration answers with empty data.
            Assert.Equal(string.Empty, Request("GetPaperDisplaySettingsOnSystemChange", Settings("AutoMode=OnCT")).ContractResponse.Response.Data);
        }

        [Fact]
        public void Login_OnHardwareWithNoSupport_AsksNotToStayLoaded()
        {
            // With neither mode supported, the login event is expected to ask for no keep-alive.
            Hardware(state => { state.AutoSupported = false; state.ManualSupported = false; });

            Assert.Equal(0, Event("SystemEvent", "UserLogin").KeepAliveMinutes);
        }
    }
}
