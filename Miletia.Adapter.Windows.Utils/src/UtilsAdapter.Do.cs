using Miletia.Common.Command;
using Miletia.Common.Commands.Inventory;
using Miletia.Common.Models;

namespace Miletia.Adapter.Windows.Utils
{
	public partial class UtilsAdapter
	{
		/// <summary>
		/// Answers the identity command of the agent core with the device identity; other commands
		/// give null.
		/// </summary>
		public IModel Do(ICommand<IModelCommand> command)
		{
			return command is GenerateIdentityCommand ? GenerateIdentity() : null;
		}
	}
}
