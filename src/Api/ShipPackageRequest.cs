/*
 * Wraps a SelfShipment object as the self_shipment field of a ship-package body.
 */
using Newtonsoft.Json;

namespace MelveVo.Plugin.Marketplace.TikTokShop.Api
{
    public class ShipPackageRequest
    {
        [JsonProperty("self_shipment")]
        public SelfShipment? SelfShipment { get; set; }
    }
}
