using System;
using Miletia.Manager.Common.Domain.Common;
using Miletia.Manager.Common.Domain.Config;
using Miletia.Manager.Common.Domain.Groups;
using Miletia.Manager.Common.Domain.Tasks;

namespace Miletia.Manager.Common
{
    /// <summary>
    /// Classe d'état global contenant des données de fonctionnement
    /// </summary>
    public class GlobalManagerData
    {
        /// <summary>
        /// Version de la première moulinette passée dans recherche des poste.
        /// </summary>
        public static readonly Version AgentIdentitySearchEngineBirthVersion = new Version(2, 17, 4);

        /// <summary>
        /// Version à utiliser comme minimale pour l'envois de requête pour gérer
        /// les patchs. Si la version de l'agent envoyant la requête est supérieure
        /// à cette dernière, l'interface permet de gérer les patchs.
        /// </summary>
        public static readonly Version PatchManagementMinimalVersion = new Version(2, 26);

		/// <summary>
		/// Version à utiliser comme minimale pour l'envois de requête pour gérer
		/// une command de script sur l'agent.
		/// </summary>
		public static readonly Version ScriptCommandMinimalVersion = new Version(2, 39, 0);
	}
}
