/*
 * Chooses what the partner panel shows from localized strings, putting either a partner URL or an
 * error message into ViewData before returning the partial view.
 */
namespace Miletia.Web.Manager.Controllers
{
    using System.Web.Mvc;

    using Miletia.Common.Utils;
    using Miletia.Controllers.Web.Common;
    
    /// <summary>
    /// The Partener controler class
    /// </summary>
    public class PartnerController : WebController
    {
		/// <summary>
        /// Gets the partner panel.
        /// </summary>
        [OutputCache(NoStore = true, Duration = 0, VaryByParam = "*")]
        public ActionResult PanelPartner()
        {
            // A secure connection ends with an error before any partner entry is looked up.
            if (Request.IsSecureConnection)
            {
                ViewData["ErrorMessage"] = Localization.Instance["Partner_SecuredPage"];
            }
			else if(Localization.Instance["Index_partner"] != ":Index_partner:")
			{
                    // Each lookup is compared with its own key between colons, so only a different
                    // value counts as a configured URL.
                    if (Localization.Instance["Partner_Url"] != ":Partner_Url:")
                    {
                        ViewData["PartnerUrl"] = Localization.Instance["Partner_Url"];
                    }
                    else
                    {
                        ViewData["ErrorMessage"] = Localization.Instance["Partner_UrlNotFound"];
                    }
			}
			else
			{
				ViewData["ErrorMessage"] = Localization.Instance["Partner_NotFound"];
			}

            // Every branch returns the same partial view, with exactly one of ErrorMessage or
            // PartnerUrl set.
            return PartialView();
        }
    }
}
