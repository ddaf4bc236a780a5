/*
 * Holds a full profile: identifier, legal and trading names, main contact name, email and mobile,
 * and description, plus an address-book visibility flag that defaults to false.
 */
namespace Broker.core.Models
{
    public class Profile
    {
        // Hides the profile from the public address book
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
