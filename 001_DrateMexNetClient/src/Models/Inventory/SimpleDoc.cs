/*
 * Base for documents with a status that raises change notification when set; only derived types
 * can set it, and reads may be overridden.
 */
using DrateMex.Net.Client.Helpers;

namespace DrateMex.Net.Client.Models.Inventory
{
    public abstract class SimpleDoc : BaseDoc
    {
        private DocStatus _status;

        protected SimpleDoc()
        {
        }

        protected SimpleDoc(App app, Login login) : base(app, login)
        {
        }

        public virtual DocStatus Status
        {
            get => _status;
            protected set => OnPropertyChanged(ref _status, value, nameof(Status));
        }
    }
}
