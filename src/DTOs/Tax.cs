/*
 * Copies a product's tax category id, name, VAT percent and calculated flag into a JSON record.
 */
using Resto.Front.Api.Data.Assortment;
using Newtonsoft.Json;

namespace Get.Front.WelteRix.DTOs
{
    public class Tax
    {
        [JsonProperty("id")]
        public string Id;

        [JsonProperty("name")]
        public string Name;

        [JsonProperty("percent")]
        public decimal Percent;

        [JsonProperty("calculated")]
        public bool Calculated;

        /// <summary>
        /// Requires a non-null TaxCategory; Product only calls this constructor after checking for
        /// one.
        /// </summary>
        public Tax(IProduct product)
        {
            Id = product.TaxCategory.Id.ToString();
            Name = product.TaxCategory.Name;
            Percent = product.TaxCategory.VatPercent;
            Calculated = product.TaxCategory.IsCalculated;
        }
    }
}
