// Stand-in for the UPnP AV toolkit (UPNPAVTOOLKITlib): the device it binds to and its
// ContentDirectory:1 proxy, which calls the device's Browse and Search actions over SOAP.
namespace UPNPAVTOOLKITlib
{
    using System.Collections.Generic;

    public interface IUPnPDevice
    {
        string FriendlyName { get; }
        string ModelName { get; }
    }

    public class ContentDirectoryClass
    {
        private const string ServiceType = "urn:schemas-upnp-org:service:ContentDirectory:1";

        private SoapService service;

        public void Init(IUPnPDevice pDevice)
        {
            this.service = SoapService.Bind(pDevice, ServiceType);
        }

        public void Browse(string ObjectID, string BrowseFlag, string Filter, uint StartingIndex, uint RequestedCount, string SortCriteria, out string Result, out uint NumberReturned, out uint TotalMatches, out uint UpdateID)
        {
            var outArgs = SoapService.Required(this.service).Invoke(
                "Browse", "ObjectID", ObjectID, "BrowseFlag", BrowseFlag, "Filter", Filter,
                "StartingIndex", StartingIndex, "RequestedCount", RequestedCount, "SortCriteria", SortCriteria);
            ReadResult(outArgs, out Result, out NumberReturned, out TotalMatches, out UpdateID);
        }

        public void Browse2(string ObjectID, string BrowseFlag, string Filter, uint StartingIndex, uint RequestedCount, string SortCriteria, ref string Result, ref uint NumberReturned, ref uint TotalMatches, ref uint UpdateID)
        {
            this.Browse(ObjectID, BrowseFlag, Filter, StartingIndex, RequestedCount, SortCriteria, out Result, out NumberReturned, out TotalMatches, out UpdateID);
        }

        public void Search(string ContainerID, string SearchCriteria, string Filter, uint StartingIndex, uint RequestedCount, string SortCriteria, out string Result, out uint NumberReturned, out uint TotalMatches, out uint UpdateID)
        {
            var outArgs = SoapService.Required(this.service).Invoke(
                "Search", "ContainerID", ContainerID, "SearchCriteria", SearchCriteria, "Filter", Filter,
                "StartingIndex", StartingIndex, "RequestedCount", RequestedCount, "SortCriteria", SortCriteria);
            ReadResult(outArgs, out Result, out NumberReturned, out TotalMatches, out UpdateID);
        }

        private static void ReadResult(Dictionary<string, string> outArgs, out string result, out uint numberReturned, out uint totalMatches, out uint updateID)
        {
            result = SoapService.Out(outArgs, "Result");
            numberReturned = SoapService.ToUInt(SoapService.Out(outArgs, "NumberReturned"));
            totalMatches = SoapService.ToUInt(SoapService.Out(outArgs, "TotalMatches"));
            updateID = SoapService.ToUInt(SoapService.Out(outArgs, "UpdateID"));
        }
    }
}
