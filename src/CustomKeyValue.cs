/*
 * Holds one name and its string value as a settable pair.
 */
namespace Jalnovik.EDS.ValtaNix
{
    public class CustomKeyValue
    {
        public string Name { get; set; }
        public string Value { get; set; }
    }
}
