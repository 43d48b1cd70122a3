using System;
using System.IO;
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
        private readonly string _device = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".xml");
        private readonly PluginEntry _plugin;

        public PluginEntryTests()
        {
            Environment.SetEnvironmentVariable("PAPERDISPLAY_DEVICE", _device);
            // A newly loaded plug-in gets events until it opts out.
            PluginManager.GetInstance().SetEventPreference(PluginManager.PluginEventPreference.HighPriority);
            _plugin = new PluginEntry();
        }

        public void Dispose()
        {
            File.Delete(_device);
        }

        private void Hardware(Action<DriverState> edit)
        {
            DriverState state = new DriverState();
            edit(state);
            state.Write();
        }

        private BrokerResponseTask Request(string command, PaperDisplaySettingsRequest parameter = null, Func<string, bool> intermediate = null)
        {
            ContractRequest request = new ContractRequest
            {
                Name = "PaperDisplay",
                Command = new Command { Name = command, Parameter = parameter == null ? null : Serializer.Serialize(parameter) }
            };
            return Serializer.Deserialize<BrokerResponseTask>(_plugin.HandleAppRequest(Serializer.Serialize(request), intermediate, null));
        }

        private static T Data<T>(BrokerResponseTask task)
        {
            return Serializer.Deserialize<T>(task.ContractResponse.Response.Data);
        }

        [Fact]
        public void Capability_ReportsSupportFromTheDriver()
        {
            Hardware(state => state.AutoSupported = false);

            CapabilityResponse capability = Data<CapabilityResponse>(Request("GetCapability"));

            Assert.Equal(new[] { "Supported=True", "AutoMode=False", "ManualMode=True" },
                capability.List.Items.ConvertAll(item => item.key + "=" + item.value));
        }
    }
}
