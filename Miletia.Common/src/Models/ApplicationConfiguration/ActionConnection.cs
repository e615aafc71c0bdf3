/*
 * Connection actions, where Remove is another name for Delete and both have the value 1.
 */
namespace Miletia.Common.Models.ApplicationConfiguration
{
    public enum ActionConnection
    {
        Add,
        Delete,
        Remove = Delete
    }
}
