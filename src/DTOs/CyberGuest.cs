/*
 * Holds a guest record parsed from JSON: a number, a type, integer balance, cashback and discount
 * values, and a nested owner with an id, name parts and an organization.
 */
using Newtonsoft.Json;
using System;

namespace Get.Front.WelteRix.DTOs
{
    public class CyberGuest
    {
        [JsonProperty("number")]
        public string Number;

        [JsonProperty("type")]
        public string Type;

        [JsonProperty("balance")]
        public Int32 Balance;

        [JsonProperty("cashback")]
        public Int32 Cashback;

        [JsonProperty("discount")]
        public Int32 Discount;

        [JsonProperty("owner")]
        public Owner Owner;

        /// <summary>
        /// Returns null both for null or empty input and for any parse failure, so callers cannot
        /// tell bad JSON from no data. Keys missing from the JSON leave their fields at default
        /// values.
        /// </summary>
        public static CyberGuest JsonDeserializer(string data)
        {
            try
            {
                return string.IsNullOrEmpty(data) ? null : JsonConvert.DeserializeObject<CyberGuest>(data);
            }
            catch (Exception)
            {
                return null;
            }
        }
    }

    public class Owner
    {
        [JsonProperty("id")]
        public string Id;

        [JsonProperty("firstname")]
        public string Firstname;

        [JsonProperty("lastname")]
        public string Lastname;

        [JsonProperty("middlename")]
        public string Middlename;

        [JsonProperty("organization")]
        public string Organization;
    }
}
