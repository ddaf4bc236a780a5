/*
 * Body of a subscription request; validation yields one error for each of the profile identifier
 * and password hash that is null or empty, while Groups is not checked and may be null.
 */
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;

namespace Broker.api.Models
{
  public class SubscribeToBrokerRequest:IValidatableObject
  {
    public string ProfileIdentifier { get; set; }
    public List<string> Groups { get; set; }
    public string PasswordHash { get; set; }

    public IEnumerable<ValidationResult> Validate(ValidationContext validationContext)
    {
      if (string.IsNullOrEmpty(ProfileIdentifier))
        yield return new ValidationResult("Profile identifier must be populated");
      if (string.IsNullOrEmpty(PasswordHash))
        yield return new ValidationResult("Password hash must be populated");
    }
  }
}
