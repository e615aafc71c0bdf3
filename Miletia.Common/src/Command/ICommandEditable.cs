/*
 * Reports whether a command can be edited and whether it can be viewed.
 */
namespace Miletia.Common.Command
{
    public interface ICommandEditable
    {
        bool IsEditable { get; }
        bool IsViewable { get; }
    }
}
