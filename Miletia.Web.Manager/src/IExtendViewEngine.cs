using System;

namespace Miletia.Web.Manager {
	/// <summary>
	/// Interface définissant les méthodes liés à l'extension des données des vues
	/// </summary>
	public interface IExtendViewEngine {
		/// <summary>
		/// Cette méthode est appelée afin de récupérer le nom de la vue attendu par l'objet "viewEngine"
		/// </summary>
		/// <param name="controllerName">Nom du contrôleur qui déclenche la méthode action</param>
		/// <param name="viewName">Nom de la vue qui ne contient pas l'extension (ie. : ".cshtml")</param>
		/// <param name="viewData">Données de la vue servant à l'éventuelle extension</param>
		/// <returns>Le nom de la vue avec le chemin relatif</returns>
		String GetView(String controllerName, String viewName, object viewData = null);
	}
}
