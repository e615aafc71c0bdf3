/*
 * Holds one automatic policy's data as public fields with no logic: display strings paired with
 * sortable dates, trigger and action text, select-list items, and counters and flags.
 */
using System;
using System.Collections.Generic;
using System.Web;
using System.Web.Mvc;

namespace Miletia.Web.Manager.Controllers
{
    public class AutoPoliciesModel
    {
        /// <summary>
        /// Text for display only; nothing here keeps it in step with dateToSort.
        /// </summary>
        public string dateToShow;
        public DateTime dateToSort;
        /// <summary>
        /// Nullable, so a missing modified date is null rather than DateTime.MinValue.
        /// </summary>
        public DateTime? modifiedDate;
        public string lastDateToShow;
        public DateTime lastDateToSort;

        public string triggerExpression;
        public string actionExpression;

        public string actionValue;
        public string triggerValue;
        public string recipeCategory;

        public List<System.Web.Mvc.SelectListItem> enable;

        public int id;
        public int count;
        public bool enabled;
        public bool isDegraded;
        public string triggerValue1;
        public string triggerValue2;
        public string triggerValue3;
        public string title;
        public string description;
    }
}
