// Stand-in for Unity IAP (UnityEngine.Purchasing): product records only; nothing here can grant a purchase.
namespace UnityEngine.Purchasing
{
    public partial class ProductDefinition
    {
        public string id { get; }
        public ProductDefinition(string id) { this.id = id; }
    }

    public partial class Product
    {
        public ProductDefinition definition { get; }
        public Product(ProductDefinition definition) { this.definition = definition; }
    }
}
