/*
 * Pairs an order Guid, stored in its string form, with an integer external order id for JSON; the
 * empty constructor lets deserialization create instances.
 */
using Newtonsoft.Json;
using System;

namespace Get.Front.WelteRix.DTOs
{
    public class FailedOrder
    {
        public FailedOrder()
        {
        }

        public FailedOrder(Guid id, int externalOrderId)
        {
            Id = id.ToString();
            ExternalId = externalOrderId;
        }

        [JsonProperty("Id")]
        public string Id { get; set; }

        [JsonProperty("ExternalId")]
        public int ExternalId { get; set; }
    }
}
