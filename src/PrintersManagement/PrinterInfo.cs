/*
 * Printer entry whose equality depends only on the name, compared case-insensitively. ToString
 * returns the name.
 */
namespace RelayClient.PrintersManagement
{
    public class PrinterInfo
    {
        public string? Name { get; set; }
        public bool IsDefault { get; set; }
        public string? Status { get; set; }

        public override bool Equals(object? obj)
        {
            // Null or any object that is not a PrinterInfo counts as unequal.
            if (obj is not PrinterInfo other)  return false;

            return string.Equals(Name, other.Name, System.StringComparison.OrdinalIgnoreCase);
        }

        public override string ToString()
        {
            return Name!;
        }
    }
}
