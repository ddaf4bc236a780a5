/*
 * Fuller profile data than BriefProfile: identifier, legal and trading names, the main contact's
 * name, email and mobile, a description, and a flag for hiding the profile from the public address
 * book.
 */
namespace Broker.Application.Common.Models
{
    public class Profile
    {
        public bool HideInPublicAddressBook { get; set; }
        public string ProfileIdentifier { get; set; }
        public string LegalName { get; set; }
        public string TradingName { get; set; }
        public string MainContactFirstName { get; set; }
        public string MainContactLastName { get; set; }
        public string MainContactEmailAddress { get; set; }
        public string MainContactMobileNumber { get; set; }
        public string Description { get; set; }
    }
}
