namespace Miletia.Adapter.Windows.ApplicationConfiguration
{
	/// <summary>
	///   Une classe de ressource fortement typée destinée, entre autres, à la consultation des chaînes localisées.
	/// </summary>
	// Cette classe a été générée automatiquement par la classe StronglyTypedResourceBuilder
	// à l'aide d'un outil, comme ResGen ou Visual Studio.
	// Pour ajouter ou supprimer un membre, modifiez votre fichier .ResX, puis relancez ResGen
	// avec l'option /str ou régénérez votre projet VS.
	[global::System.CodeDom.Compiler.GeneratedCodeAttribute("System.Resources.Tools.StronglyTypedResourceBuilder", "17.0.0.0")]
	[global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
	[global::System.Runtime.CompilerServices.CompilerGeneratedAttribute()]
	internal class Resource {
		
		private static global::System.Resources.ResourceManager resourceMan;
		
		private static global::System.Globalization.CultureInfo resourceCulture;
		
		[global::System.Diagnostics.CodeAnalysis.SuppressMessageAttribute("Microsoft.Performance", "CA1811:AvoidUncalledPrivateCode")]
		internal Resource() {
		}
		
		/// <summary>
		///   Retourne l'instance de ResourceManager, utilisée par cette classe.
		/// </summary>
		[global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Advanced)]
		internal static global::System.Resources.ResourceManager ResourceManager {
			get {
				if (object.ReferenceEquals(resourceMan, null)) {
					global::System.Resources.ResourceManager temp = new global::System.Resources.ResourceManager("Miletia.Adapter.Windows.ApplicationConfiguration.Resource", typeof(Resource).Assembly);
					resourceMan = temp;
				}
				return resourceMan;
			}
		}
		
		/// <summary>
		///   Remplace la propriété CurrentUICulture du thread actuel pour toutes
		///   les recherches de ressources à l'aide de cette classe de ressource fortement typée.
		/// </summary>
		[global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Advanced)]
		internal static global::System.Globalization.CultureInfo Culture {
			get {
				return resourceCulture;
			}
			set {
				resourceCulture = value;
			}
		}
		
		/// <summary>
		///   Recherche une ressource localisée de type System.Byte[].
		/// </summary>
		internal static byte[] DefaultICA {
			get {
				object obj = ResourceManager.GetObject("DefaultICA", resourceCulture);
				return ((byte[])(obj));
			}
		}
		
		/// <summary>
		///   Recherche une ressource localisée de type System.Byte[].
		/// </summary>
		internal static byte[] DefaultRDP {
			get {
				object obj = ResourceManager.GetObject("DefaultRDP", resourceCulture);
				return ((byte[])(obj));
			}
		}
		
		/// <summary>
		///   Recherche une ressource localisée de type System.Drawing.Icon.
		/// </summary>
		internal static System.Drawing.Icon executable {
			get {
				object obj = ResourceManager.GetObject("executable", resourceCulture);
				return ((System.Drawing.Icon)(obj));
			}
		}
		
		/// <summary>
		///   Recherche une ressource localisée de type System.Drawing.Icon.
		/// </summary>
		internal static System.Drawing.Icon mstsc {
			get {
				object obj = ResourceManager.GetObject("mstsc", resourceCulture);
				return ((System.Drawing.Icon)(obj));
			}
		}

		/// <summary>
		///   Recherche une ressource localisée de type System.Drawing.Icon.
		/// </summary>
		internal static System.Drawing.Icon vmware {
			get {
				object obj = ResourceManager.GetObject("vmware", resourceCulture);
				return ((System.Drawing.Icon)(obj));
			}
		}
	}
}
