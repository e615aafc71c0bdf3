namespace Miletia.AndroidDevicesManagement.Manager.Commands;

using Miletia.AndroidDevicesManagement.Manager.Models;
using Miletia.Common.Command;

/// <summary>
/// Covariant, so any Android command can be handled as an IAndroidCommand&lt;IAndroidModel&gt;.
/// </summary>
public interface IAndroidCommand<out T> : ICommand<T> where T : IAndroidModel
{
}
