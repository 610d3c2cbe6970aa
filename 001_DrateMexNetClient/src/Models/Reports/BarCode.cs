/*
 * Pairs a barcode string Value with an unsigned Id.
 */
using DrateMex.Net.Client.Helpers;

namespace DrateMex.Net.Client.Models.Reports
{
    public class BarCode
    {
        public virtual uint Id { get; set; }
        public virtual string Value { get; set; }
    }
}
