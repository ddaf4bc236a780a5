/*
 * Holds a short profile as strings only: identifier, legal and trading names, address, office
 * contacts, logo and description.
 */
namespace Broker.core.Models
{
    public class BriefProfile
    {
        public string ProfileIdentifier { get; set; }
        public string LegalName { get; set; }
        public string TradingName { get; set; }
        public string Address { get; set; }
        public string PhoneOffice { get; set; }
        public string EmailOffice { get; set; }
        public string Logo { get; set; }
        public string Description { get; set; }
    }
}
