namespace Miletia.Dao
{
	/// <summary>
	/// Interface for classes that can provide Dao mappings
	/// </summary>
	public interface IDaoMappingsContainer
	{
		/// <summary>
		/// Returns the mapping classes to register with the session factory.
		/// </summary>
		System.Type[] GetMappingTypes();
	}
}
