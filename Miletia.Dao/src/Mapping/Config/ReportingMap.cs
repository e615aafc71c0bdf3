using FluentNHibernate.Mapping;
using Miletia.Dao.Utils;
using Miletia.Manager.Common.Domain.Config;
using Miletia.Manager.Common.Domain.WebManager;

namespace Miletia.Dao.Mapping.Config
{
	/// <summary>
	/// The reporting map.
	/// </summary>
	internal sealed class ReportingMap : ClassMap<ReportingPoco>
	{
		#region Private Const

		/// <summary>
		/// The suffixe.
		/// </summary>
		private const string suffixe = "reporting";

		#endregion

		#region Public Constructor

		/// <summary>
		/// Initializes a new instance of the <see cref="ReportingMap"/> class.
		/// </summary>
		public ReportingMap()
		{
			// Saved reports, each of which can be shared and belongs to a user.
			this.Table("wp_reporting");

			this.Id(x => x.Id);
			this.Map(x => x.ForDevicesList);
			this.Map(x => x.Name);
			this.Map(x => x.Share);
			// A report's owner is referenced through User_Id.
			this.References(x => x.User, "User_Id");
			// The query object is serialised into one column through CustomSerializable.
			SchemaUtils.CustomSerializable(this.Map(x => x.Query));
		}

		#endregion Public Constructor
	}
}
