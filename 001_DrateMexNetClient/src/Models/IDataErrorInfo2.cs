/*
 * Extends IDataErrorInfo with the property names whose errors should be checked.
 */
using System.ComponentModel;

namespace DrateMex.Net.Client.Models
{
    public interface IDataErrorInfo2: IDataErrorInfo
    {
        string[] FieldsForValidate { get; }
    }
}
