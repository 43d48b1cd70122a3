// Stand-in for the host SDK's message models, which cannot be had here: what the host sends and
// what the plug-in answers, as the XML serializer writes them.
namespace Evritra.Modern.ImController.ImClient.Models
{
    public class ContractRequest
    {
        public string Name { get; set; }
        public Command Command { get; set; }
    }

    public class Command
    {
        public string Name { get; set; }
        public string Parameter { get; set; }
    }

    public class ContractResponse
    {
        public string ContractVersion { get; set; }
        public ResponseData Response { get; set; }
    }

    public class ResponseData
    {
        public string Data { get; set; }
        public string DataType { get; set; }
    }

    public class BrokerResponseTask
    {
        public ContractResponse ContractResponse { get; set; }
        public bool IsComplete { get; set; }
        public int PercentageComplete { get; set; }
        public int KeepAliveMinutes { get; set; }
    }

    public class EventReaction
    {
        public string Monitor { get; set; }
        public string Trigger { get; set; }
        public string Parameter { get; set; }
    }

    public class EventResponse
    {
        public string Data { get; set; }
        public int KeepAliveMinutes { get; set; }
    }
}
