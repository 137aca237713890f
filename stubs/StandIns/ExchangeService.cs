/*
 * STAND-IN for the EWS managed API, which no package registry serves. The migrators take an
 * ExchangeService from TokkenHandler and hand it on, and wrap new folder ids in FolderId; all
 * their requests go through Microsoft Graph, so only these two shapes are kept.
 */
namespace Microsoft.Exchange.WebServices.Data
{
    public class ExchangeService
    {
    }

    public class FolderId
    {
        public FolderId(string uniqueId)
        {
            UniqueId = uniqueId;
        }

        public string UniqueId { get; }
    }
}
