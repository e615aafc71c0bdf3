/*
 * Keeps every API key in wp_apikeys, where ApiKeyType holds 'DeviceApiKey' or 'UserApiKey' to pick
 * the device or user subclass. All keys share the required hash and count and a last login date.
 */
using System;
using FluentNHibernate.Mapping;
using Miletia.Manager.Common.Domain.WebApi;
using Miletia.Dao.Utils;

namespace Miletia.Dao.Mapping.WebApi
{
	internal class ApiKeyMap : ClassMap<ApiKeyPoco>
	{
		private const string Suffixe = "apikeys";

		public ApiKeyMap()
		{
			Table("wp_apikeys");
			Id(x => x.Id);
            DiscriminateSubClassesOnColumn("ApiKeyType").Not.Nullable();
			Map(x => x.HashKey).Not.Nullable();
			SchemaUtils.CustomDateTime(Map(x => x.LastLogin));
            Map(x => x.Count).Not.Nullable();
		}
	}
	/// <summary>
	/// Device keys add an agent identifier through StringBackedGuidUserType; user keys add a login.
	/// </summary>
	internal class DeviceApiKeyMap : SubclassMap<DeviceApiKeyPoco>
	{
		public DeviceApiKeyMap()
		{
			DiscriminatorValue("DeviceApiKey");
            Map(x => x.AgentIdentifier).CustomType<StringBackedGuidUserType>();
		}
	}
	internal class UserApiKeyMap : SubclassMap<UserApiKeyPoco>
	{
		public UserApiKeyMap()
		{			
			DiscriminatorValue("UserApiKey");
			Map(x => x.Login);
		}
	}
}
