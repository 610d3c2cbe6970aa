/*
 * Plain data holder for a contractor's name, address, Inn and Kpp.
 */
namespace DrateMex.Net.Client.Models
{
    public class Contractor
    {
        public virtual string Name {get; set;}
        public virtual string Address {get; set;}
        public virtual string Inn {get; set;}
        public virtual string Kpp {get; set;}
    }
}
