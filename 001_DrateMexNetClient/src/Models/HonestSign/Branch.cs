/*
 * Turns branch-like records (a JSON branch, a warehouse, or a subject paired with a
 * ResolvedFiasAddress) into one persisted Branch entity, tagging each as Workplace or Warehouse.
 * Each constructor picks its own source for Id, Name and Address. Save writes through an
 * NHibernate session only when no Branch with the same Id is stored yet.
 */
using System.Linq;
using DrateMex.Net.Client.Models.HonestSign.Json;
using NHibernate;
using NHibernate.Linq;

namespace DrateMex.Net.Client.Models.HonestSign
{
    //B2B-7222 Мобильное приложение - Доработки для ГИС МТ
    public class Branch
    {
        /// <summary>
        /// Id is the key for the duplicate check in Save; it comes from the branch id, warehouse id
        /// or resolved address id depending on the constructor.
        /// </summary>
        public virtual string Id { get; set; }

        public virtual string Name { get; set; }

        public virtual BranchType BranchType { get; set; }

        public virtual uint? AddressId { get; set; }

        public virtual string Address { get; set; }

        public Branch()
        {
        }
        
        //B2B-7222 Мобильное приложение - Доработки для ГИС МТ
        public Branch(DrateMex.Net.Client.Models.HonestSign.Json.Branch branch)
        {
            Id = branch.BranchId;
            Name = branch.OrgName;
            // The null-conditional leaves Address null when the JSON branch carries no address
            // object.
            Address = branch.Address?.Description;
            BranchType = BranchType.Workplace;
        }

        public Branch(Warehouse warehouse)
        {
            Id = warehouse.WarehouseId;
            Name = warehouse.OrgName;
            Address = warehouse.Address?.Description;
            BranchType = BranchType.Warehouse;
        }

        //B2B-7222 Мобильное приложение - Доработки для ГИС МТ
        public Branch(Subject subject, ResolvedFiasAddress branch, bool isBranch = true)
        {
            Id = branch.AddressId;
            Name = subject.Name;
            Address = branch.AddressResolved.Address;
            // isBranch defaults to true, so callers that omit it get a Workplace.
            BranchType = isBranch ? BranchType.Workplace : BranchType.Warehouse;
        }
        
        //B2B-7222 Мобильное приложение - Доработки для ГИС МТ
        public virtual void Save(ISession session)
        {
            // Check-then-insert: an existing row with this Id is never updated, and this instance
            // is then left unsaved.
            if (!session.Query<Branch>().Any(x => x.Id == Id))
                session.Save(this);
        }
    }
}
