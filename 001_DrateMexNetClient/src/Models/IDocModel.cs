/*
 * A printable document model with a display name, an Init step that takes configuration, and
 * conversion to a WPF FlowDocument.
 */
using System.Windows.Documents;
using DrateMex.Net.Client.Config;

namespace DrateMex.Net.Client.Models
{
    public interface IDocModel
    {
        string DisplayName { get; }
        FlowDocument ToFlowDocument();
        void Init(Config.Config config);
    }
}
