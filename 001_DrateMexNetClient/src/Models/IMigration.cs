/*
 * A schema migration step that runs against a DbConnection. ExecuteOrder gives its place among the
 * other steps.
 */
using System.Data.Common;

namespace DrateMex.Net.Client.Models
{
    public interface IMigration
    {
        void Up(DbConnection connection);
        uint ExecuteOrder { get; }
    }
}
