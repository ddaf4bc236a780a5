/*
 * Plain data holder for a short profile view: identifier, legal and trading names, address, office
 * phone and email, logo and description, all as strings.
 */
namespace Broker.Application.Common.Models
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
