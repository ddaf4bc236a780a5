/*
 * Plain data holders: a client id and secret, plus a Cloudflare configuration of account tag,
 * tunnel secret, tunnel id and tunnel name.
 */
namespace Broker.Application.Common.Models
{
    public class Token
    {
        public string ClientId { get; set; }
        public string Secret { get; set; }
        public CloudflareConfiguration CloudflareConfiguration { get; set; }
    }

    public class CloudflareConfiguration
    {
        public string AccountTag { get; set; }
        public string TunnelSecret { get; set; }
        public string TunnelID { get; set; }
        public string TunnelName { get; set; }
    }
}
