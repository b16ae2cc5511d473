/*
 * Converts host assortment products into JSON-ready records with id, name, price and measuring
 * unit. The tax block is built from the product's tax category only when one exists.
 */
using Resto.Front.Api.Data.Assortment;
using Newtonsoft.Json;
using System.Collections.Generic;

namespace Get.Front.WelteRix.DTOs
{
    public class Product
    {
        [JsonProperty("id")]
        public string Id;

        [JsonProperty("name")]
        public string Name;

        [JsonProperty("price")]
        public decimal Price;

        [JsonProperty("unit")]
        public string Unit;

        [JsonProperty("tax")]
        public Tax Tax;

        public Product() { }

        /// <summary>
        /// The product must not be null.
        /// </summary>
        public Product(IProduct product)
        {
            Id = product.Id.ToString();
            Name = product.Name;
            Price = product.Price;
            Unit = product.MeasuringUnitName;
            // A product without a tax category serializes with a null tax.
            Tax = product.TaxCategory != null ? new Tax(product) : null;
        }

        /// <summary>
        /// The list and each entry must be non-null, because the constructor dereferences every
        /// product; the output keeps the input order.
        /// </summary>
        public static List<Product> GetProducts(List<IProduct> products)
        {
            List<Product> result = new List<Product>();
            products.ForEach(p => result.Add(new Product(p)));
            return result;
        }
    }
}
